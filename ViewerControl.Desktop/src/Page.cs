/*
 * Builds the reusable pieces of the settings pages and lays them out. PageKit creates or restyles
 * labels, buttons, spin boxes, check boxes, combo boxes and grids with one shared palette and set
 * of fonts, and it paints switch and button widgets inside owner-drawn grid cells.
 * SettingsAccountProfile draws one account as an avatar plus three text lines. It loads the
 * picture on the thread pool and applies it on the window thread only if no newer provider,
 * identity or disposal has bumped its generation counter. SettingsCard stacks the items added
 * through its Add methods, and a single Place pass both measures its height and positions its
 * children. SettingsBody asks each shown card to Measure itself at its column width, stacks the
 * cards in one or two columns, and then sizes itself to the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
// The small pieces every RalmevelStack page is built from — sized and inked the same everywhere, so
// account, settings and the rest read as one system rather than as separate screens.
//
// Dark form controls still draw with the OS light scheme in the desktop (no native dark theme),
// and DataGridView has no supported dark switch either, so each is restyled to the Dusk palette.

internal static class PageKit
{
    /// <summary>
    /// Builds a button with the shared text size, face height and icon size, then sets its size to
    /// its own preferred size so the label fits; the caller still has to parent it.
    /// </summary>
    public static RalmevelButton Button(string text, RalmevelButton.Kind kind, string icon = null)
    {
        RalmevelButton button = new RalmevelButton(text, kind, icon);
        button.TextPx = 13;
        button.Tracking = 0;
        button.FaceHeight = 36;
        button.IconSize = 14;
        button.Size = button.GetPreferredSize(Size.Empty);
        return button;
    }

    /// <summary>
    /// A small muted heading that auto-sizes to its text; with mnemonics off, an ampersand in the
    /// text shows literally instead of turning into an access-key underline.
    /// </summary>
    public static Label Caption(string text)
    {
        Label label = new Label();
        label.Text = text;
        label.AutoSize = true;
        label.UseMnemonic = false;
        label.ForeColor = RalmevelUi.Muted;
        label.BackColor = RalmevelUi.Card;
        label.Font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f);
        label.Margin = Padding.Empty;
        Theme.Lock(label);              // survives the designer's later Control restyle
        return label;
    }

    // A wrapping paragraph that lives INSIDE a card and sizes to it.
    public static Label Text(string text, Color ink, float px = 13f)
    {
        Label label = new Label();
        label.Text = text;
        label.AutoSize = false;      // the CARD measures, so it grows down instead of pushing cards apart
        label.UseMnemonic = false;
        label.ForeColor = ink;
        label.BackColor = RalmevelUi.Card;
        // Uses the bold body face at the requested pixel size; the label's height is set by
        // whoever measures it, as SettingsCard.TextHeight does.
        label.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, px);
        label.Margin = Padding.Empty;
        Theme.Lock(label);
        return label;
    }

    /// <summary>
    /// Restyles an existing spin box in place, then hands its arrow column to DarkArrows; calling
    /// this again reapplies the colours, but DarkArrows ignores a spin box it has already hooked.
    /// </summary>
    public static void Number(NumericUpDown number)
    {
        number.BackColor = RalmevelUi.Inset;
        number.ForeColor = RalmevelUi.Cream;
        number.BorderStyle = BorderStyle.FixedSingle;
        number.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 14f);
        Theme.Lock(number);
        DarkArrows(number);
    }

    // The up/down button column is not covered by Lock(), so it is painted here in the control's
    // own colours.
    private static readonly ConditionalWeakTable<NumericUpDown, object> darkArrows =
        new ConditionalWeakTable<NumericUpDown, object>();

    public static void DarkArrows(NumericUpDown number)
    {
        if (number == null || number.IsDisposed)
            return;

        object existing;
        // The weak table records each spin box already hooked, so repeated calls never stack a
        // second Paint handler, and an entry does not keep its control alive.
        if (darkArrows.TryGetValue(number, out existing))
            return;

        Control buttons = null;
        // A spin box's children are its text box and its button column; the last child that is not
        // a TextBox is taken as the buttons, and if none is found nothing is hooked.
        foreach (Control child in number.Controls)
            if (!(child is TextBox))
                buttons = child;
        if (buttons == null)
            return;

        darkArrows.Add(number, buttons);
        // Drawing happens in the button child's own Paint event; the enabled and back-colour
        // handlers only invalidate it, so the next paint reads the new state.
        buttons.Paint += delegate(object sender, PaintEventArgs e)
        {
            PaintArrows(number, buttons, e.Graphics);
        };
        number.EnabledChanged += delegate { buttons.Invalidate(); };
        number.BackColorChanged += delegate { buttons.Invalidate(); };
    }

    /// <summary>
    /// Blends each channel linearly and forces full opacity. Example: low red 20, high red 220,
    /// amount 0.18 gives 20 + 200 × 0.18 = 56. Amounts from 0 to 1 keep every channel within byte
    /// range.
    /// </summary>
    private static Color Mix(Color low, Color high, float amount)
    {
        return Color.FromArgb(255,
            (int)(low.R + (high.R - low.R) * amount),
            (int)(low.G + (high.G - low.G) * amount),
            (int)(low.B + (high.B - low.B) * amount));
    }

    /// <summary>
    /// Paints the whole button column with a background, a pressed shade, dividers and two
    /// chevrons, all blended from the spin box's own back and fore colours.
    /// </summary>
    private static void PaintArrows(NumericUpDown number, Control buttons, Graphics g)
    {
        Rectangle bounds = buttons.ClientRectangle;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        Color back = number.BackColor;
        Color ink = number.ForeColor;
        // Example: a height of 21 gives half = 10, so the upper rectangle is 10 pixels tall and
        // the lower one gets the odd pixel with 11.
        int half = bounds.Height / 2;
        Rectangle upper = new Rectangle(0, 0, bounds.Width, half);
        Rectangle lower = new Rectangle(0, half, bounds.Width, bounds.Height - half);

        using (SolidBrush fill = new SolidBrush(back))
            g.FillRectangle(fill, bounds);

        // The pressed state is not tracked; each paint reads the global left-button state and
        // cursor position and shades whichever half holds the cursor, or neither half when the
        // cursor is outside both.
        if (number.Enabled && Control.MouseButtons == MouseButtons.Left)
        {
            Point pressed = buttons.PointToClient(Cursor.Position);
            Rectangle half2 = upper.Contains(pressed) ? upper : lower.Contains(pressed) ? lower : Rectangle.Empty;
            if (!half2.IsEmpty)
                using (SolidBrush pressedFill = new SolidBrush(Mix(back, ink, 0.18f)))
                    g.FillRectangle(pressedFill, half2);
        }

        using (Pen divider = new Pen(Mix(back, ink, 0.22f)))
        {
            // A vertical line down the left edge separates the arrows from the text, and a
            // horizontal line at the midpoint splits up from down.
            g.DrawLine(divider, 0, 0, 0, bounds.Height);
            g.DrawLine(divider, 1, half, bounds.Width, half);
        }

        // Saving and restoring the state keeps the anti-aliasing from carrying over into later
        // painting on the same Graphics.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The chevron ink is 80% of the way toward the fore colour when enabled and 35% when
        // disabled, so disabled arrows sink toward the background.
        using (Pen chevron = new Pen(Mix(back, ink, number.Enabled ? 0.80f : 0.35f), 1.6f))
        {
            chevron.StartCap = LineCap.Round;
            chevron.EndCap = LineCap.Round;
            chevron.LineJoin = LineJoin.Round;
            // Each chevron is 7 pixels wide and centred in its half, with its apex 1.8 pixels past
            // the half's midline. Example: a height of 21 gives upperTop 5 and lowerTop 10 + 11/2
            // = 15.5.
            float center = bounds.Width / 2f + 0.5f;
            float upperTop = half / 2f;
            float lowerTop = half + (bounds.Height - half) / 2f;
            g.DrawLines(chevron, new PointF[]
            {
                new PointF(center - 3.5f, upperTop + 1.8f), new PointF(center, upperTop - 1.8f), new PointF(center + 3.5f, upperTop + 1.8f)
            });
            g.DrawLines(chevron, new PointF[]
            {
                new PointF(center - 3.5f, lowerTop - 1.8f), new PointF(center, lowerTop + 1.8f), new PointF(center + 3.5f, lowerTop - 1.8f)
            });
        }
        g.Restore(state);
    }

    /// <summary>
    /// Flat style lets the palette border and the green checked fill apply instead of the system
    /// check box look.
    /// </summary>
    public static void Check(CheckBox check)
    {
        check.BackColor = RalmevelUi.Card;
        check.ForeColor = RalmevelUi.Cream;
        check.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f);
        check.FlatStyle = FlatStyle.Flat;
        check.FlatAppearance.BorderColor = RalmevelUi.ButtonLine;
        check.FlatAppearance.CheckedBackColor = RalmevelUi.Green;
        check.Cursor = Cursors.Hand;
        Theme.Lock(check);
    }

    public static void Combo(ComboBox combo)
    {
        combo.FlatStyle = FlatStyle.Flat;
        combo.BackColor = RalmevelUi.Inset;
        combo.ForeColor = RalmevelUi.Cream;
        combo.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f);
        // The owner-draw hook is installed only while DrawMode is still Normal. After the first
        // call it is OwnerDrawFixed, so a second call adds no extra DrawItem handler, and a combo
        // the caller already owner-draws keeps its own drawing.
        if (combo.DrawMode == DrawMode.Normal)
        {
            combo.ItemHeight = 28;
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // An index of -1 means there is no item to draw, such as an empty edit area, so
                // nothing is painted.
                if (e.Index < 0)
                    return;
                // The Selected flag also marks the closed edit portion; excluding ComboBoxEdit
                // keeps the closed box on the plain inset fill, so only rows in the open list are
                // highlighted.
                bool highlighted = (e.State & DrawItemState.Selected) != 0
                                   && (e.State & DrawItemState.ComboBoxEdit) == 0;
                using (SolidBrush fill = new SolidBrush(highlighted ? RalmevelUi.SelectFill : RalmevelUi.Inset))
                    e.Graphics.FillRectangle(fill, e.Bounds);
                // The text is inset 8 pixels on the left and 2 on the right, vertically centred
                // and ellipsised, and NoPrefix keeps ampersands literal.
                TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), combo.Font,
                    new Rectangle(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
                    highlighted ? RalmevelUi.SelectText : RalmevelUi.Cream,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };
        }
        Theme.Lock(combo);
    }

    public static void Grid(DataGridView grid)
    {
        grid.BackgroundColor = RalmevelUi.Card;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = RalmevelUi.Edge;
        // Header visual styles must be off, or the header colours and font set below would be
        // ignored in favour of the system header look.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 40;

        DataGridViewCellStyle header = grid.ColumnHeadersDefaultCellStyle;
        header.WrapMode = DataGridViewTriState.False;
        header.BackColor = RalmevelUi.Card;
        header.ForeColor = RalmevelUi.Muted;
        // The header's selection colours match its normal ones, so the header does not change
        // colour when a column is selected.
        header.SelectionBackColor = RalmevelUi.Card;
        header.SelectionForeColor = RalmevelUi.Muted;
        header.Font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f);
        header.Padding = new Padding(8, 0, 8, 0);

        DataGridViewCellStyle cells = grid.DefaultCellStyle;
        cells.BackColor = RalmevelUi.Card;
        cells.ForeColor = RalmevelUi.Cream;
        cells.SelectionBackColor = RalmevelUi.SelectFill;
        cells.SelectionForeColor = RalmevelUi.SelectText;
        cells.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f);
        cells.Padding = new Padding(8, 0, 8, 0);

        // Alternating rows get the same card colour, so the grid shows no striping.
        grid.AlternatingRowsDefaultCellStyle.BackColor = RalmevelUi.Card;
        grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = RalmevelUi.SelectFill;
        // The row template height applies to rows added after this call; row headers are hidden so
        // cells start at the left edge.
        grid.RowTemplate.Height = 48;
        grid.RowHeadersVisible = false;
        Theme.Lock(grid);
    }

    // Painters for owner-drawn grid cells; both centre the widget inside its cell.
    public static void PaintSwitch(Graphics g, Rectangle cell, bool on)
    {
        // Example: a 100×48 cell at the origin gives the rectangle (32, 14, 36, 20). The 14-pixel
        // knob sits 3 pixels in from the left when off and at Right − 17 = X + 19 when on, which
        // also leaves a 3-pixel margin.
        const int width = 36;
        const int height = 20;
        Rectangle rect = new Rectangle(cell.X + (cell.Width - width) / 2,
                                       cell.Y + (cell.Height - height) / 2, width, height);
        GraphicsState state = g.Save();
        RalmevelUi.Smooth(g);
        // A radius of half the height rounds the ends fully, giving a pill shape.
        RalmevelUi.Fill(g, rect, height / 2f, on ? RalmevelUi.Green : RalmevelUi.SwitchOff);
        using (SolidBrush knob = new SolidBrush(on ? RalmevelUi.AccentText : RalmevelUi.Muted))
            g.FillEllipse(knob, on ? rect.Right - 17 : rect.X + 3, rect.Y + 3, 14, 14);
        g.Restore(state);
    }

    public static void PaintButtonCell(Graphics g, Rectangle cell, string text, bool enabled)
    {
        // The width is the text width plus 28, capped at the cell width minus 12. Example:
        // 50-pixel text gives 78, but a 60-pixel cell caps it at 48. The height is fixed at 30 and
        // centred vertically.
        Font font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f);
        int width = Math.Min(cell.Width - 12, RalmevelUi.Width(text, font, 0) + 28);
        Rectangle rect = new Rectangle(cell.X + (cell.Width - width) / 2, cell.Y + (cell.Height - 30) / 2, width, 30);
        GraphicsState state = g.Save();
        RalmevelUi.Smooth(g);
        RalmevelUi.Fill(g, rect, 8, RalmevelUi.ButtonFill);
        // The 1-pixel border is stroked half a pixel inside the fill with radius 7.5, so it lands
        // on whole pixels just within the fill's edge.
        RalmevelUi.Stroke(g, RectangleF.Inflate(rect, -0.5f, -0.5f), 7.5f, RalmevelUi.ButtonLine, 1f);
        g.Restore(state);
        // The label is drawn after the state is restored, centred over the button rectangle, in
        // cream when enabled and muted otherwise.
        RalmevelUi.Line(g, text, font, enabled ? RalmevelUi.Cream : RalmevelUi.Muted, rect, 0f, false, true);
    }
}

// One account, drawn as a viewer row: avatar ring, platform name, the account's own handle, and a
// small state line. The profile picture is loaded on a worker thread, drawn on the window thread,
// and disposed with the control so reloads don't leak.
internal sealed class SettingsAccountProfile : Control
{
    private string provider;
    private string platform;
    private readonly Func<Uri, Bitmap> loader;
    private readonly Func<bool> ownsPage;
    private string displayName;
    private string detail;
    /// <summary>
    /// Identity and avatar address of the current picture, joined by a newline; null when there is
    /// nothing to load.
    /// </summary>
    private string key;
    private Uri photoUri;
    private Bitmap photo;
    private bool linked;
    /// <summary>
    /// True while a load is in flight, so RequestPhoto does not queue a second one.
    /// </summary>
    private bool pending;
    /// <summary>
    /// Bumped on every provider change, identity change and disposal; a worker callback carrying an
    /// older number throws its bitmap away.
    /// </summary>
    private int generation;
    /// <summary>
    /// Earliest UTC time another load may start; it is set 60 seconds after each completed load and
    /// cleared to MinValue when the identity changes.
    /// </summary>
    private DateTime retryAfter;

    public string DisplayName { get { return displayName; } }
    public string Detail { get { return detail; } }
    public bool Linked { get { return linked; } }
    public bool HasPhoto { get { return photo != null; } }

    public SettingsAccountProfile(string provider, Func<Uri, Bitmap> loader, Func<bool> ownsPage)
    {
        this.provider = provider;
        platform = AccountPlatformName(provider);
        this.loader = loader;
        this.ownsPage = ownsPage;
        // The control paints itself fully in OnPaint with double buffering, and ResizeRedraw
        // repaints it on every size change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = RalmevelUi.Card;
        TabStop = false;
        AccessibleRole = AccessibleRole.StaticText;
        AccessibleName = platform + " account profile";
        Theme.Lock(this);
    }

    private static string AccountPlatformName(string provider)
    {
        // Any unrecognised key, including null, gets the generic fallback name, so platform is
        // never empty.
        return provider == "twitch" ? "Twitch"
            : provider == "youtube" ? "YouTube"
            : provider == "tiktok" ? "TikTok" : "Viewer Link";
    }

    /// <summary>
    /// The same value is a no-op. A new provider drops the bitmap and forgets the key and address,
    /// so no picture is requested until SetIdentity supplies a new avatar.
    /// </summary>
    public void SetProvider(string value)
    {
        if (provider == value)
            return;
        provider = value;
        platform = AccountPlatformName(value);
        AccessibleName = platform + " account profile";
        generation++;
        pending = false;
        key = null;
        photoUri = null;
        ClearPhoto();
        Invalidate();
    }

    public static Uri TrustedAvatar(string provider, string value)
    {
        return StreamerIdentity.TrustedAvatar(provider, value);
    }

    public void SetIdentity(string name, string description, bool isLinked, string avatar, string identity)
    {
        if (IsDisposed)
            return;
        // A blank name falls back to the platform name, and a null description becomes "Not
        // linked".
        name = string.IsNullOrWhiteSpace(name) ? platform : name;
        description = description ?? "Not linked";
        bool changed = displayName != name || detail != description || linked != isLinked;
        displayName = name;
        detail = description;
        linked = isLinked;
        // A picture is wanted only for a non-empty identity whose avatar TrustedAvatar turns into
        // a Uri. If the stamp is unchanged, the current bitmap is kept with no reload; if either
        // part changes, the bitmap is cleared and the retry window reset.
        Uri next = string.IsNullOrEmpty(identity) ? null : TrustedAvatar(provider, avatar);
        string stamp = next == null ? null : identity + "\n" + next.AbsoluteUri;
        if (key != stamp) { key = stamp; photoUri = next; generation++; pending = false; retryAfter = DateTime.MinValue; ClearPhoto(); changed = true; }
        AccessibleDescription = displayName + " · " + platform + " · " + detail;
        if (changed)
            Invalidate();
        // Called on every update, so a repeated SetIdentity can start a load that an earlier guard
        // turned away.
        RequestPhoto();
    }

    private void ClearPhoto()
    {
        if (photo != null) { photo.Dispose(); photo = null; }
    }

    private bool CanUpdate()
    {
        // A window handle is required because the result is marshalled back with BeginInvoke;
        // ownsPage lets the host stop updates even while the control is alive.
        return !IsDisposed && !Disposing && IsHandleCreated && ownsPage();
    }

    private void RequestPhoto()
    {
        if (photoUri == null || photo != null || pending || DateTime.UtcNow < retryAfter || !CanUpdate())
            return;
        pending = true;
        // The generation and address are captured before queuing, so the callback can tell whether
        // its result still matches the current account.
        int requested = generation;
        Uri uri = photoUri;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            Bitmap image = null;
            // Exceptions from the loader are swallowed, leaving image null.
            try { image = loader(uri); } catch { }
            // Checked on the worker thread before marshalling; if the control is gone, the bitmap
            // is disposed here because nothing else will own it.
            if (IsDisposed || Disposing || !IsHandleCreated) { if (image != null) image.Dispose(); return; }
            try
            {
                // BeginInvoke throws InvalidOperationException if the handle is destroyed between
                // the check and the call; the catch below disposes the bitmap in that case.
                BeginInvoke((Action)delegate
                {
                    // A provider or account change owns new work. Applying an older generation would
                    // replace the painted icon with a stale, unrelated account's photo.
                    if (requested != generation || !CanUpdate())
                    {
                        if (image != null)
                            image.Dispose();
                        // pending is cleared only when the generation still matches, because a
                        // newer generation has already reset it for its own load and may have
                        // started that load.
                        if (requested == generation)
                            pending = false;
                        return;
                    }
                    pending = false;
                    // Success or a null result both land here: the photo is set, possibly to null,
                    // and no new load may start for 60 seconds, so a failed load is not retried in
                    // that window.
                    retryAfter = DateTime.UtcNow.AddSeconds(60);
                    photo = image;
                    Invalidate();
                });
            }
            catch (InvalidOperationException) { if (image != null) image.Dispose(); }
        });
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A load refused earlier because no handle existed yet is retried once the handle is
        // created.
        RequestPhoto();
    }

    protected override void Dispose(bool disposing)
    {
        // Bumping the generation makes any callback still in flight dispose its bitmap instead of
        // assigning it to a disposed control.
        if (disposing) { generation++; ClearPhoto(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The ring colour follows the provider key; every key other than the first two shares the
        // third colour.
        Color ring = provider == "twitch" ? Color.FromArgb(169, 119, 255)
            : provider == "youtube" ? Color.FromArgb(255, 105, 116) : Color.FromArgb(69, 226, 218);
        // A circular avatar with its own border is clipped to an ellipse.
        Rectangle avatar = new Rectangle(1, 7, 52, 52);
        // The Edge-coloured disc behind the avatar is drawn first and serves as the backdrop for
        // both the photo and the initial.
        using (SolidBrush fill = new SolidBrush(RalmevelUi.Edge))
            g.FillEllipse(fill, avatar);
        if (photo != null)
        {
            GraphicsState state = g.Save();
            RalmevelUi.Smooth(g);
            g.CompositingQuality = CompositingQuality.HighQuality;
            using (GraphicsPath mask = new GraphicsPath())
            {
                mask.AddEllipse(avatar);
                g.SetClip(mask);
                // The whole bitmap is scaled into the 52-pixel square and the clip cuts it to a
                // circle, so a non-square photo is stretched.
                g.DrawImage(photo, avatar, 0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel);
            }
            g.Restore(state);
        }
        else
        {
            // GetNextTextElement takes the first whole text element, so a surrogate pair or
            // combining sequence is not split when only the first character is shown.
            string initial = string.IsNullOrWhiteSpace(displayName)
                ? platform.Substring(0, 1)
                : System.Globalization.StringInfo.GetNextTextElement(displayName);
            TextRenderer.DrawText(g, initial.ToUpperInvariant(), RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 22f),
                avatar, RalmevelUi.Cream, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // The ring is drawn last so it covers the clipped photo's edge.
        using (Pen border = new Pen(ring, 2f)) g.DrawEllipse(border, avatar);
        // The text column starts at x 68 with a minimum width of 10; its three lines sit at y 0,
        // 17 and 45 with heights 17, 27 and 21, filling 66 pixels beside the avatar, which spans y
        // 7 to 59.
        int textX = 68, textWidth = Math.Max(10, Width - textX);
        RalmevelUi.Line(g, platform.ToUpperInvariant(), RalmevelUi.FontOf(RalmevelFace.BodyExtra, 10f), ring,
            new Rectangle(textX, 0, textWidth, 17), 0f, false, false);
        RalmevelUi.Line(g, displayName ?? platform, RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 18f), RalmevelUi.Cream,
            new Rectangle(textX, 17, textWidth, 27), 0f, false, false);
        // detail stays null until the first SetIdentity, so a placeholder shows until then.
        RalmevelUi.Line(g, detail ?? "Checking account...", RalmevelUi.FontOf(RalmevelFace.BodyBold, 12f), linked ? RalmevelUi.Soft : RalmevelUi.Muted,
            new Rectangle(textX, 45, textWidth, 21), 0f, false, false);
    }
}

// One settings section — a rounded card with its heading and controls stacked down it.
//
// Every dimension here is MEASURED, not hard-coded: text grows with its own font, and a button
// grows with its own preferred size so nothing clips at a larger zoom.
//
// The divider keeps a full gap ABOVE it as well as below.
internal sealed class SettingsCard : RoundCard
{
    private enum ItemKind { Text, Buttons, Fixed, Divider, Check }

    /// <summary>
    /// Buttons is set only for button rows; a null Condition means the item always shows; Collapses
    /// defaults to true.
    /// </summary>
    private sealed class Item
    {
        public ItemKind Kind;
        public Control Control;
        public Control[] Buttons;
        public int Gap;
        public int FixedHeight;
        public Func<bool> Condition;
        public bool Collapses = true;
    }

    private const int Pad = 20;
    private readonly List<Item> items;
    private bool shown;
    private bool expanded;
    /// <summary>
    /// Null unless Collapsible has been turned on; its presence is what makes collapsing items
    /// hide.
    /// </summary>
    private RalmevelButton toggle;

    public SettingsCard(string heading)
    {
        items = new List<Item>();
        shown = true;
        // A non-empty Heading makes Place start the first item at y 58 instead of at Pad.
        Heading = heading;
        Margin = Padding.Empty;
        // Everything inside is placed from the card's real width, at draw time.
        Arrange += delegate { Place(Width, true); };
    }

    // A hidden card neither measures nor draws, so the page re-lays out around it.
    public bool Shown
    {
        get { return shown; }
        // SettingsBody skips cards whose Shown is false, so hiding a card leaves no gap in the
        // layout.
        set { if (shown != value) { shown = value; Visible = value; } }
    }

    // Collapsible cards keep their real controls in the tree, but items that collapse stay hidden
    // until the user explicitly asks for advanced detail.
    public bool Collapsible
    {
        get { return toggle != null; }
        set
        {
            // The toggle can only be turned on: setting false is ignored, and setting true a
            // second time creates no second toggle.
            if (!value || toggle != null)
                return;
            toggle = PageKit.Button("Show advanced", RalmevelButton.Kind.Ghost, null);
            toggle.AccessibleName = "Show advanced settings";
            toggle.Click += delegate
            {
                // The toggle resizes itself because its text changed, then lays out the card and
                // then the parent, so the body re-measures the card's new height.
                expanded = !expanded;
                toggle.Text = expanded ? "Hide advanced" : "Show advanced";
                toggle.AccessibleName = expanded ? "Hide advanced settings" : "Show advanced settings";
                toggle.Size = toggle.GetPreferredSize(Size.Empty);
                PerformLayout();
                if (Parent != null)
                    Parent.PerformLayout();
            };
            Controls.Add(toggle);
        }
    }

    public bool Expanded { get { return expanded; } }

    // Reflow when text changes after the first paint, so the next Place() measures the new text.
    private void Track(Control control)
    {
        // Only text items and button rows are tracked; check and fixed items do not reflow when
        // their text changes.
        control.TextChanged += delegate { Relayout(); };
    }

    private void Relayout()
    {
        if (IsDisposed)
            return;
        PerformLayout();
    }

    /// <summary>
    /// Pass collapses: false to keep the text visible in a collapsed card; every other Add method
    /// always collapses.
    /// </summary>
    public void AddText(Label label, int gap, bool collapses = true)
    {
        items.Add(new Item { Kind = ItemKind.Text, Control = label, Gap = gap, Collapses = collapses });
        Controls.Add(label);
        Track(label);
    }

    public void AddCheck(CheckBox check, int gap)
    {
        // Check items always collapse, so in a collapsible card they stay hidden until the card is
        // expanded.
        items.Add(new Item { Kind = ItemKind.Check, Control = check, Gap = gap });
        Controls.Add(check);
    }

    public void AddFixed(Control control, int gap, int height)
    {
        items.Add(new Item { Kind = ItemKind.Fixed, Control = control, Gap = gap, FixedHeight = height });
        Controls.Add(control);
    }

    public void AddFixedWhen(Control control, int gap, int height, Func<bool> condition)
    {
        // The condition is evaluated on every Place, for both measuring and positioning, so it
        // must be cheap to call.
        items.Add(new Item { Kind = ItemKind.Fixed, Control = control, Gap = gap, FixedHeight = height, Condition = condition });
        Controls.Add(control);
    }

    public void AddDivider()
    {
        Panel line = new Panel();
        line.BackColor = RalmevelUi.Edge;
        line.Height = 1;
        line.Margin = Padding.Empty;
        Theme.Lock(line);
        // The divider gap is 16, which Place applies above the line, and the 17-pixel step after
        // it adds the same space below.
        items.Add(new Item { Kind = ItemKind.Divider, Control = line, Gap = 16 });
        Controls.Add(line);
    }

    public void AddButtons(int gap, params Control[] buttons)
    {
        items.Add(new Item { Kind = ItemKind.Buttons, Buttons = buttons, Gap = gap });
        foreach (Control b in buttons)
        {
            Controls.Add(b);
            Track(b);
        }
    }

    public void AddButtonsWhen(int gap, Func<bool> condition, params Control[] buttons)
    {
        items.Add(new Item { Kind = ItemKind.Buttons, Buttons = buttons, Gap = gap, Condition = condition });
        foreach (Control b in buttons)
        {
            Controls.Add(b);
            Track(b);
        }
    }

    // Height this card needs at `width` — drawn from the same measure the layout uses, so a zoomed
    // button or a wrapped sentence gets the room it needs rather than clipping.
    public int Measure(int width)
    {
        // Runs the same pass as the layout but with apply false, so no child is moved or shown and
        // the card's own height is untouched.
        return Place(width, false);
    }

    // Wrapped height at `width`, never less than one line, with two pixels of slack so the last
    // wrapped line is not clipped.
    private static int TextHeight(Control label, int width)
    {
        TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix;
        int measured = TextRenderer.MeasureText(label.Text ?? "", label.Font,
            new Size(Math.Max(10, width), int.MaxValue), flags).Height;
        // Example: a font height of 18 with text that wraps to 36 gives 38; empty or one-line text
        // still gets at least 18 + 2 = 20.
        return Math.Max(label.Font.Height, measured) + 2;
    }

    // One pass, two meanings — measure (`apply == false`) or really position the children.
    private int Place(int width, bool apply)
    {
        // The inner width never drops below 40; for example, a card 400 pixels wide gives 360.
        int inner = Math.Max(40, width - Pad * 2);
        int y = string.IsNullOrEmpty(Heading) ? Pad : 58;
        bool first = true;
        // The toggle sits at the top right, 12 pixels down, and is placed only when applying; it
        // adds nothing to the measured height.
        if (toggle != null && apply)
        {
            Size preferred = toggle.GetPreferredSize(Size.Empty);
            toggle.SetBounds(width - Pad - preferred.Width, 12, preferred.Width, preferred.Height);
        }

        foreach (Item item in items)
        {
            // A collapsing item is hidden only when a toggle exists and the card is not expanded;
            // a false condition hides any item.
            bool visible = (!item.Collapses || toggle == null || expanded) && (item.Condition == null || item.Condition());
            if (apply)
            {
                // When applying, the controls of hidden items are hidden too so they do not linger
                // at old positions; Visible is written only when it differs, which avoids needless
                // layout events.
                if (item.Buttons != null)
                    foreach (Control b in item.Buttons)
                    {
                        if (b.Visible != visible)
                            b.Visible = visible;
                    }
                else if (item.Control.Visible != visible)
                    item.Control.Visible = visible;
            }
            if (!visible)
                continue;
            // The first visible item, and the first one after a divider, skips its gap so top
            // padding is not doubled. Example: with a heading, a 40-pixel text, a divider and a
            // 36-pixel button row gapped 12, the layout goes 58 → 98, the line at 114, the buttons
            // at 131 → 167, for a total of 187.
            if (!first || item.Kind == ItemKind.Divider)
                y += item.Gap;
            first = false;

            switch (item.Kind)
            {
                case ItemKind.Text:
                case ItemKind.Fixed:
                    int h = item.Kind == ItemKind.Text ? TextHeight(item.Control, inner) : item.FixedHeight;
                    if (apply) item.Control.SetBounds(Pad, y, inner, h);
                    y += h;
                    break;

                case ItemKind.Check:
                {
                    Size c = item.Control.GetPreferredSize(Size.Empty);
                    // A check item is at least 26 pixels tall, and its width is its preferred
                    // width plus 4, capped at the inner width.
                    int checkHeight = Math.Max(26, c.Height);
                    if (apply) item.Control.SetBounds(Pad, y, Math.Min(inner, c.Width + 4), checkHeight);
                    y += checkHeight;
                    break;
                }

                case ItemKind.Buttons:
                {
                    // Buttons wrap onto further rows instead of clipping at larger zoom; if they
                    // wrap, later items move down rather than overlapping.
                    int x = 0, ty = y, rowHeight = 0;
                    foreach (Control button in item.Buttons)
                    {
                        Size p = button.GetPreferredSize(Size.Empty);
                        // Controls other than RalmevelButton keep their current size instead of
                        // their preferred size.
                        if (!(button is RalmevelButton))
                            p = button.Size;
                        int w = Math.Min(inner, p.Width);
                        // Example: with an inner width of 300 and three 120-pixel buttons, x steps
                        // 0 → 128 → 256; the third would end at 376, so it starts a new row 8
                        // pixels below the tallest button of the first row.
                        if (x > 0 && x + w > inner)
                        {
                            x = 0;
                            ty += rowHeight + 8;
                            rowHeight = 0;
                        }
                        if (apply) button.SetBounds(Pad + x, ty, w, p.Height);
                        x += w + 8;
                        rowHeight = Math.Max(rowHeight, p.Height);
                    }
                    // y moves to the bottom of the last row, so later items follow the full
                    // wrapped height.
                    y = ty + rowHeight;
                    break;
                }
                case ItemKind.Divider:
                    if (apply) item.Control.SetBounds(Pad, y, inner, 1);
                    y += 17;            // room to breathe on BOTH sides
                    // Resetting first makes the item after a divider skip its own gap, since the
                    // divider has already added spacing on both sides.
                    first = true;
                    break;
            }
        }

        int total = y + Pad;
        // The card's height is set only when applying and only when it changes; the returned total
        // is the card's full height, including bottom padding.
        if (apply && Height != total) Height = total;   // PerformLayout sizes it; set directly
        return total;
    }
}

// The settings column — measured cards stacked, in one column below 900 pixels and in two above.
// Only a *hidden* card collapses to nothing, and every control the store reads off the page still
// exists.

internal sealed class SettingsBody : Panel
{
    private const int Gap = 20;
    private readonly List<Entry> cards = new List<Entry>();

    public SettingsBody()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = RalmevelUi.Ink;
        Margin = Padding.Empty;
        Theme.Lock(this);
    }

    /// <summary>
    /// A negative column means full width, 0 means the left column and any other value the right
    /// column; cards are laid out in the order they were added.
    /// </summary>
    public void Add(SettingsCard card, int column)
    {
        cards.Add(new Entry { Card = card, Column = column });
        Controls.Add(card);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int width = ClientSize.Width;
        // With no width yet, nothing is placed and the body keeps its current height.
        if (width <= 0)
            return;
        bool narrow = width < 900;                              // stack below this width
        // Example: a width of 1000 gives half = 490, putting the right column at x 510 with width
        // 490; a width of 1001 gives the right column 491, so it takes the odd pixel.
        int half = narrow ? width : (width - Gap) / 2;
        int top = 0, right = 0, full = 0;

        foreach (Entry entry in cards)
        {
            SettingsCard card = entry.Card;
            if (!card.Shown)
                continue;                                       // hidden: no reserve at all
            if (narrow)
            {
                // Narrow layout stacks every shown card at full width in Add order, ignoring its
                // column.
                int height = card.Measure(width);
                card.SetBounds(0, top, width, height);
                top += height + Gap;
            }
            else if (entry.Column < 0)                          // full-width; never underlaps a column
            {
                // A full-width card starts below whichever column reaches lower, and both columns
                // continue below it.
                int foot = Math.Max(top, right);
                int height = card.Measure(width);
                card.SetBounds(0, foot, width, height);
                top = right = foot + height + Gap;
            }
            else if (entry.Column == 0)
            {
                int height = card.Measure(half);
                card.SetBounds(0, top, half, height);
                top += height + Gap;
            }
            else
            {
                int left = width - half - Gap;
                int height = card.Measure(left);
                card.SetBounds(half + Gap, right, left, height);
                right += height + Gap;
            }
        }

        // The column grows with its content, so the page scrolls rather than the column.
        full = Math.Max(0, Math.Max(top, right) - Gap);
        // Subtracting one Gap drops the trailing space after the last card; with no shown cards,
        // Math.Max keeps the height at 0 rather than −20.
        if (Height != full) Height = full;
    }

    private sealed class Entry { public SettingsCard Card; public int Column; }
}
}
