/*
 * Nested helpers for the main window. The largest is a searchable effect picker: it sits in a
 * `ToolStripDropDown`, refilters its owner-drawn list on every keystroke or category change, and
 * sends the chosen `EffectId` to a callback. Its `Closing` handler and `Toggle` share the `owner`
 * and `closedByOwner` fields, so that a click on the picker button that closes the drop-down does
 * not reopen it at once. The other types are data holders and custom-painted status controls. Two
 * `DataGridView` subclasses take over the Enter key; one of them also snapshots and restores a
 * multi-row selection around WinForms' own mouse and current-cell handling, then raises a single
 * `SelectionChanged`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ViewerControl.Core;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        private sealed partial class TikEffectList
        {
            /// <summary>
            /// Builds the whole picker up front. The `definitions` array is held by reference in
            /// `all` and is the source for every `Filter` pass. `pick` receives only the `EffectId`
            /// of the chosen row.
            /// </summary>
            public TikEffectList(EffectDefinition[] definitions, Action<string> pick)
            {
                all = definitions; this.pick = pick;
                Panel = new Panel { BackColor = RalmevelUi.Card, Size = new Size(460, 420),
                    Padding = Padding.Empty, AccessibleName = "TikTok effect list" };
                RalmevelUi.Buffered(Panel);
                Theme.Lock(Panel);
                // The border rectangle stops at `Width - 1` and `Height - 1`, so the right and
                // bottom edges fall inside the panel instead of being clipped.
                Panel.Paint += (s, e) => { using (Pen line = new Pen(RalmevelUi.ButtonLine)) e.Graphics.DrawRectangle(line, 0, 0, Panel.Width - 1, Panel.Height - 1); };
                search = new TextBox { AccessibleName = "Search TikTok effect list", MaxLength = 100 };
                RalmevelField searchField = new RalmevelField(search, "search");
                RalmevelUi.Cue(search, "Search effects");
                count = PageKit.Text("", RalmevelUi.Muted, 12.5f);
                count.TextAlign = ContentAlignment.MiddleRight;
                count.AccessibleName = "TikTok effect list count";
                // This combo is never made visible. It keeps the category selection that `Filter`
                // reads and is handed to `CategoryChips`. Item 0, "All", means no category filter,
                // and the sorted distinct categories follow it.
                categories = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
                categories.Items.Add("All");
                foreach (string category in all.Select(CategoryOf).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) categories.Items.Add(category);
                categories.SelectedIndex = 0;
                chips = new CategoryChips(categories);
                chips.AccessibleName = "TikTok effect category";
                // Rows are owner-drawn at a fixed 46 px height, and the `DrawItem` handler below
                // paints each one.
                list = new ListBox { IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 46,
                    BorderStyle = BorderStyle.None, BackColor = RalmevelUi.Card, ForeColor = RalmevelUi.Cream,
                    AccessibleName = "TikTok effects to choose" };
                RalmevelUi.DarkScrollbars(list);
                list.DrawItem += (s, e) =>
                {
                    // Skips indexes outside the item range, such as -1 while the list is empty.
                    if (e.Index < 0 || e.Index >= list.Items.Count) return;
                    EffectDefinition effect = (EffectDefinition)list.Items[e.Index];
                    bool selected = (e.State & DrawItemState.Selected) != 0;
                    using (SolidBrush background = new SolidBrush(RalmevelUi.Card)) e.Graphics.FillRectangle(background, e.Bounds);
                    // The rounded row is inset from the item bounds; bounds of 400×46 at (0,0)
                    // give a row at (1.5, 2.5) sized 396×41.
                    RectangleF row = new RectangleF(e.Bounds.X + 1.5f, e.Bounds.Y + 2.5f, e.Bounds.Width - 4f, e.Bounds.Height - 5f);
                    // Smoothing is switched on only for the rounded fill and stroke, then the
                    // saved state is restored before the icon and text are drawn.
                    GraphicsState gs = e.Graphics.Save(); RalmevelUi.Smooth(e.Graphics);
                    RalmevelUi.Fill(e.Graphics, row, 9f, selected ? TikRowSelected : TikRowFill);
                    RalmevelUi.Stroke(e.Graphics, row, 9f, selected ? RalmevelUi.SelectBorder : RalmevelUi.Edge, selected ? 1.5f : 1f);
                    e.Graphics.Restore(gs);
                    Image art = EffectArt.Get(effect.DisplayName, effect.EffectId, effect.Category, 30);
                    // The 30 px icon sits 10 px from the left and is centred vertically: (46 − 30)
                    // / 2 = 8 px from the row top.
                    if (art != null) e.Graphics.DrawImage(art, new Rectangle(e.Bounds.X + 10, e.Bounds.Y + (e.Bounds.Height - 30) / 2, 30, 30));
                    // The name and category lines start at x + 50, right of the icon. Their width
                    // never drops below 10 px, even in a very narrow list.
                    RalmevelUi.Line(e.Graphics, effect.DisplayName, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13.5f), selected ? RalmevelUi.SelectText : RalmevelUi.Cream,
                        new Rectangle(e.Bounds.X + 50, e.Bounds.Y + 5, Math.Max(10, e.Bounds.Width - 60), 19));
                    RalmevelUi.Line(e.Graphics, CategoryOf(effect), RalmevelUi.FontOf(RalmevelFace.BodySemi, 11.5f), RalmevelUi.Muted,
                        new Rectangle(e.Bounds.X + 50, e.Bounds.Y + 24, Math.Max(10, e.Bounds.Width - 60), 16));
                };
                Panel.Controls.AddRange(new Control[] { searchField, count, chips, list, categories });
                Panel.Layout += (s, e) =>
                {
                    // 90 px on the right is kept for the count label. At width 460 the search
                    // field is max(80, 460 − 24 − 90 − 8) = 338 px wide and the count starts at x
                    // = 354.
                    int w = Panel.Width, h = Panel.Height, status = 90;
                    searchField.SetBounds(16, 16, Math.Max(80, w - 24 - status - 8), 40);
                    count.SetBounds(w - 16 - status, 16, status, 40);
                    // More than two items means "All" plus at least two categories; with a single
                    // category the chips are hidden and the list moves up to y = 60.
                    bool chip = categories.Items.Count > 2;
                    chips.Visible = chip;
                    if (chip) chips.SetBounds(16, 60, w - 24, 48);
                    int top = chip ? 114 : 60;
                    // The list keeps at least 40 px of height; a 420 px panel with chips gives 420
                    // − 114 − 16 = 290 px.
                    list.SetBounds(16, top, w - 24, Math.Max(40, h - top - 16));
                };
                // The host puts the panel into the drop-down. Because `AutoSize` is off on both
                // the host and the drop-down, `Toggle` must set all three sizes together.
                host = new ToolStripControlHost(Panel) { AutoSize = false, Margin = Padding.Empty,
                    Padding = Padding.Empty, Size = Panel.Size };
                drop = new ToolStripDropDown { Padding = Padding.Empty, Margin = Padding.Empty, AutoSize = false,
                    AutoClose = true, DropShadowEnabled = true, BackColor = RalmevelUi.Card };
                drop.Items.Add(host);
                // Selecting all of the old query lets the first keystroke replace it. The list
                // still shows that old query's matches until the text changes.
                drop.Opened += (s, e) => { search.Focus(); search.SelectAll(); };
                // The marker set here is read and cleared by `Toggle`, which receives the same
                // owner click right after this close.
                drop.Closing += (s, e) =>
                {
                    // Closing is ordered, but the owner's MouseDown can run
                    // either before ours or after it. Capture the owner that
                    // we saw open during Closing, then test the current cursor
                    // position independent of those messages. A same-click
                    // reopen consumes the marker so a false one cannot survive.
                    if (e.CloseReason == ToolStripDropDownCloseReason.AppClicked && owner != null &&
                        owner.RectangleToScreen(owner.ClientRectangle).Contains(Cursor.Position))
                        closedByOwner = true;
                };
                // Undoes the `Open = true` that `Toggle` sets on the button, and repaints the
                // button, whatever caused the close.
                drop.Closed += (s, e) => { if (owner != null) { owner.Open = false; owner.Invalidate(); } };
                // Both inputs rebuild the list from `all`, so the search text and the category act
                // together as one filter.
                search.TextChanged += (s, e) => Filter();
                categories.SelectedIndexChanged += (s, e) => Filter();
                // Choosing happens on mouse up and only when the pointer is over a row; a click on
                // empty list space does nothing.
                list.MouseUp += (s, e) => { if (e.Button == MouseButtons.Left && list.IndexFromPoint(e.Location) >= 0) Choose(); };
                list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Choose(); e.Handled = true; } };
                search.KeyDown += (s, e) =>
                {
                    // Down arrow moves focus from the search box into the list and selects the
                    // first row if none is selected, so arrow keys keep working.
                    if (e.KeyCode == Keys.Down && list.Items.Count > 0) { list.Focus(); if (list.SelectedIndex < 0) list.SelectedIndex = 0; e.Handled = true; }
                    else if (e.KeyCode == Keys.Return)
                    {
                        // Enter in the search box takes the first match when nothing is selected.
                        // On an empty list `Choose` finds no selection and returns.
                        // `SuppressKeyPress` keeps the key from also reaching the text box.
                        if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
                        Choose(); e.Handled = e.SuppressKeyPress = true;
                    }
                };
                // The first filter pass fills the list and the count before the drop-down is ever
                // shown.
                Filter();
            }
            /// <summary>
            /// Splitting on a null separator array splits on whitespace. Each word must occur,
            /// ignoring case, somewhere in `DisplayName`; for example "fire red" matches "Red
            /// Fireworks". A null name counts as empty, so it is kept only when the query is blank.
            /// </summary>
            private void Filter()
            {
                // All tokens must match.
                string[] words = search.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Index 0 ("All") yields null, which turns the category test off; any other item
                // must match `CategoryOf` exactly.
                string wanted = categories.SelectedIndex > 0 ? Convert.ToString(categories.SelectedItem) : null;
                // Hold the visible list still while the rows are replaced.
                list.BeginUpdate();
                list.Items.Clear();
                foreach (EffectDefinition effect in all)
                {
                    if (wanted != null && CategoryOf(effect) != wanted) continue;
                    if (words.All(word => (effect.DisplayName ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                        list.Items.Add(effect);
                }
                list.EndUpdate();
                // The count shows matches against the full set, for example "12 / 40", and reads
                // "No matches" when the list is empty.
                count.Text = list.Items.Count == 0 ? "No matches" : list.Items.Count + " / " + all.Length;
            }
            /// <summary>
            /// Reports whether the drop-down itself is open, not the panel.
            /// </summary>
            public bool Visible { get { return drop.Visible; } }
            /// <summary>
            /// Closing with `ItemClicked` before calling `pick` keeps the `Closing` handler from
            /// setting the owner marker, because that handler reacts only to `AppClicked`.
            /// </summary>
            public void Choose()
            {
                EffectDefinition effect = list.SelectedItem as EffectDefinition;
                if (effect == null) return;
                drop.Close(ToolStripDropDownCloseReason.ItemClicked);
                pick(effect.EffectId);
            }
            /// <summary>
            /// Lets a caller throw away a marker that no matching `Toggle` call will consume.
            /// </summary>
            public void ClearOwnerClose() { closedByOwner = false; }
            /// <summary>
            /// Opens or closes the picker under or over the button. A pending `closedByOwner`
            /// marker is used up first, so the click that already closed the list does not reopen
            /// it. Nothing opens before the button has a window handle or when there are no
            /// definitions.
            /// </summary>
            public void Toggle(EffectPicker button)
            {
                if (closedByOwner) { closedByOwner = false; return; }
                if (drop.Visible) { drop.Close(); return; }
                if (!button.IsHandleCreated || all.Length == 0) return;
                owner = button;
                // Placement is measured against the working area of the screen that holds the
                // button, which leaves out the taskbar.
                Rectangle area = Screen.FromControl(button).WorkingArea;
                Point origin = button.PointToScreen(Point.Empty);
                int width = Math.Max(440, button.Width);
                // `upward` is chosen when the room above the button (held in `below`) is larger
                // than the room beneath it (held in `above`), each less an 8 px margin.
                int below = origin.Y - area.Top - 8;
                int above = area.Bottom - (origin.Y + button.Height) - 8;
                bool upward = below > above;
                // The list needs four full rows; only alarming on a screen
                // too small for even that may press past a work-area edge.
                int height = Math.Max(260, Math.Min(460, upward ? below : above));
                Size size = new Size(width, height);
                Panel.Size = size;
                host.Size = size;
                drop.Size = size;
                // Forces the panel's `Layout` handler to run at the new size before showing, so
                // the children are not first shown at stale bounds.
                Panel.PerformLayout();
                button.Open = true;
                // The drop-down is anchored at the button's left edge with a 6 px gap, above or
                // below it to match `upward`.
                drop.Show(button, upward
                    ? new Point(0, -6)
                    : new Point(0, button.Height + 6),
                    upward ? ToolStripDropDownDirection.AboveRight : ToolStripDropDownDirection.BelowRight);
            }
        }

        /// <summary>
        /// Once the handle exists, asks uxtheme to give the combo the "DarkMode_CFD" window theme.
        /// If the DLL or entry point is missing, the exception is swallowed and the default look
        /// stays; the call's return value is not checked.
        /// </summary>
        private sealed class DarkThemedCombo : FlatCombo
        {
            [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern int SetWindowTheme(IntPtr window, string application, string idList);

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                try { SetWindowTheme(Handle, "DarkMode_CFD", null); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            }
        }

        /// <summary>
        /// A bundle of an editor's view and the delegates the window uses to query or drive it; it
        /// has no behaviour of its own.
        /// </summary>
        private sealed class TikEditorHandle
        {
            public Panel View;
            public string Kind;
            public bool IsNew;
            public Action<string> SetGift;
            public Action<string> ShowNote;
            public Func<bool> Dirty;
            public Func<bool> Saving;
            public Action FocusFirst;
            public Func<string> GiftId;
        }

        /// <summary>
        /// Display fields for one trigger card. The strings start empty, except `Kind`, which
        /// starts as "unknown", and `Effects` starts as an empty list, not null.
        /// </summary>
        private sealed class TikTriggerView
        {
            public string Kind = "unknown", EventName = "", Title = "", Trigger = "", Count = "", Note = "";
            public string Game = "", Details = "", Accessible = "", Tooltip = "", Times = "", Comment = "";
            public bool EachViewer, Enabled, OtherGame;
            public Image Art;
            public List<TikGiftEffect> Effects = new List<TikGiftEffect>();
        }

        private sealed class TikCardGrid : DataGridView
        {
            public event EventHandler ItemActivated;

            /// <summary>
            /// Double buffering is a protected property of `DataGridView`, so it can only be
            /// switched on from a subclass like this one.
            /// </summary>
            public TikCardGrid() { DoubleBuffered = true; }

            protected override bool ProcessDialogKey(Keys keyData)
            {
                // Enter raises `ItemActivated` only when a row is current, no cell is being edited
                // and something has subscribed; any other case falls through to the grid's normal
                // handling.
                if (keyData == Keys.Return && CurrentRow != null && !IsCurrentCellInEditMode &&
                    ItemActivated != null)
                {
                    // DataGridView claims Enter before a form can see it, while
                    // preserving its ordinary keyboard navigation and combo
                    // editing shortcuts.
                    ItemActivated(this, EventArgs.Empty);
                    // Returning true marks Enter as handled, so the grid does not move to the next
                    // row.
                    return true;
                }
                return base.ProcessDialogKey(keyData);
            }

            /// <summary>
            /// Repaints the whole grid when focus arrives or leaves.
            /// </summary>
            protected override void OnEnter(EventArgs e) { base.OnEnter(e); Invalidate(); }
            protected override void OnLeave(EventArgs e) { base.OnLeave(e); Invalidate(); }
        }

        /// <summary>
        /// Shows `Text` as a headline and a status line split at the first newline. Text without a
        /// newline is drawn as one muted line over the whole control.
        /// </summary>
        private sealed class TikPlanDetails : Control
        {
            public TikPlanDetails()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                BackColor = RalmevelUi.Card; TabStop = false;
                AccessibleRole = AccessibleRole.StaticText;
                Theme.Lock(this);
            }

            protected override void OnTextChanged(EventArgs e)
            {
                // The screen-reader description is the text with newlines turned into spaces.
                AccessibleDescription = (Text ?? "").Replace("\n", " ");
                Invalidate(); base.OnTextChanged(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                using (SolidBrush fill = new SolidBrush(BackColor)) g.FillRectangle(fill, ClientRectangle);
                // A count of 2 keeps any later newlines inside the second part instead of
                // splitting further.
                string[] parts = (Text ?? "").Split(new[] { '\n' }, 2);
                // Only a status line that starts with "LIVE connection blocked" (ordinal,
                // case-sensitive) turns coral.
                bool blocked = parts.Length > 1 &&
                    parts[1].StartsWith("LIVE connection blocked", StringComparison.Ordinal);
                if (parts.Length == 1)
                {
                    RalmevelUi.Line(g, parts[0], RalmevelUi.FontOf(RalmevelFace.BodyBold, 13f), RalmevelUi.Muted,
                        new Rectangle(0, 0, Width, Height));
                    return;
                }
                // Two lines need 46 px (22 + 4 gap + 20), centred vertically; at a height of 80
                // the headline starts at y = 17, and a shorter control pins it to 0.
                int top = Math.Max(0, (Height - 46) / 2);
                RalmevelUi.Line(g, parts[0], RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14f), RalmevelUi.Cream,
                    new Rectangle(0, top, Width, 22));
                RalmevelUi.Line(g, parts[1], RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f),
                    blocked ? RalmevelUi.CoralText : RalmevelUi.Muted, new Rectangle(0, top + 26, Width, 20));
            }
        }

        /// <summary>
        /// Paints a plan medallion, a label, a slot-usage line and, when a limit is known, a
        /// progress bar. All of it is driven by `Set`.
        /// </summary>
        private sealed class TikPlanBadge : Control
        {
            public const int MedalSize = 46;
            private int active;
            private int? limit;
            private bool blocked, known;
            private string tier = "";

            public TikPlanBadge()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                BackColor = RalmevelUi.Card; TabStop = false;
                AccessibleRole = AccessibleRole.StaticText;
                AccessibleName = "TikTok plan allowance";
                Theme.Lock(this);
            }

            /// <summary>
            /// A null tier is stored as "". When every value already matches, the method returns
            /// before touching the description or repainting.
            /// </summary>
            public void Set(string tier, int active, int? limit = null, bool blocked = false, bool known = false)
            {
                tier = tier ?? "";
                if (this.tier == tier && this.active == active && this.limit == limit &&
                    this.blocked == blocked && this.known == known) return;
                this.tier = tier; this.active = active; this.limit = limit;
                this.blocked = blocked; this.known = known;
                // The screen-reader text follows the same three cases as the painted detail line:
                // not verified, limited, or unlimited.
                AccessibleDescription = !known ? "Plan not verified" :
                    limit.HasValue ? active + " of " + limit.Value + " triggers on" :
                    active + " triggers on, no limit";
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                using (SolidBrush fill = new SolidBrush(BackColor)) g.FillRectangle(fill, ClientRectangle);
                // The tier badge answers only which account plan is active,
                // so a plan that is not yet known is never named "Free".
                string key = known && (tier == "ultimate" || tier == "pro" || tier == "free") ? tier : null;
                PlanBadge.Medallion(g, new RectangleF(.5f, (Height - MedalSize) / 2f, MedalSize, MedalSize), key);
                // The text column starts at x = 60, just past the 46 px medallion.
                int left = 60, width = Math.Max(10, Width - left);
                bool bar = known && limit.HasValue;
                // The text block is 44 px tall, plus 14 px for the bar. At a height of 70 with a
                // bar, the content is 58 px and starts at y = 6.
                int content = 44 + (bar ? 14 : 0), y = Math.Max(0, (Height - content) / 2);
                string label = key == null ? "Checking plan" : PlanBadge.Name(key) + " plan";
                RalmevelUi.Line(g, label, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 16f),
                    PlanBadge.Label(key), new Rectangle(left, y, width, 22));
                string detail = !known ? "Waiting for your plan" :
                    limit.HasValue ? active + " of " + limit.Value + " trigger slots in use" :
                    TikPlural(active, "trigger", "triggers") + " on · no slot limit";
                // Coral is used when the plan is known and either blocked or showing more active
                // triggers than the limit.
                bool over = known && (blocked || (limit.HasValue && active > limit.Value));
                RalmevelUi.Line(g, detail, RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f),
                    over ? RalmevelUi.CoralText : (known ? RalmevelUi.Body : RalmevelUi.Muted),
                    new Rectangle(left, y + 26, width, 18));
                if (!bar) return;
                RectangleF track = new RectangleF(left, y + 52, Math.Max(10, width - 4), 6);
                GraphicsState state = g.Save(); RalmevelUi.Smooth(g);
                RalmevelUi.Fill(g, track, 3f, RalmevelUi.Edge);
                // Fill ratio: active 3 of limit 5 gives 0.6. Values over the limit are capped at
                // 1, and a limit of 0 or less fills the bar completely. A non-zero fill is at
                // least 6 px wide.
                float fraction = limit.Value <= 0 ? 1f : Math.Min(1f, active / (float)limit.Value);
                if (fraction > 0) RalmevelUi.Fill(g, new RectangleF(track.X, track.Y, Math.Max(6f, track.Width * fraction), 6f), 3f,
                    over ? RalmevelUi.Coral : PlanBadge.Accent(key));
                g.Restore(state);
            }
        }

        // The card's leading illustration: a frosted well that names its
        // automation with a line drawing. The art is drawn inside the ring
        // so it reads as belonging to the settings card rather than floating
        // over the dark panel.
        private sealed class TikGiftPicture : PictureBox
        {
            /// <summary>
            /// Null or empty maps to "gift"; setting the current value again does not repaint.
            /// </summary>
            public string Kind
            {
                get { return kind; }
                set { value = String.IsNullOrEmpty(value) ? "gift" : value; if (kind == value) return; kind = value; Invalidate(); }
            }
            private string kind = "gift";

            public TikGiftPicture()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                BackColor = RalmevelUi.Card; TabStop = false; Theme.Lock(this);
            }

            /// <summary>
            /// Left empty because `OnPaint` fills the whole client area itself.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e) {}

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                using (SolidBrush fill = new SolidBrush(BackColor))
                    g.FillRectangle(fill, ClientRectangle);
                // The half-pixel inset keeps the 1 px outline inside the control's edges.
                RectangleF outer = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
                // The corner radius is 22% of the shorter side; a 64×64 picture gets 14.08.
                float radius = Math.Min(Width, Height) * .22f;
                GraphicsState state = g.Save();
                RalmevelUi.Smooth(g);
                using (GraphicsPath well = RalmevelUi.Round(outer, radius))
                {
                    using (SolidBrush glass = new SolidBrush(RalmevelUi.Inset)) g.FillPath(glass, well);
                    // Three well styles: with an image, a green radial glow that fades to clear at
                    // the edge; with no image and a kind other than "gift", a faint tint of the
                    // kind's colour; and for a plain gift, only the inset fill.
                    if (Image != null)
                        using (PathGradientBrush halo = new PathGradientBrush(well))
                        {
                            halo.CenterColor = Color.FromArgb(42, RalmevelUi.Green);
                            halo.SurroundColors = new[] { Color.FromArgb(0, RalmevelUi.Green) };
                            g.FillPath(halo, well);
                        }
                    else if (kind != "gift")
                        using (SolidBrush stateHalo = new SolidBrush(Color.FromArgb(28, TikKindColor(kind))))
                            g.FillPath(stateHalo, well);
                }
                // A dashed outline marks an empty gift slot; every other state gets a solid edge
                // stroke.
                if (Image == null && kind == "gift")
                    using (Pen broad = new Pen(RalmevelUi.ButtonLine, 1.2f) { DashStyle = DashStyle.Dash })
                    using (GraphicsPath dash = RalmevelUi.Round(outer, radius)) g.DrawPath(broad, dash);
                else RalmevelUi.Stroke(g, outer, radius, RalmevelUi.Edge, 1f);
                g.Restore(state);
                if (Image != null)
                {
                    // Fit the image inside the well and downscale it with
                    // bicubic resampling; no clip path is layered over it.
                    float fit = Math.Min(Math.Min(Image.Width, Image.Height),
                        Math.Min(Width, Height) * .82f);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(Image, new RectangleF((Width - fit) / 2f, (Height - fit) / 2f, fit, fit));
                    return;
                }
                // With no image, the kind glyph fills the central 46% square and is drawn grey for
                // "gift".
                TikEventGlyph(g, kind, new RectangleF(Width * .27f, Height * .27f, Width * .46f, Height * .46f),
                    kind == "gift" ? RalmevelUi.Gray : TikKindColor(kind));
            }
        }

        private sealed class LiveTimer
        {
            public string Game, Name, State, Viewer, EffectId;
            public double Remaining, Total;
            public DateTime Received;
        }

        /// <summary>
        /// List controls show items through `ToString`, so this row is displayed as its `Text`.
        /// </summary>
        private sealed class LiveTimerRow
        {
            public LiveTimer Timer;
            public string Text;
            public override string ToString() { return Text; }
        }

        private sealed class EffectManagerGrid : DataGridView
        {
            /// <summary>
            /// True only while a selection is being rebuilt below; `finally` blocks reset it even
            /// if the grid throws.
            /// </summary>
            public bool PreservingSelection;
            public Func<bool> ValidatePendingEdit;

            /// <summary>
            /// This hides, rather than overrides, the base method, so the validator runs only when
            /// the call goes through an `EffectManagerGrid` reference. A rejected edit returns
            /// false and stays open.
            /// </summary>
            public new bool EndEdit()
            {
                if (IsCurrentCellInEditMode && ValidatePendingEdit != null && !ValidatePendingEdit())
                    return false;
                return base.EndEdit();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Clicking an already-selected price or duration cell in a
                // multi-row selection preserves that selection. A modified
                // click or an unselected target keeps WinForms' normal
                // selection behavior.
                DataGridView.HitTestInfo hit = HitTest(e.X, e.Y);
                // Takes a snapshot of the selected rows before the base handler can collapse the
                // selection. This happens only for a plain left click on an already-selected price
                // or duration cell while more than one row is selected.
                DataGridViewRow[] materializedEdit = e.Button == MouseButtons.Left &&
                    Control.ModifierKeys == Keys.None &&
                    hit.RowIndex >= 0 && hit.ColumnIndex >= 0 &&
                    (Columns[hit.ColumnIndex].Name == "price" || Columns[hit.ColumnIndex].Name == "duration") &&
                    Rows[hit.RowIndex].Selected && SelectedRows.Count > 1
                    ? SelectedRows.Cast<DataGridViewRow>().ToArray() : null;
                if (materializedEdit == null)
                {
                    base.OnMouseDown(e);
                    return;
                }
                PreservingSelection = true;
                try
                {
                    // The base handler moves the current cell and may reset the selection. The
                    // snapshot is then put back.
                    base.OnMouseDown(e);
                    ClearSelection();
                    foreach (DataGridViewRow selected in materializedEdit) selected.Selected = true;
                }
                finally { PreservingSelection = false; }
                // Listeners get a single `SelectionChanged` for the final, restored selection.
                OnSelectionChanged(EventArgs.Empty);
            }

            /// <summary>
            /// Starts editing duration if the current column is duration, and price otherwise,
            /// while keeping the multi-row selection. Moving `CurrentCell` can reset the selection,
            /// so the snapshot is restored, and the edited row is added to it. A read-only target
            /// cell ends the call before anything changes.
            /// </summary>
            public void EditSelectedValue()
            {
                if (CurrentCell == null) return;
                DataGridViewRow[] selection = SelectedRows.Cast<DataGridViewRow>().ToArray();
                DataGridViewRow editRow = CurrentCell.OwningRow;
                string column = CurrentCell.OwningColumn.Name == "duration" ? "duration" : "price";
                if (editRow.Cells[column].ReadOnly) return;
                PreservingSelection = true;
                try
                {
                    CurrentCell = editRow.Cells[column];
                    ClearSelection();
                    foreach (DataGridViewRow selected in selection) selected.Selected = true;
                    editRow.Selected = true;
                }
                finally { PreservingSelection = false; }
                OnSelectionChanged(EventArgs.Empty);
                // `BeginEdit(true)` selects the cell's whole contents, so typing replaces the
                // value.
                BeginEdit(true);
            }

            protected override bool ProcessDialogKey(Keys keyData)
            {
                // While a cell is being edited, Enter goes through the validating `EndEdit` and is
                // consumed even when validation keeps the edit open.
                if ((keyData & Keys.KeyCode) == Keys.Return && IsCurrentCellInEditMode)
                {
                    EndEdit();
                    return true;
                }
                return base.ProcessDialogKey(keyData);
            }
        }

        /// <summary>
        /// Per-avatar load state: a pending flag and the earliest time a retry is allowed.
        /// </summary>
        private sealed class AvatarLoadState { public bool Pending; public DateTime RetryAfter; }

        private sealed partial class ManagerRowComparer : System.Collections.IComparer
        {
            /// <summary>
            /// The comparison mode is fixed when the comparer is built and cannot change
            /// afterwards.
            /// </summary>
            private readonly int mode;
            public ManagerRowComparer(int value) { mode = value; }
        }
    }
}
