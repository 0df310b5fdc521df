/*
 * Builds the editor panel for one TikTok trigger from a saved dictionary and returns a handle that
 * lets the caller host it, push a new gift, show a note and read its state. All state lives in
 * locals captured by the event lambdas: the `actions` model list, `giftId`, and the `saving`,
 * `dirty`, `loading` and `warning` flags. Grid rows mirror `actions` index for index. The effect
 * chosen in the hidden combo is appended by + Add, and the selected row's amount is edited in the
 * strip below the grid. Save validates the rule, builds a rule dictionary, locks the controls and
 * calls `submit`; the callback either unlocks and reports through `onSaved` or shows the error.
 * The calls just before the handle is returned must run after every handler is wired, because they
 * drive the first selection and captions through those handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ViewerControl.Contracts;
using ViewerControl.Core;

namespace ViewerControl.Desktop
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// `saved` must hold "giftId", "threshold" and "gameId", because they are read with the
        /// dictionary indexer, which throws on a missing key. `canEnable` is asked with the trigger
        /// kind. `submit` receives the finished rule and a callback that takes the response data
        /// and an error string, where null means success. `onSaved` gets the same rule plus that
        /// data.
        /// </summary>
        TikEditorHandle BuildTikTokTriggerEditor(
            Dictionary<string, object> saved,
            IList<Dictionary<string, object>> catalog,
            EffectDefinition[] definitions,
            Func<string, bool> canEnable,
            Action<Dictionary<string, object>, Action<Dictionary<string, object>, string>> submit,
            Action<Dictionary<string, object>, Dictionary<string, object>> onSaved,
            Action onCancel,
            Action onChangeGift)
        {
            // `actions` is the editable model; every add, remove and amount change goes through
            // it, and the grid rows are kept in the same order.
            var actions = ReadTikTokEffects(saved);
            var giftId = Convert.ToString(saved["giftId"]);
            var saving = false;
            var dirty = false;
            // A missing or empty "kind" falls back to "gift", so older saved rules without a kind
            // open as gift triggers.
            var triggerKind = saved.ContainsKey("kind") && !string.IsNullOrEmpty(Convert.ToString(saved["kind"]))
                ? Convert.ToString(saved["kind"])
                : "gift";
            var isGift = triggerKind == "gift";
            var isComment = triggerKind == "comment";
            string kindName = TikTokTriggerName(triggerKind);
            // The unit appears after the threshold in the non-gift detail line, for example "Every
            // 500 total LIVE likes"; unknown kinds read "events".
            string unit = triggerKind == "likes" ? "total LIVE likes"
                : triggerKind == "follow" ? "follows"
                : triggerKind == "share" ? "shares"
                : triggerKind == "join" ? "joins"
                : isComment ? "matching comments"
                : "events";
            // A trigger counts as new when it has no id or an empty one; this picks the Save
            // button text and makes Enabled start ticked.
            var isNew = !saved.ContainsKey("id") || string.IsNullOrEmpty(Convert.ToString(saved["id"]));
            // Clamps the per-trigger effect count between 1 and `TikTokGiftEffectLimit`: a plan
            // value of 0 still allows one effect, and a value above the limit is cut to the limit.
            var maxEffects = Math.Max(1, Math.Min(TikTokGiftEffectLimit, tikTokEffectsPerTrigger));
            var triggerLabel = (isGift ? "gift" : kindName.ToLowerInvariant()) + " trigger";
            // With `maxEffects` 3 this reads "One gift trigger · up to 3 effects · uses one
            // trigger slot."; with 1 it points to the higher limit instead.
            var bundleHelp = maxEffects > 1
                ? "One " + triggerLabel + " · up to " + maxEffects + " effects · uses one trigger slot."
                : "One " + triggerLabel + " · one effect · uses one trigger slot. Ultimate allows up to " + TikTokGiftEffectLimit + ".";

            var viewport = new Panel
            {
                BackColor = RalmevelUi.Card,
                ForeColor = RalmevelUi.Cream,
                AccessibleName = "TikTok gift trigger editor",
                AutoScroll = true,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            Theme.Lock(viewport);
            RalmevelUi.DarkScrollbars(viewport);
            var root = new Panel
            {
                BackColor = RalmevelUi.Card,
                ForeColor = RalmevelUi.Cream,
                AccessibleName = "TikTok trigger editor content",
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            Theme.Lock(root);
            viewport.Controls.Add(root);
            // The extra 68 pixels for comment triggers match the comment label and field that the
            // layout inserts above the threshold row.
            int contentMinimumHeight = isComment ? 542 : 474;
            viewport.AutoScrollMinSize = new Size(0, contentMinimumHeight);
            // Resizing the content panel re-enters this layout notification. Change
            // the size only when it actually changed, and re-run it once back at the
            // message loop.
            bool scrollLayoutPending = false;
            viewport.Layout += (_, __) =>
            {
                // The content is as wide as the viewport but never shorter than the minimum, so a
                // 400-pixel-high viewport gets a 474-pixel panel and scrolls.
                var art = new Size(viewport.ClientSize.Width, Math.Max(contentMinimumHeight, viewport.ClientSize.Height));
                // Returning when nothing changed is what ends the re-entrant loop, since setting
                // `root.Size` raises this handler again.
                if (root.Size == art) return;
                root.Size = art;
                // The pending flag collapses several notifications into one deferred pass, and
                // `BeginInvoke` needs a window handle, so nothing is queued before one exists.
                if (!scrollLayoutPending && viewport.IsHandleCreated)
                {
                    scrollLayoutPending = true;
                    viewport.BeginInvoke((Action)(() =>
                    {
                        scrollLayoutPending = false;
                        if (!viewport.IsDisposed) viewport.PerformLayout();
                    }));
                }
            };

            var giftPicture = new TikGiftPicture
            {
                SizeMode = PictureBoxSizeMode.Zoom,
                AccessibleName = "Selected trigger gift image",
                Kind = triggerKind
            };
            var giftTitle = PageKit.Text("", RalmevelUi.Cream, 16);
            giftTitle.Font = RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 16);
            giftTitle.TextAlign = ContentAlignment.MiddleLeft;
            giftTitle.AutoEllipsis = true;
            giftTitle.AccessibleName = "Selected trigger gift name";
            var giftDetail = PageKit.Text("", RalmevelUi.Muted, 12.5f);
            giftDetail.TextAlign = ContentAlignment.MiddleLeft;
            giftDetail.AutoEllipsis = true;
            giftDetail.AccessibleName = "Selected trigger gift details";
            var changeGift = PageKit.Button("Change gift", RalmevelButton.Kind.Ghost);
            changeGift.AccessibleName = "Change trigger gift";
            // Only gift triggers can change their gift; the layout also narrows the title only
            // while this button is visible.
            changeGift.Visible = isGift;
            changeGift.TabIndex = 0;

            // The comment to match; letter case is ignored.
            var commentLabel = PageKit.Caption("Exact comment (letter case ignored)");
            var commentBox = new TextBox
            {
                AccessibleName = "Trigger comment text",
                MaxLength = 200,
                Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 14),
                Text = saved.ContainsKey("commentText") ? Convert.ToString(saved["commentText"]) : ""
            };
            var commentField = new RalmevelField(commentBox, null, null) { TabIndex = 1 };
            RalmevelUi.Cue(commentBox, "For example !rain");
            // The comment label and field exist for every kind but are shown, and given layout
            // space, only for comment triggers.
            commentLabel.Visible = commentField.Visible = isComment;
            var everyLabel = PageKit.Caption(isGift ? "When this gift is sent" : "Fire every");
            // A saved threshold below 1 is raised to 1 before it is assigned.
            var giftThreshold = new NumericUpDown
            {
                Minimum = 1, Maximum = 1000000,
                Value = Math.Max(1, Convert.ToDecimal(saved["threshold"])),
                AccessibleName = "Gift trigger threshold",
                TabIndex = 2
            };
            PageKit.Number(giftThreshold);
            var timesLabel = PageKit.Text(isGift ? "time(s)" : unit, RalmevelUi.Body);
            timesLabel.TextAlign = ContentAlignment.MiddleLeft;
            timesLabel.AutoEllipsis = true;
            // How points accumulate toward the threshold.
            var tikUnits = isGift ? "gifts" : triggerKind == "likes" ? "likes" : triggerKind == "follow" ? "follows"
                : triggerKind == "share" ? "shares" : triggerKind == "join" ? "joins" : isComment ? "comments" : "events";
            var countMode = new DarkThemedCombo
            {
                AccessibleName = "Trigger count mode",
                DropDownStyle = ComboBoxStyle.DropDownList,
                TabIndex = 3
            };
            PageKit.Combo(countMode);
            countMode.Items.Add(new TikChoice { Id = "everyone", Name = "Everyone together: all viewers' " + tikUnits + " add up" });
            countMode.Items.Add(new TikChoice { Id = "individual", Name = "Each viewer on their own: counted per viewer" });
            // Only the exact value "individual" selects per-viewer counting; a missing or any
            // other value means everyone together.
            countMode.SelectedIndex = saved.ContainsKey("countMode") && Convert.ToString(saved["countMode"]) == "individual" ? 1 : 0;
            Func<bool> perViewer = () => countMode.SelectedIndex == 1;

            // An optional name, so several triggers for one gift stay distinguishable.
            var nameLabel = PageKit.Caption("Name (optional)");
            var triggerName = new TextBox
            {
                AccessibleName = "Gift trigger name", MaxLength = 80,
                Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 14),
                Text = saved.ContainsKey("triggerName") ? Convert.ToString(saved["triggerName"]) : ""
            };
            var triggerNameField = new RalmevelField(triggerName, null, null) { TabIndex = 3 };
            RalmevelUi.Cue(triggerName, "For example Galaxy Chaos");

            var effectsTitle = PageKit.Text("Effects", RalmevelUi.Cream, 14.5f);
            effectsTitle.Font = RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 14.5f);
            effectsTitle.TextAlign = ContentAlignment.MiddleLeft;
            var counter = PageKit.Text("", RalmevelUi.Cream, 13.5f);
            counter.TextAlign = ContentAlignment.MiddleRight;
            counter.AccessibleName = "TikTok gift effect count";
            var newLabel = PageKit.Caption("Add an effect");
            var newAmountLabel = PageKit.Caption("Amount");
            newAmountLabel.AccessibleName = "TikTok new effect amount range";
            newAmountLabel.AutoEllipsis = true;
            var choose = new TikEffectPicker
            {
                AccessibleName = "TikTok effect to add",
                TabIndex = 6
            };
            StyleTikTokEffectPicker(choose);
            // Every definition becomes a choice; a blank or whitespace category is filed under
            // "Other", and others are trimmed.
            foreach (var def in definitions)
                choose.All.Add(new TikChoice
                {
                    Id = def.EffectId,
                    Name = def.DisplayName,
                    Category = string.IsNullOrWhiteSpace(def.Category) ? "Other" : def.Category.Trim()
                });
            // The dropdown is replaced by the effect drawer; the ComboBox survives as
            // its hidden data source so the editor's selection logic is unchanged.
            choose.Fill();
            // The combo stays in the form as the data source, but only `effectButton` is visible
            // in its place.
            choose.Visible = false;
            var effectButton = new EffectPicker
            {
                AccessibleName = "Open TikTok effect list",
                EmptyText = "Choose an effect…",
                TabIndex = 6
            };
            // The button shows the definition matching the combo's current choice, or its empty
            // text when nothing is chosen or the id has no definition.
            effectButton.Current = () => choose.SelectedItem is TikChoice chosen
                ? definitions.FirstOrDefault(d => d.EffectId == chosen.Id)
                : null;
            effectButton.Icon = d => EffectArt.Get(d.DisplayName, d.EffectId, d.Category, 32);
            // The add amount stays disabled until `loadChoice` finds an amount field for the
            // chosen effect.
            var newAmount = new NumericUpDown
            {
                Minimum = 1, Maximum = 1000000, Value = 1,
                AccessibleName = "TikTok new effect amount",
                TabIndex = 7, Enabled = false
            };
            PageKit.Number(newAmount);
            var add = PageKit.Button("+ Add", RalmevelButton.Kind.Primary);
            add.AccessibleName = "Add TikTok gift effect";
            add.TabIndex = 8;
            add.Width = Math.Max(add.Width, 84);
            var planNote = PageKit.Text("", RalmevelUi.Muted, 12.5f);
            planNote.TextAlign = ContentAlignment.MiddleLeft;
            planNote.AutoEllipsis = true;
            planNote.AccessibleName = "TikTok effects plan note";

            // The list of chosen effects: image · name · description, drawn on cards.
            var effectList = new TikEffectList(definitions, id =>
            {
                choose.ShowEffect(id);
                effectButton.Invalidate();
                if (newAmount.Enabled) newAmount.Focus(); else if (add.Enabled) add.Focus();
            });
            effectButton.Tag = effectList.Panel;
            effectButton.Click += (_, __) => { if (!saving) effectList.Toggle(effectButton); };
            // A click on the already-open picker's own button is the dismissing act:
            // it must close, not close and reopen (the close of the same click ran in
            // the mouse-down that preceded this handler).
            effectButton.MouseUp += (_, __) => effectList.ClearOwnerClose();
            // The grid is display only: rows are added and removed from code, one row can be
            // selected at a time, and selection drives the strip below.
            var list = new TikCardGrid
            {
                ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AccessibleName = "TikTok gift effect actions", Margin = Padding.Empty,
                TabIndex = 7
            };
            PageKit.Grid(list);
            RalmevelUi.DarkScrollbars(list);
            list.ColumnHeadersVisible = false;
            list.CellBorderStyle = DataGridViewCellBorderStyle.None;
            // Each row is 52 pixels high, which is also the smallest height the layout ever gives
            // the list.
            list.RowTemplate.Height = 52;
            list.ShowCellToolTips = true;
            list.Columns.Add(new DataGridViewImageColumn
            {
                Name = "art", HeaderText = "", Width = 58,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                ImageLayout = DataGridViewImageCellLayout.Zoom
            });
            list.Columns["art"].DefaultCellStyle.NullValue = null; // rows are drawn in CellPainting
            list.Columns.Add("Effect", "THEN SEND THESE EFFECTS");
            list.Columns.Add("Amount", "AMOUNT");
            list.Columns["art"].Visible = false; // carried in the model, drawn in CellPainting
            list.Columns["Amount"].Visible = false; // amounts show in the selected-effect strip
            list.Columns["Effect"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            var effectLabel = PageKit.Caption("Selected effect");
            var amountLabel = PageKit.Caption("Amount");
            amountLabel.AccessibleName = "TikTok bundle amount range";
            amountLabel.AutoEllipsis = true;
            // `shownEffect` is the action currently shown in the name strip. `loadSelected` sets
            // it and the strip's Paint handler reads it, so it is null whenever no valid row is
            // selected.
            TikGiftEffect shownEffect = null;
            // A read-only name strip rather than a text box, so it never takes focus
            // while the amount is being edited.
            var chosenView = new Panel
            {
                AccessibleName = "TikTok selected effect name",
                AccessibleRole = AccessibleRole.StaticText,
                TabStop = false,
                BackColor = RalmevelUi.Card
            };
            Theme.Lock(chosenView);
            chosenView.Paint += (_, e) =>
            {
                var graphics = e.Graphics;
                // The half-pixel inset keeps the 1-pixel outline inside the panel and on whole
                // pixels.
                var cardArea = new RectangleF(0.5f, 0.5f, chosenView.Width - 1.5f,
                    chosenView.Height - 1.5f);
                // Smoothing is applied only while the rounded card is filled and stroked; the
                // saved state is restored before the image and text are drawn.
                var state = graphics.Save();
                RalmevelUi.Smooth(graphics);
                RalmevelUi.Fill(graphics, cardArea, 8, RalmevelUi.Inset);
                RalmevelUi.Stroke(graphics, cardArea, 8, RalmevelUi.Edge, 1);
                graphics.Restore(state);
                if (shownEffect == null)
                {
                    RalmevelUi.Line(graphics, "Select an effect in the list",
                        RalmevelUi.FontOf(RalmevelFace.BodyBold, 13), RalmevelUi.Muted,
                        new Rectangle(12, 0, Math.Max(10, chosenView.Width - 20), chosenView.Height),
                        0, false, false);
                    return;
                }
                // The 28-pixel image is centred vertically at x 8, and the name starts at x 44,
                // leaving 8 pixels after the image.
                var art = EffectArt.Get(shownEffect.Name, shownEffect.Id, "", 28);
                if (art != null)
                    graphics.DrawImage(art, new Rectangle(8, (chosenView.Height - 28) / 2, 28, 28));
                RalmevelUi.Line(graphics, shownEffect.Name, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13.5f),
                    RalmevelUi.Cream, new Rectangle(44, 0, Math.Max(10, chosenView.Width - 52), chosenView.Height),
                    0, false, false);
            };
            var quantity = new NumericUpDown
            {
                Minimum = 1, Maximum = 1000000, Value = 1,
                AccessibleName = "TikTok bundle effect amount",
                TabIndex = 8, Enabled = false
            };
            PageKit.Number(quantity);
            var removeAction = PageKit.Button("Remove", RalmevelButton.Kind.Ghost);
            removeAction.AccessibleName = "Remove TikTok gift effect";
            removeAction.TabIndex = 9;
            // New triggers start enabled; existing ones take their stored "enabled" flag.
            var enabled = new CheckBox
            {
                Text = "Enabled", Checked = isNew || TikFlag(saved, "enabled"),
                AutoSize = false,
                AccessibleName = "Gift trigger enabled",
                TabIndex = 10
            };
            PageKit.Check(enabled);
            var message = PageKit.Text(bundleHelp, RalmevelUi.Muted, 12.5f);
            message.TextAlign = ContentAlignment.MiddleLeft;
            message.AutoEllipsis = true;
            message.AccessibleName = "TikTok bundle help";
            var cancel = PageKit.Button("Cancel", RalmevelButton.Kind.Ghost);
            cancel.TabIndex = 11;
            var done = PageKit.Button(isNew ? "Save trigger" : "Save changes", RalmevelButton.Kind.Primary);
            done.AccessibleName = "Save TikTok gift trigger";
            done.Width = Math.Max(done.Width, 140);
            done.TabIndex = 12;
            // These captions get fixed bounds from the layout handler, so auto-sizing is turned
            // off and their background is transparent over the card.
            foreach (var width in new[] { commentLabel, everyLabel, nameLabel, newLabel, newAmountLabel, effectLabel, amountLabel })
            {
                width.AutoSize = false;
                width.BackColor = Color.Transparent;
                width.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            }
            // These assignments replace the tab indexes set at creation, so the final tab order
            // runs list, amount, Remove, Enabled, Cancel, Save.
            list.TabIndex = 9;
            quantity.TabIndex = 10;
            removeAction.TabIndex = 11;
            enabled.TabIndex = 12;
            cancel.TabIndex = 13;
            done.TabIndex = 14;

            root.Controls.AddRange(new Control[]
            {
                giftPicture, giftTitle, giftDetail, changeGift,
                commentLabel, commentField,
                everyLabel, giftThreshold, timesLabel, countMode,
                nameLabel, triggerNameField,
                counter, newLabel, newAmountLabel, choose, effectButton, newAmount, add, planNote, list,
                effectLabel, amountLabel, chosenView, quantity, removeAction,
                enabled, message, cancel, done
            });
            // All positions are computed by hand on every layout. The top section flows down from
            // y 0, while the footer, message line and selected-effect strip are placed up from the
            // bottom edge. The list then takes whatever height is left between them.
            root.Layout += (_, __) =>
            {
                var width = root.Width;
                var height = root.Height;
                // Despite its name, `half` is the full content width, never less than 120; every
                // row is right-aligned to it.
                var half = Math.Max(120, width);
                const int amountWidth = 100;
                giftPicture.SetBounds(0, 0, 52, 52);
                // When Change gift is shown, the title and detail lose the button's width plus a
                // 10-pixel gap.
                var titleWidth = changeGift.Visible ? half - changeGift.Width - 10 : half;
                if (changeGift.Visible) changeGift.SetBounds(half - changeGift.Width, (52 - changeGift.Height) / 2, changeGift.Width, changeGift.Height);
                giftTitle.SetBounds(64, 0, Math.Max(20, titleWidth - 64), 28);
                giftDetail.SetBounds(64, 28, Math.Max(20, titleWidth - 64), 20);
                // The body starts 10 pixels below the 52-pixel gift header.
                var bodyTop = 62;
                if (isComment)
                {
                    // The comment to match sits above the threshold.
                    commentLabel.SetBounds(0, bodyTop, half, 18);
                    commentField.SetBounds(0, bodyTop + 22, half, 38);
                    bodyTop += 68;
                }
                // The threshold and its name sit side by side; each keeps a readable
                // slice once the editor is narrow rather than collapsing to a stub.
                var rowHalf = Math.Min(230, Math.Max(160, half / 2 - 6));
                everyLabel.SetBounds(0, bodyTop, rowHalf, 18);
                giftThreshold.SetBounds(0, bodyTop + 20 + Math.Max(0, (38 - giftThreshold.Height) / 2), 84, giftThreshold.Height);
                timesLabel.SetBounds(92, bodyTop + 20, Math.Max(20, rowHalf - 92), 38);
                nameLabel.SetBounds(rowHalf + 12, bodyTop, Math.Max(20, half - rowHalf - 12), 18);
                triggerNameField.SetBounds(rowHalf + 12, bodyTop + 20, Math.Max(40, half - rowHalf - 12), 38);
                bodyTop += 64;
                countMode.SetBounds(0, bodyTop, half, countMode.Height);
                bodyTop += countMode.Height + 10;
                // Order: choose an effect, its amount, then press the separate +Add button.
                var addX = half - add.Width;
                var rangeX = addX - 8 - amountWidth;
                var effectWidth = Math.Max(40, rangeX - 8);
                var counterWidth = Math.Max(20, effectWidth - 62 - 6);
                // The caption switches to the short word "Effect" when less than 104 pixels are
                // left beside the counter.
                newLabel.Text = counterWidth >= 104 ? "Add an effect" : "Effect";
                newLabel.SetBounds(0, bodyTop, counterWidth, 18);
                counter.SetBounds(Math.Max(0, effectWidth - 62), bodyTop - 1, 62, 19);
                newAmountLabel.SetBounds(rangeX, bodyTop, Math.Max(20, half - rangeX), 18);
                bodyTop += 22;
                // The hidden combo and the visible effect button share one rectangle, so the
                // button takes the combo's natural height.
                choose.SetBounds(0, bodyTop, Math.Max(40, rangeX - 8), choose.Height);
                effectButton.SetBounds(0, bodyTop, Math.Max(40, rangeX - 8), choose.Height);
                newAmount.SetBounds(rangeX, bodyTop + Math.Max(0, (choose.Height - newAmount.Height) / 2), amountWidth, newAmount.Height);
                add.SetBounds(addX, bodyTop + (choose.Height - add.Height) / 2, add.Width, add.Height);
                bodyTop += choose.Height + 6;
                // The plan note is shown in the message line instead of reserving
                // space here.
                planNote.Visible = false;
                planNote.SetBounds(0, bodyTop, half, 0);
                bodyTop += 4;

                const int tailHeight = 40;
                const int gapAboveTail = 8;
                // The footer is fixed from the bottom edge by design, not a slice of
                // what remains. The amount strip, header and the list for the effects
                // above it are measured first so the footer can never land on a row.
                var footerTop = height - done.Height;
                done.SetBounds(half - done.Width, footerTop, done.Width, done.Height);
                cancel.SetBounds(done.Left - 8 - cancel.Width, footerTop, cancel.Width, cancel.Height);
                enabled.SetBounds(0, footerTop + (done.Height - 26) / 2, Math.Max(60, cancel.Left - 10), 26);
                var messageTop = footerTop - 24;
                message.SetBounds(0, messageTop, half, 20);

                var tailTop = messageTop - 6 - tailHeight;
                var labelTop = tailTop - 20;
                var removeX = half - removeAction.Width;
                var removeTop = tailTop + (tailHeight - removeAction.Height) / 2;
                var tailRangeX = removeX - 8 - amountWidth;
                effectLabel.SetBounds(0, labelTop, Math.Max(20, tailRangeX - 8), 18);
                amountLabel.SetBounds(tailRangeX, labelTop, Math.Max(20, half - tailRangeX), 18);
                chosenView.SetBounds(0, tailTop, Math.Max(40, tailRangeX - 8), tailHeight);
                quantity.SetBounds(tailRangeX, tailTop + (tailHeight - quantity.Height) / 2, amountWidth, quantity.Height);
                removeAction.SetBounds(removeX, removeTop, removeAction.Width, removeAction.Height);
                // The list fills the space from the current top down to 8 pixels above the strip
                // captions, but never less than 52 pixels, one row.
                list.SetBounds(0, bodyTop, half, Math.Max(52, labelTop - gapAboveTail - bodyTop));
            };

            // Rebuilds the header from the current gift id, threshold, count mode and comment. It
            // runs at start-up and whenever one of those changes.
            Action refreshGift = () =>
            {
                if (!isGift)
                {
                    // Non-gift triggers show no gift image; the detail line says in
                    // words what the trigger waits on and how viewers count up to it.
                    giftPicture.Image = null;
                    giftPicture.Invalidate();
                    giftTitle.Text = isNew ? "New " + kindName.ToLowerInvariant() + " trigger" : kindName + " trigger";
                    // For example, a likes trigger with threshold 1000 counted per viewer reads
                    // "Every 1,000 total LIVE likes from one viewer"; the invariant culture fixes
                    // the comma grouping.
                    giftDetail.Text = "Every " + ((int)giftThreshold.Value).ToString("N0", CultureInfo.InvariantCulture) + " " + unit + (perViewer() ? " from one viewer" : "") + (isComment && commentBox.Text.Trim().Length > 0 ? " · “" + commentBox.Text.Trim() + "”" : "");
                    return;
                }
                // Catalog items are matched by the string form of their "id"; an id missing from
                // the catalog still shows as "Gift #" plus the id.
                var gift = catalog.FirstOrDefault(item => Convert.ToString(item["id"]) == giftId);
                var any = !string.IsNullOrEmpty(giftId);
                // The 56-pixel gift art is used when available, otherwise the thumbnail; with no
                // gift id the picture is cleared.
                giftPicture.Image = any ? (GiftArt(giftId, 56) ?? GiftThumb(giftId)) : null;
                giftPicture.Invalidate();
                giftTitle.Text = !any ? "No gift chosen"
                    : gift != null ? Convert.ToString(gift["name"])
                    : "Gift #" + giftId;
                giftDetail.Text = !any ? "Use Change gift to pick one"
                    : gift != null ? TikCoins(gift) + " · #" + giftId
                    : "Gift #" + giftId;
            };

            // `loading` is set while code moves the grid selection or the amount box, so their
            // change events do not write back into `actions`. `warning` keeps a coral message in
            // place until an edit, `help` or `ShowNote` clears it. `baseNote` is the help line
            // shown when no plan note applies.
            bool loading = false;
            bool warning = false;
            string baseNote = bundleHelp;
            // This is assigned further down. `updateButtons` checks for null because grid events
            // during the initial row fill can call it before then.
            Action refreshMessage = null;
            // Returns -1 when the grid has no current row, which every caller treats as nothing
            // selected.
            Func<int> selectedIndex = () => list.CurrentRow == null ? -1 : list.CurrentRow.Index;
            // An effect takes an amount only if its definition's parameter schema has an integer
            // parameter named "amount". An unknown effect id, or one without that field, yields
            // null and the amount is shown as N/A.
            Func<string, ParameterField> amountFieldOf = id =>
            {
                var def = definitions.FirstOrDefault(x => x.EffectId == id);
                return def == null ? null : ParameterSchemaReader.Read(def.ParameterSchema)
                    .FirstOrDefault(x => x.Name == "amount" && x.Type == "integer");
            };
            // A field with range 1 to 50 and step 5 reads "Amount · 1–50, step 5"; a step of 1 or
            // less is left out.
            Func<ParameterField, string> rangeText = field => field == null
                ? "Amount · N/A"
                : "Amount · " + field.Minimum + "–" + field.Maximum + (field.MultipleOf > 1 ? ", step " + field.MultipleOf : "");

            // Recomputes the counter, which buttons are usable and the plan note from the action
            // count and the `saving` flag, then refreshes the message line.
            Action updateButtons = () =>
            {
                counter.Text = actions.Count + " / " + maxEffects;
                add.Enabled = !saving && actions.Count < maxEffects && (choose.SelectedItem as TikChoice != null);
                effectButton.Enabled = !saving;
                removeAction.Enabled = !saving && actions.Count > 0 && selectedIndex() >= 0;
                // Save is allowed up to the global limit rather than `maxEffects`, so a trigger
                // holding more effects than the plan allows can still be saved once Enabled is
                // unticked.
                done.Enabled = !saving && actions.Count >= 1 && actions.Count <= TikTokGiftEffectLimit;
                // The note rules are checked in order. Above the plan count, for example 2 effects
                // with `maxEffects` 1, it says "Remove 1". At a plan count below the global limit
                // it mentions Ultimate. At the global limit it says the trigger is full. Otherwise
                // it is empty.
                var note = actions.Count > maxEffects
                    ? "Your plan sends one effect per trigger. Remove " + (actions.Count - maxEffects) + ", or turn this trigger off to keep them."
                    : maxEffects < TikTokGiftEffectLimit && actions.Count >= maxEffects ? "More than one effect per trigger needs Ultimate." : actions.Count >= maxEffects ? "This trigger has the most effects it can hold." : "";
                var noteColor = actions.Count > maxEffects ? RalmevelUi.CoralText : RalmevelUi.Muted;
                if (planNote.Text != note || planNote.ForeColor != noteColor)
                {
                    planNote.Text = note;
                    planNote.ForeColor = noteColor;
                }
                if (refreshMessage != null) refreshMessage();
            };
            // Writes action `index` into grid row `index`, so the index must be valid in both. The
            // art and amount cells are hidden but kept current for the row painting and tooltips.
            Action<int> updateRow = index =>
            {
                var item = actions[index];
                var row = list.Rows[index];
                // The image rides in the model; the custom paint draws the whole row.
                row.Cells["art"].Value = EffectArt.Get(item.Name, item.Id, "", 36);
                row.Cells["Effect"].Value = item.Name;
                row.Cells["Effect"].ToolTipText = item.Description;
                row.Cells["Amount"].Value = item.Amount.HasValue ? (object)item.Amount.Value : "N/A";
                row.Cells["Amount"].Style.ForeColor = item.Amount.HasValue ? RalmevelUi.Cream : RalmevelUi.Muted;
                list.InvalidateRow(index);
            };

            // Shows the selected action in the strip and sets up the amount box from that effect's
            // amount field. The flag is raised so the amount-box changes made here are not written
            // back into the action.
            Action loadSelected = () =>
            {
                var index = selectedIndex();
                loading = true;
                try
                {
                    shownEffect = index >= 0 && index < actions.Count ? actions[index] : null;
                    chosenView.Invalidate();
                    var field = shownEffect == null ? null : amountFieldOf(shownEffect.Id);
                    quantity.Enabled = field != null;
                    if (field != null)
                    {
                        // Minimum and maximum are set before the value; narrowing the range can
                        // move the current value on its own, and the raised flag keeps those steps
                        // out of the model.
                        quantity.Minimum = Convert.ToDecimal(field.Minimum);
                        quantity.Maximum = Convert.ToDecimal(field.Maximum);
                        quantity.Increment = Convert.ToDecimal(field.MultipleOf);
                        // A stored amount is clamped into the field's range, and a missing one
                        // shows the minimum. With range 10–100 and a stored 5, the box shows 10
                        // while the action keeps 5 until the user edits it.
                        quantity.Value = Math.Max(quantity.Minimum, Math.Min(quantity.Maximum,
                            shownEffect.Amount.HasValue ? shownEffect.Amount.Value : quantity.Minimum));
                    }
                    else
                    {
                        quantity.Minimum = 1; quantity.Maximum = 1000000; quantity.Value = 1;
                    }
                    amountLabel.Text = shownEffect == null ? "Amount" : rangeText(field);
                }
                finally { loading = false; updateButtons(); }
            };
            // Sets up the add-amount box for the effect chosen in the combo and always restarts it
            // at the field's minimum, or at 1 when the effect has no amount.
            Action loadChoice = () =>
            {
                var choice = choose.SelectedItem as TikChoice;
                var field = choice == null ? null : amountFieldOf(choice.Id);
                newAmount.Enabled = field != null;
                if (field != null)
                {
                    newAmount.Minimum = Convert.ToDecimal(field.Minimum);
                    newAmount.Maximum = Convert.ToDecimal(field.Maximum);
                    newAmount.Increment = Convert.ToDecimal(field.MultipleOf);
                    newAmount.Value = newAmount.Minimum;
                }
                else
                {
                    newAmount.Minimum = 1; newAmount.Maximum = 1000000; newAmount.Value = 1;
                }
                newAmountLabel.Text = choice == null ? "Amount" : rangeText(field);
                updateButtons();
            };
            // An out-of-range index only reloads the strip, which then shows the empty prompt. The
            // final `loadSelected` runs even when moving the current cell raised no change event,
            // for example when it was already on that row.
            Action<int> selectRow = index =>
            {
                if (index < 0 || index >= list.Rows.Count) { loadSelected(); return; }
                list.ClearSelection();
                list.CurrentCell = list.Rows[index].Cells["Effect"];
                list.Rows[index].Selected = true;
                loadSelected();
            };
            // One grid row is created per saved action, in order, so indexes line up from the
            // start.
            foreach (var effect in actions)
            {
                var row = list.Rows.Add();
                updateRow(row);
            }
            // A warning or a save in progress keeps its own text. Otherwise a non-empty plan note,
            // with its colour, wins over the base help line.
            refreshMessage = () =>
            {
                if (warning || saving) return;
                var planNoteShown = planNote.Text.Length > 0;
                var noteColor = planNoteShown ? planNote.ForeColor : RalmevelUi.Muted;
                var note = planNoteShown ? planNote.Text : baseNote;
                if (message.Text != note) message.Text = note;
                if (message.ForeColor != noteColor) message.ForeColor = noteColor;
            };
            // `help` shows neutral text and clears the warning flag; `warn` shows coral text and
            // sets it, so later refreshes leave the warning in place.
            Action<string> help = text =>
            {
                warning = false;
                message.ForeColor = RalmevelUi.Muted;
                message.Text = text;
            };
            Action<string> warn = text =>
            {
                warning = true;
                message.ForeColor = RalmevelUi.CoralText;
                message.Text = text;
            };
            // Any edit marks the editor dirty and drops a standing warning, so the message line
            // returns to the plan note or help text.
            Action changed = () =>
            {
                dirty = true;
                warning = false;
                refreshMessage();
            };

            list.CellPainting += (_, e) =>
            {
                // Only the effect column is custom-drawn; each row is drawn as one card.
                if (e.RowIndex < 0 || e.ColumnIndex < 0
                    || list.Columns[e.ColumnIndex].Name != "Effect") return;
                // A paint request can arrive for a row already removed from `actions`; that cell
                // is only filled with the card colour.
                if (e.RowIndex >= actions.Count)
                {
                    // A stale paint request for a removed row is just filled.
                    using (var fill = new SolidBrush(RalmevelUi.Card))
                        e.Graphics.FillRectangle(fill, e.CellBounds);
                    e.Handled = true;
                    return;
                }
                var effect = actions[e.RowIndex];
                var selected = (e.State & DataGridViewElementStates.Selected) != 0;
                // Rows are numbered from 1. The last argument marks an action whose non-empty id
                // matches no known definition.
                PaintTikEffectRow(e.Graphics, e.CellBounds, e.RowIndex + 1, effect, selected,
                    selected && list.Focused,
                    !string.IsNullOrEmpty(effect.Id)
                        && !definitions.Any(d => d.EffectId == effect.Id));
                e.Handled = true;
            };
            list.Paint += (_, e) =>
            {
                // The invitation is drawn only while the grid has no rows.
                if (list.Rows.Count > 0) return;
                var area = list.ClientRectangle;
                // Compact the invitation for a short list instead of letting the art
                // overrun the text.
                var top = Math.Max(4, area.Height / 2 - 56);
                // Lists shorter than 150 pixels drop the mascot and centre the two lines; at 120
                // pixels the title sits at y 38 and the hint at y 62.
                var tight = area.Height < 150;
                if (!tight) RalmevelUi.DrawRalmevel(e.Graphics, "waving",
                    new Rectangle(area.Width / 2 - 28, top, 56, 56));
                RalmevelUi.Line(e.Graphics, "No effects yet",
                    RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 14.5f), RalmevelUi.Cream,
                    new Rectangle(0, tight ? Math.Max(4, area.Height / 2 - 22) : top + 62, area.Width, 22),
                    0, false, true);
                RalmevelUi.Line(e.Graphics, "Choose an effect above, set its amount, then press + Add.",
                    RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), RalmevelUi.Muted,
                    new Rectangle(8, tight ? Math.Max(26, area.Height / 2 + 2) : top + 86, area.Width - 16, 20),
                    0, false, true);
            };
            list.KeyDown += (_, e) =>
            {
                // Delete removes the selected effect only when the Remove button itself would
                // allow it.
                if (e.KeyCode == Keys.Delete && removeAction.Enabled) { removeAction.PerformClick(); e.Handled = true; }
            };
            list.ItemActivated += (_, __) => { if (quantity.Enabled) quantity.Focus(); };
            // Selection changes made by the user reload the strip; changes made by code under the
            // `loading` flag are left to the code that made them.
            list.CurrentCellChanged += (_, __) => { if (!loading) loadSelected(); };
            // The empty-state drawing is centred, so it must be redrawn whenever the list changes
            // size.
            list.Resize += (_, __) => { if (list.Rows.Count == 0) list.Invalidate(); };
            choose.SelectedIndexChanged += (_, __) =>
            {
                loadChoice();
                effectButton.Invalidate();
            };
            choose.KeyDown += (_, e) =>
            {
                // Enter adds the chosen effect only while the combo's list is closed, and the key
                // press is suppressed afterwards.
                if (e.KeyCode == Keys.Enter && !choose.DroppedDown && add.Enabled)
                {
                    add.PerformClick();
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
            quantity.ValueChanged += (_, __) =>
            {
                // Only user edits are written back: code-driven changes, or changes while the box
                // is disabled, are ignored. An out-of-range selection is skipped as well.
                if (loading || !quantity.Enabled) return;
                var index = selectedIndex();
                if (index < 0 || index >= actions.Count) return;
                actions[index].Amount = (int)quantity.Value;
                updateRow(index);
                changed();
            };
            // Threshold, comment and count-mode changes also feed the header detail line, so they
            // refresh it as well as marking the editor dirty.
            giftThreshold.ValueChanged += (_, __) => { changed(); refreshGift(); };
            triggerName.TextChanged += (_, __) => changed();
            commentBox.TextChanged += (_, __) => { changed(); refreshGift(); };
            enabled.CheckedChanged += (_, __) => changed();
            countMode.SelectedIndexChanged += (_, __) => { changed(); refreshGift(); };
            // Appends the chosen effect with the add-box amount, or no amount when the box is
            // disabled. It then selects and scrolls to the new row and resets the chooser to
            // blank. Focus goes back to the chooser while there is room for more, otherwise to
            // Save.
            add.Click += (_, __) =>
            {
                var choice = choose.SelectedItem as TikChoice;
                if (saving || choice == null || actions.Count >= maxEffects) return;
                var definition = definitions.FirstOrDefault(item => item.EffectId == choice.Id);
                // A choice whose id has no definition is ignored rather than added.
                if (definition == null) return;
                actions.Add(new TikGiftEffect
                {
                    Id = choice.Id,
                    Name = definition.DisplayName,
                    Amount = newAmount.Enabled ? (int)newAmount.Value : (int?)null
                });
                // The grid event raised by adding the row is muted until the row is filled in;
                // `selectRow` then loads the strip once.
                loading = true;
                var row = list.Rows.Add();
                updateRow(row);
                loading = false;
                selectRow(row);
                try { list.FirstDisplayedScrollingRowIndex = row; }
                // Scrolling can fail while the grid cannot show the row yet.
                catch (InvalidOperationException) { }
                changed();
                choose.SelectedIndex = -1;
                loadChoice();
                list.Invalidate();
                effectButton.Invalidate();
                if (actions.Count < maxEffects) effectButton.Focus(); else done.Focus();
            };
            // Removes the selected action and its grid row together under the `loading` flag, then
            // selects the row now at the same index, or the new last row. Removing row 2 of 3
            // selects row 1; removing the only row clears the strip.
            removeAction.Click += (_, __) =>
            {
                var index = selectedIndex();
                if (saving || index < 0 || index >= actions.Count) return;
                loading = true;
                actions.RemoveAt(index);
                list.Rows.RemoveAt(index);
                loading = false;
                if (actions.Count > 0) selectRow(Math.Min(index, actions.Count - 1)); else loadSelected();
                list.Invalidate();
                changed();
            };
            changeGift.Click += (_, __) => { if (!saving && onChangeGift != null) onChangeGift(); };
            cancel.Click += (_, __) => { if (!saving && onCancel != null) onCancel(); };
            // The checks run in order: a gift chosen, comment text present, the plan allowing this
            // kind when enabled, the effect count within the plan when enabled, then each action's
            // id and amount. Each failure shows a warning and stops the save.
            done.Click += (_, __) =>
            {
                if (saving || actions.Count < 1 || actions.Count > TikTokGiftEffectLimit) return;
                if (isGift && string.IsNullOrEmpty(giftId)) { warn("Choose the gift that will trigger these effects."); return; }
                if (isComment && string.IsNullOrWhiteSpace(commentBox.Text))
                {
                    warn("Enter the exact comment text to match.");
                    commentBox.Focus();
                    return;
                }
                if (enabled.Checked && !canEnable(triggerKind)) { warn("Your verified plan must allow " + (isGift ? "gift" : kindName.ToLowerInvariant()) + " triggers. You can save this trigger disabled."); return; }
                if (enabled.Checked && actions.Count > maxEffects)
                {
                    warn("Your plan sends one effect per trigger. Remove the extra effects, or untick Enabled to save it turned off.");
                    return;
                }
                foreach (var item in actions)
                {
                    if (string.IsNullOrEmpty(item.Id)) { warn("Select an effect for every row before saving."); selectRow(actions.IndexOf(item)); return; }
                    var field = amountFieldOf(item.Id);
                    // Actions without an amount skip the range check. With range 1–100 and step 5,
                    // an amount of 12 fails because 12 mod 5 is 2.
                    if (field != null && item.Amount.HasValue
                        && (item.Amount.Value < field.Minimum || item.Amount.Value > field.Maximum
                            || item.Amount.Value % field.MultipleOf != 0))
                    {
                        warn("Choose a valid amount for " + item.Name + " (" + field.Minimum + "–" + field.Maximum + ", step " + field.MultipleOf + ").");
                        selectRow(actions.IndexOf(item));
                        return;
                    }
                }
                // Keep one stored ID for a new trigger, so saving it again reuses it
                // rather than creating another.
                var id = saved.ContainsKey("id") ? Convert.ToString(saved["id"]) : "";
                // The new id is stored in a copy of `saved`, which leaves the caller's dictionary
                // unchanged. The captured local then holds the id, so a second save sends the same
                // one.
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString("N");
                    saved = new Dictionary<string, object>(saved);
                    saved["id"] = id;
                }
                // The first action is also written into the flat "effectId", "effectName" and
                // "amount" keys, alongside the full "effects" array built from every action's
                // payload.
                var first = actions[0];
                var rule = new Dictionary<string, object>
                {
                    { "id", id }, { "gameId", saved["gameId"] }, { "kind", triggerKind }, { "giftId", isGift ? giftId : "" },
                    { "threshold", (int)giftThreshold.Value },
                    { "triggerName", triggerName.Text.Trim() },
                    { "enabled", enabled.Checked },
                    { "effectId", first.Id }, { "effectName", first.Name }, { "amount", first.Amount.HasValue ? first.Amount.Value : (object)null },
                    { "effects", actions.Select(x => x.Payload()).ToArray() }
                };
                if (isComment) rule["commentText"] = commentBox.Text.Trim();
                // How points accumulate: every viewer's gifts together, or one viewer.
                rule["countMode"] = perViewer() ? "individual" : "everyone";
                saving = true;
                // Every control except the message line is disabled while the request runs, so
                // nothing can change the rule being submitted.
                foreach (Control child in root.Controls) if (child != message) child.Enabled = false;
                help("Saving " + triggerLabel + "…");
                // The callback may arrive on another thread. It is ignored once the panel is
                // disposed, and otherwise marshalled to the UI thread. If the handle is already
                // gone, `BeginInvoke` throws `InvalidOperationException`, which is swallowed.
                submit(rule, (data, error) =>
                {
                    if (root.IsDisposed) return;
                    Action apply = () =>
                    {
                        saving = false;
                        foreach (Control child in root.Controls) child.Enabled = true;
                        // Reloading the strip and the chooser after re-enabling every control puts
                        // the amount boxes and buttons back into their data-driven enabled states.
                        loadSelected();
                        loadChoice();
                        changeGift.Visible = isGift;
                        // On failure the editor stays dirty and the error stays as a warning; only
                        // success clears dirty and reports through `onSaved`.
                        if (error != null) { warn(error); return; }
                        dirty = false;
                        if (onSaved != null) onSaved(rule, data);
                    };
                    if (root.InvokeRequired) { try { root.BeginInvoke(apply); } catch (InvalidOperationException) { } }
                    else apply();
                });
            };
            // Clearing the combo and reloading gives a blank choice, and the first saved action,
            // if any, is selected for the strip.
            choose.SelectedIndex = -1;
            loadChoice(); // blank start, not the ComboBox's silent default
            selectRow(actions.Count > 0 ? 0 : -1);
            refreshGift();
            return new TikEditorHandle
            {
                View = viewport,
                Kind = triggerKind,
                IsNew = isNew,
                SetGift = id =>
                {
                    // Gift changes are ignored for non-gift triggers and while a save runs;
                    // passing the same id only refreshes the header without marking the editor
                    // dirty.
                    if (!isGift || saving) return;
                    if (giftId != id) { giftId = id; dirty = true; }
                    refreshGift();
                },
                ShowNote = text =>
                {
                    // An empty note restores the default bundle help text; any standing warning is
                    // dropped so the new note shows at once.
                    baseNote = string.IsNullOrEmpty(text) ? bundleHelp : text;
                    warning = false;
                    refreshMessage();
                },
                Dirty = () => dirty,
                Saving = () => saving,
                GiftId = () => giftId,
                FocusFirst = () =>
                {
                    // A comment trigger with no text yet focuses the comment box; every other case
                    // starts on the effect button.
                    if (isComment && commentBox.Text.Length == 0) commentBox.Focus();
                    else effectButton.Focus();
                }
            };
        }
    }
}
