/*
 * Custom-drawn WinForms controls that share one palette and set of drawing helpers from
 * RalmevelUi: a menu color table, a transparent base surface, a buffered owner-draw list, a dotted
 * grid panel, a rounded card, a multi-variant button, a framed text field and a letter-spaced
 * label. Most of them fake transparency the same way. They repaint their parent's background and
 * foreground into their own Graphics, shifted by their own location, and then draw their face on
 * top. The button chooses colors from its variant and its hover, pressed, enabled and focus state.
 * The field hosts a caller's borderless TextBox and positions it after an optional chip or icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
namespace ViewerControl.Desktop;

/// <summary>
/// Maps every overridden menu color onto the button palette: ButtonFill for backgrounds and the
/// image margin, ButtonLine for borders, and ButtonHover for selected and pressed items. Each
/// gradient begins and ends on the same color, so menus render flat.
/// </summary>
internal sealed class RalmevelMenuColors : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground { get { return RalmevelUi.ButtonFill; } }
    public override Color MenuBorder { get { return RalmevelUi.ButtonLine; } }
    public override Color MenuItemBorder { get { return RalmevelUi.ButtonLine; } }
    public override Color MenuItemSelected { get { return RalmevelUi.ButtonHover; } }
    public override Color MenuItemSelectedGradientBegin { get { return RalmevelUi.ButtonHover; } }
    public override Color MenuItemSelectedGradientEnd { get { return RalmevelUi.ButtonHover; } }
    public override Color MenuItemPressedGradientBegin { get { return RalmevelUi.ButtonHover; } }
    public override Color MenuItemPressedGradientEnd { get { return RalmevelUi.ButtonHover; } }

    public override Color ImageMarginGradientBegin { get { return RalmevelUi.ButtonFill; } }
    public override Color ImageMarginGradientMiddle { get { return RalmevelUi.ButtonFill; } }
    public override Color ImageMarginGradientEnd { get { return RalmevelUi.ButtonFill; } }

    /// <summary>
    /// The dark half of the separator uses the border line and the light half uses the fill, so
    /// only one line is visible against the drop-down background.
    /// </summary>
    public override Color SeparatorDark { get { return RalmevelUi.ButtonLine; } }
    public override Color SeparatorLight { get { return RalmevelUi.ButtonFill; } }
}

internal abstract class RalmevelSurface : Control
{
    protected RalmevelSurface()
    {
        // SupportsTransparentBackColor is required before Color.Transparent can be assigned.
        // AllPaintingInWmPaint with OptimizedDoubleBuffer sends both the borrowed parent pixels
        // and the face into one buffer.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaintBackground(PaintEventArgs e) { PaintBehind(e); }

    /// <summary>
    /// Draws the parent as if it were underneath this control. The origin moves by minus our
    /// location, so the parent's coordinates land in place, and the clip moves the other way into
    /// parent space. For example, at Left 30 and Top 40, our clip (0,0,10,10) becomes
    /// (30,40,10,10), and the parent's point (30,40) lands on our (0,0). Only the parent is
    /// painted, so overlapping siblings do not show through.
    /// </summary>
    protected void PaintBehind(PaintEventArgs e)
    {
        Control host = Parent;
        // With no parent there is nothing to borrow, and the background is left unpainted.
        if (host == null) { return; }
        Graphics g = e.Graphics;
        // Save with Restore in finally keeps the translation from leaking into this control's own
        // drawing, even if the parent's paint code throws.
        GraphicsState state = g.Save();
        try
        {
            g.TranslateTransform(-Left, -Top);
            Rectangle clip = e.ClipRectangle;
            clip.Offset(Left, Top);
            PaintEventArgs parent = new PaintEventArgs(g, clip);
            InvokePaintBackground(host, parent);
            InvokePaint(host, parent);
        }
        finally { g.Restore(state); }
    }
}

/// <summary>
/// A ListBox that runs its own item loop and raises OnDrawItem for each visible row, so DrawItem
/// handlers still do the drawing but all of it goes into the double buffer.
/// </summary>
internal sealed class BufferedEffectList : ListBox
{
    public BufferedEffectList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // With AllPaintingInWmPaint there is no separate erase, so the invalidated area is cleared
        // to BackColor before the rows are drawn.
        using (SolidBrush back = new SolidBrush(BackColor)) { e.Graphics.FillRectangle(back, e.ClipRectangle); }
        // Starting at TopIndex skips rows scrolled above the view. Math.Max keeps the start from
        // going negative.
        for (int i = Math.Max(0, TopIndex); i < Items.Count; i++)
        {
            Rectangle rect = GetItemRectangle(i);
            // Item rectangles grow downward, so the first row that starts below the client area
            // ends the loop.
            if (rect.Top >= ClientSize.Height) { break; }
            if (!rect.IntersectsWith(e.ClipRectangle)) { continue; }
            // State comes from SelectedIndex alone. Focus is added only to the selected row, and
            // only while the list has focus.
            DrawItemState state = i == SelectedIndex ? DrawItemState.Selected : DrawItemState.None;
            if (Focused && i == SelectedIndex) { state |= DrawItemState.Focus; }
            OnDrawItem(new DrawItemEventArgs(e.Graphics, Font, rect, i, state, ForeColor, BackColor));
        }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // The base handles the message first. Then the two listed message codes force a full
        // repaint so the custom loop redraws rows at the new TopIndex.
        if (m.Msg == 0x115 || m.Msg == 0x20A) { Invalidate(); }
    }

    /// <summary>
    /// Under UserPaint the highlight moves only when the list repaints, so each selection change
    /// invalidates it.
    /// </summary>
    protected override void OnSelectedIndexChanged(EventArgs e) { base.OnSelectedIndexChanged(e); Invalidate(); }
}

/// <summary>
/// A TableLayoutPanel whose background is drawn by RalmevelUi.PaintDots across the client area. The
/// base background paint is never called, so the Ink BackColor is not filled here.
/// </summary>
internal sealed class DotGridLayout : TableLayoutPanel
{
    public DotGridLayout()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = RalmevelUi.Ink;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        RalmevelUi.PaintDots(e.Graphics, ClientRectangle);
    }
}

// A rounded surface: the shape is the surface, and a hairline of Edge is its only border.
internal class RoundCard : Panel
{
    private string heading;
    /// <summary>
    /// Corner radius used for the fill path. The border stroke uses it less half a pixel to match
    /// its inset rectangle.
    /// </summary>
    public int Radius = 14;
    public int HeadingTop = 18;
    public int HeadingHeight = 28;
    /// <summary>
    /// These are plain fields, so changing Surface, Radius or the heading offsets after creation
    /// only shows after the caller invalidates the card.
    /// </summary>
    public Color Surface = RalmevelUi.Card;

    /// <summary>
    /// Raised on every layout pass after ArrangeChildren, inside the same suspended-layout block.
    /// </summary>
    public event EventHandler Arrange;

    public string Heading
    {
        get { return heading; }
        // The heading doubles as the accessible name and repaints the card when set.
        set { heading = value; AccessibleName = value; Invalidate(); }
    }

    public RoundCard()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        Padding = Padding.Empty;
        Theme.Lock(this);
    }

    /// <summary>
    /// Base layout runs first, so docked and anchored children are placed before the subclass and
    /// the Arrange handlers. SuspendLayout keeps their child moves from starting nested passes.
    /// ResumeLayout(false) resumes without forcing another pass.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        SuspendLayout();
        try
        {
            ArrangeChildren();
            var tell = Arrange;
            if (tell != null) { tell(this, EventArgs.Empty); }
        }
        finally { ResumeLayout(false); }
    }

    /// <summary>
    /// Override point for placing children by hand. The default does nothing.
    /// </summary>
    protected virtual void ArrangeChildren() { }

    /// <summary>
    /// Draws inside the rounded shape after the fill and before the border. The path is disposed
    /// right after this call, so overrides must not keep it.
    /// </summary>
    protected virtual void PaintSurface(Graphics g, GraphicsPath shape) { }

    /// <summary>
    /// Parent pixels fill the area outside the rounded corners, because the card paints only inside
    /// its path.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { PaintBehind(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        RalmevelUi.Smooth(g);
        using (GraphicsPath shape = RalmevelUi.Round(new RectangleF(0, 0, Width, Height), Radius))
        {
            using (SolidBrush fill = new SolidBrush(Surface)) { g.FillPath(fill, shape); }
            PaintSurface(g, shape);
        }
        // The half-pixel offset with Width-1 and Height-1 centers the 1px line on whole pixels, so
        // it stays crisp and fully inside the bounds.
        RalmevelUi.Stroke(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Radius - 0.5f, RalmevelUi.Edge, 1f);
        if (!String.IsNullOrEmpty(heading))
        {
            // The heading box has an 18px inset on both sides, with a minimum width of 10. For
            // example, a card 300 wide gives a 264-wide heading box starting at x 18.
            RalmevelUi.Line(g, heading, RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 16), RalmevelUi.Cream, new Rectangle(18, HeadingTop, Math.Max(10, Width - 36), HeadingHeight), 0.6f, false, false);
        }
        // The base paint runs last, so Paint event handlers draw over the card's face.
        base.OnPaint(e);
    }

    /// <summary>
    /// Same borrowed-parent technique as RalmevelSurface.PaintBehind: translate by minus our
    /// location, offset the clip, paint the parent, and restore.
    /// </summary>
    protected void PaintBehind(PaintEventArgs e)
    {
        Control host = Parent;
        if (host == null) { return; }
        Graphics g = e.Graphics;
        GraphicsState state = g.Save();
        try
        {
            g.TranslateTransform(-Left, -Top);
            Rectangle clip = e.ClipRectangle;
            clip.Offset(Left, Top);
            PaintEventArgs parent = new PaintEventArgs(g, clip);
            InvokePaintBackground(host, parent);
            InvokePaint(host, parent);
        }
        finally { g.Restore(state); }
    }
}

internal sealed class RalmevelButton : Button
{
    /// <summary>
    /// Secondary has the same value as Ghost. Both fall to the default color branch, as does any
    /// value without its own case.
    /// </summary>
    public enum Kind { Primary, Ghost, Warn, Danger, DarkCircle, Outline, Secondary = Ghost }

    public int IconSize = 16;
    public int Gap;               // 0 takes 9px for Primary, 8px for the other variants
    public int Radius = 10;
    /// <summary>
    /// Only the constructor copies TextPx into Font. Later changes affect measuring and drawing
    /// through LabelFont, but not the Font property.
    /// </summary>
    public float TextPx;
    /// <summary>
    /// The default is 6% of TextPx: 0.84 at 14px and 0.75 at 12.5px.
    /// </summary>
    public float Tracking;
    public bool Wrap;
    public bool Stack;            // the icon above the label, both centred and wrapping
    /// <summary>
    /// The preferred height is FaceHeight+4, leaving 2px above and below the painted face.
    /// DarkCircle uses FaceHeight for both sides.
    /// </summary>
    public int FaceHeight = 44;
    /// <summary>
    /// Fill for idle Outline buttons, and the color every disabled color is blended with.
    /// </summary>
    public Color Surface = RalmevelUi.Card;

    private Kind variant;
    private string iconName;
    private bool hover;
    private bool pressed;

    public RalmevelButton(string text, Kind kind, string icon = null)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        variant = kind;
        iconName = icon;
        TextPx = kind == Kind.Primary || kind == Kind.Danger ? 14 : 12.5f;
        Tracking = TextPx * 0.06f;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        BackColor = Color.Transparent;
        ForeColor = RalmevelUi.Cream;
        Font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, TextPx);
        Cursor = Cursors.Hand;
        UseMnemonic = false;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = Padding.Empty;
        // DarkCircle starts square at FaceHeight. Every other variant starts at 160 by 48, which
        // gives a 44px face after the 2px margins.
        Size = kind == Kind.DarkCircle ? new Size(FaceHeight, FaceHeight) : new Size(160, 48);
        Text = text ?? "";
        // An icon-only button falls back to its icon name for accessibility.
        AccessibleName = String.IsNullOrEmpty(text) ? icon : text;
        Theme.Lock(this);
    }

    public Kind Variant
    {
        get { return variant; }
        set { if (variant != value) { variant = value; Invalidate(); } }
    }

    public string IconName
    {
        get { return iconName; }
        set { if (iconName != value) { iconName = value; Invalidate(); } }
    }

    /// <summary>
    /// Horizontal padding is 18 for Primary, 10 for wrapping buttons and 14 otherwise.
    /// </summary>
    private int PadX { get { return variant == Kind.Primary ? 18 : Wrap ? 10 : 14; } }
    private int GapSize { get { return Gap > 0 ? Gap : variant != Kind.Primary ? 8 : 9; } }
    private Font LabelFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyExtra, TextPx); } }

    /// <summary>
    /// Width is the side padding twice, plus 4, plus the icon span, plus the measured label with
    /// tracking. Wrap is not considered. For example, a Ghost button with a 16px icon and a 60px
    /// label gives 14*2+4+16+8+60 = 116 by 48.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        if (variant == Kind.DarkCircle) { return new Size(FaceHeight, FaceHeight); }
        string label = Text ?? "";
        // The gap is added only when there is a label beside the icon.
        int iconWidth = String.IsNullOrEmpty(iconName) ? 0 : IconSize + (label.Length == 0 ? 0 : GapSize);
        return new Size(PadX * 2 + 4 + iconWidth + RalmevelUi.Width(label, LabelFont, Tracking), FaceHeight + 4);
    }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { if (pressed) { pressed = false; Invalidate(); } base.OnMouseUp(e); }
    /// <summary>
    /// Disabling clears hover and pressed so the button does not come back showing a stale state.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { if (!Enabled) { hover = false; pressed = false; } Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    /// <summary>
    /// Left empty on purpose: OnPaint borrows the parent pixels itself, then draws the face in the
    /// same pass.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        PaintBehind(e);
        Graphics g = e.Graphics;
        RalmevelUi.Smooth(g);
        bool live = Enabled;
        // Pressed and hover count only while enabled. Pressed is checked before hover in every
        // branch that uses both.
        bool down = live && pressed;
        bool lit = live && hover;
        Color fill, line, ink;
        switch (variant)
        {
            case Kind.Primary:
                fill = down ? RalmevelUi.GreenPressed : lit ? RalmevelUi.GreenHover : RalmevelUi.Green;
                line = fill;
                ink = RalmevelUi.AccentText;
                break;
            case Kind.Danger:
                fill = down ? RalmevelUi.PanicPressed : lit ? RalmevelUi.PanicHover : RalmevelUi.Panic;
                line = fill;
                ink = RalmevelUi.PanicText;
                break;
            case Kind.Warn:
                fill = down ? RalmevelUi.ButtonPressed : lit ? RalmevelUi.ButtonHover : RalmevelUi.YellowChip;
                line = RalmevelUi.Yellow;
                ink = RalmevelUi.Yellow;
                break;
            case Kind.Outline:
                fill = down ? RalmevelUi.DeepGreen : lit ? RalmevelUi.SelectFill : Surface;
                line = RalmevelUi.Green;
                ink = RalmevelUi.GreenHover;
                break;
            // The circle has no pressed shade, only hover.
            case Kind.DarkCircle:
                fill = lit ? RalmevelUi.ButtonHover : RalmevelUi.Ink;
                line = fill;
                ink = RalmevelUi.Cream;
                break;
            default:
                fill = down ? RalmevelUi.ButtonPressed : lit ? RalmevelUi.ButtonHover : RalmevelUi.ButtonFill;
                line = lit ? RalmevelUi.Gray : RalmevelUi.ButtonLine;
                ink = RalmevelUi.Cream;
                break;
        }
        // A disabled button keeps its variant's colors, but each one is passed through
        // RalmevelUi.Blend with Surface at 0.45.
        if (!live)
        {
            fill = RalmevelUi.Blend(fill, Surface, 0.45f);
            line = RalmevelUi.Blend(line, Surface, 0.45f);
            ink = RalmevelUi.Blend(ink, Surface, 0.45f);
        }

        if (variant == Kind.DarkCircle)
        {
            using (SolidBrush disc = new SolidBrush(fill))
            {
                g.FillEllipse(disc, 0, 0, Width, Height);
            }
            // The icon is capped at IconSize and at the smaller side. On a 44 by 44 circle a 16px
            // icon sits at (14,14).
            int size = Math.Min(IconSize, Math.Min(Width, Height));
            RalmevelUi.DrawIcon(g, iconName, new Rectangle((Width - size) / 2, (Height - size) / 2, size, size), ink);
            if (Focused && ShowFocusCues) { using (Pen ring = new Pen(RalmevelUi.Green, 2f)) { g.DrawEllipse(ring, 1, 1, Width - 2, Height - 2); } }
            return;
        }

        // The face starts 2px down and is Height-4 tall, with a minimum of 10. A 48px button gets
        // a face from y 2 that is 44 tall.
        int faceHeight = Math.Max(10, Height - 4);
        RectangleF face = new RectangleF(0, 2, Width, faceHeight);
        RalmevelUi.Fill(g, face, Radius, fill);
        // The outline is drawn only when it differs from the fill, as in Warn, Outline and the
        // default branch. Primary, Danger and DarkCircle set the line equal to the fill.
        if (line != fill) { RalmevelUi.Stroke(g, RectangleF.Inflate(face, -.5f, -.5f), Radius - .5f, line, 1f); }
        if (Focused && ShowFocusCues)
        {
            // The focus ring sits 2.5px inside the face. Filled variants get a translucent
            // AccentText ring, and the others get Green.
            RalmevelUi.Stroke(g, RectangleF.Inflate(face, -2.5f, -2.5f), Math.Max(2f, Radius - 2.5f), variant == Kind.Primary || variant == Kind.Danger ? Color.FromArgb(220, RalmevelUi.AccentText) : RalmevelUi.Green, 2f);
        }
        DrawContent(g, Rectangle.Round(face), ink);
    }

    private void DrawContent(Graphics g, Rectangle face, Color ink)
    {
        string label = Text ?? "";
        Font font = LabelFont;
        bool hasIcon = !String.IsNullOrEmpty(iconName);
        // Line height is 1.15 times the text size, rounded: 16 at 14px and 14 at 12.5px.
        int lineHeight = (int)Math.Round(TextPx * 1.15f);
        if (Stack)
        {
            List<string> rows = RalmevelUi.Wrap(label, font, Math.Max(10, face.Width - 16), Tracking, 2);
            // The stack is centered vertically as a whole. A 16px icon, its 6px gap and one 14px
            // row make 36, so on a 44px face at y 2 the stack starts at 2+(44-36)/2 = 6.
            int stack = (hasIcon ? IconSize + 6 : 0) + rows.Count * lineHeight;
            int y = face.Y + (face.Height - stack) / 2;
            if (hasIcon)
            {
                RalmevelUi.DrawIcon(g, iconName, new Rectangle(face.X + (face.Width - IconSize) / 2, y, IconSize, IconSize), ink);
                y += IconSize + 6;
            }
            foreach (string row in rows)
            {
                RalmevelUi.Line(g, row, font, ink, new Rectangle(face.X + 4, y, face.Width - 8, lineHeight), Tracking, false, true);
                y += lineHeight;
            }
            return;
        }

        // The text budget subtracts the same padding, extra 4 and icon span that GetPreferredSize
        // adds, so a button at its preferred width fits its label.
        int iconSpan = hasIcon ? IconSize + (label.Length == 0 ? 0 : GapSize) : 0;
        int budget = Math.Max(10, face.Width - PadX * 2 - 4 - iconSpan);
        List<string> lines = Wrap ? RalmevelUi.Wrap(label, font, budget, Tracking, 2)
            : new List<string> { RalmevelUi.Ellipsize(label, font, budget, Tracking) };
        // If Wrap returns no lines, one empty line is added so the centering math still has a line
        // height to work with.
        if (lines.Count == 0) { lines.Add(""); }

        // Icon and text are one optical unit: centred together, not text centred in the
        // button with the icon pinned to the far-left of what remains.
        int textWidth = 0;
        for (int i = 0; i < lines.Count; i++) { textWidth = Math.Max(textWidth, RalmevelUi.Width(lines[i], font, Tracking)); }
        // For example, a 160-wide face with a 24px icon span and 80px of text gives unitLeft =
        // (160-104)/2 = 28, and the text starts at 52.
        int unitLeft = face.X + (face.Width - (iconSpan + textWidth)) / 2;
        if (hasIcon) { RalmevelUi.DrawIcon(g, iconName, new Rectangle(unitLeft, face.Y + (face.Height - IconSize) / 2, IconSize, IconSize), ink); }
        int textX = unitLeft + iconSpan;
        int textTop = face.Y + (face.Height - lines.Count * lineHeight) / 2;
        for (int i = 0; i < lines.Count; i++)
        {
            // Each line's rectangle is textWidth wide and centered, so a shorter wrapped line
            // centers under the longer one.
            RalmevelUi.Line(g, lines[i], font, ink, new Rectangle(textX, textTop + i * lineHeight, textWidth, lineHeight), Tracking, false, true);
        }
    }

    /// <summary>
    /// Same borrowed-parent painting as the other controls. It is called at the start of OnPaint
    /// because OnPaintBackground is empty.
    /// </summary>
    private void PaintBehind(PaintEventArgs e)
    {
        Control host = Parent;
        if (host == null) { return; }
        Graphics g = e.Graphics;
        GraphicsState state = g.Save();
        try
        {
            g.TranslateTransform(-Left, -Top);
            Rectangle clip = e.ClipRectangle;
            clip.Offset(Left, Top);
            PaintEventArgs parent = new PaintEventArgs(g, clip);
            InvokePaintBackground(host, parent);
            InvokePaint(host, parent);
        }
        finally { g.Restore(state); }
    }
}

internal sealed class RalmevelField : Panel
{
    /// <summary>
    /// The caller's TextBox. Its border, docking, anchoring, colors and sometimes its font are
    /// overwritten so it blends into the field.
    /// </summary>
    private readonly TextBox box;
    private readonly string icon;
    private readonly bool light;
    /// <summary>
    /// An optional text tag drawn on the left. Null means no chip, and then the icon or plain
    /// padding decides where the box starts.
    /// </summary>
    private string chip;

    public RalmevelField(TextBox box, string icon, string chip = null, bool light = false)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        this.box = box;
        this.icon = icon;
        this.chip = chip;
        this.light = light;
        BackColor = Color.Transparent;
        Padding = Padding.Empty;
        Margin = Padding.Empty;
        Cursor = Cursors.IBeam;
        box.BorderStyle = BorderStyle.None;
        box.Dock = DockStyle.None;
        box.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // The box background matches the field's fill, White or Inset, so the borderless edit
        // disappears into the face.
        box.BackColor = light ? Color.White : RalmevelUi.Inset;
        box.ForeColor = light ? RalmevelUi.Ink : RalmevelUi.Cream;
        // The bold font is applied only when there is an icon. Otherwise the box keeps the
        // caller's font.
        if (icon != null) { box.Font = RalmevelUi.FontOf(RalmevelFace.BodyBold, light ? 15 : 14); }
        Theme.Lock(box);
        Theme.Lock(this);
        Controls.Add(box);
        // Focus changes repaint the panel so the border can switch to the 2px Green focus outline.
        box.GotFocus += delegate { Invalidate(); };
        box.LostFocus += delegate { Invalidate(); };
        // Any font change re-measures the edit's height and has to move it again.
        box.FontChanged += delegate { PerformLayout(); };
        Size = new Size(200, light ? 44 : 40);
    }

    /// <summary>
    /// A new chip changes where the box starts, so it needs both a layout pass and a repaint.
    /// </summary>
    public string Chip { get { return chip; } set { if (chip != value) { chip = value; PerformLayout(); Invalidate(); } } }

    private Font ChipFont { get { return RalmevelUi.FontOf(RalmevelFace.DisplayBold, 12); } }
    /// <summary>
    /// The measured chip text plus 24px of padding, or 0 without a chip.
    /// </summary>
    private int ChipWidth { get { return chip != null ? RalmevelUi.Width(chip, ChipFont, 1.44f) + 24 : 0; } }

    /// <summary>
    /// A click anywhere on the frame puts the caret in the box.
    /// </summary>
    protected override void OnClick(EventArgs e) { box.Focus(); base.OnClick(e); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The box starts after the chip (2 + ChipWidth + 12), else after the icon (40 light, 38
        // dark), else at 14. For example, a 50px chip puts the box at 64. It keeps its own height
        // and is centered vertically.
        int left = chip != null ? 2 + ChipWidth + 12 : icon != null ? (light ? 40 : 38) : 14;
        box.SetBounds(left, Math.Max(0, (Height - box.Height) / 2), Math.Max(10, Width - left - (light ? 14 : 12)), box.Height);
    }

    /// <summary>
    /// Borrows the parent's pixels in the same way as the other controls, so the rounded corners
    /// show what lies behind.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Control host = Parent;
        if (host == null) { return; }
        Graphics g = e.Graphics;
        GraphicsState state = g.Save();
        try
        {
            g.TranslateTransform(-Left, -Top);
            Rectangle clip = e.ClipRectangle;
            clip.Offset(Left, Top);
            PaintEventArgs parent = new PaintEventArgs(g, clip);
            InvokePaintBackground(host, parent);
            InvokePaint(host, parent);
        }
        finally { g.Restore(state); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        RalmevelUi.Smooth(g);
        RectangleF face = new RectangleF(0, 0, Width, Height);
        float radius = light ? 14 : 10;
        RalmevelUi.Fill(g, face, radius, light ? Color.White : RalmevelUi.Inset);
        if (chip != null)
        {
            int chipRight = ChipWidth + 2;
            // The clip is the rounded shape intersected with the chip strip, so the chip follows
            // the field's rounded left corners but ends in a straight edge at chipRight.
            using (GraphicsPath shape = RalmevelUi.Round(face, radius))
            {
                using (Region region = new Region(shape))
                {
                    GraphicsState state = g.Save();
                    region.Intersect(new Rectangle(0, 0, chipRight, Height));
                    g.SetClip(region, CombineMode.Intersect);
                    using (SolidBrush fill = new SolidBrush(RalmevelUi.ButtonFill)) { g.FillRectangle(fill, 0, 0, chipRight, Height); }
                    g.Restore(state);
                }
            }
            // The chip text is centered in the strip from x 2 to chipRight, with 1.44 tracking to
            // match ChipWidth's measurement.
            RalmevelUi.Line(g, chip, ChipFont, RalmevelUi.Soft, new Rectangle(2, 0, chipRight - 2, Height), 1.44f, false, true);
        }
        if (icon != null)
        {
            int size = light ? 17 : 16;
            RalmevelUi.DrawIcon(g, icon, new Rectangle(light ? 14 : 13, (Height - size) / 2, size, size), light ? RalmevelUi.Slate : RalmevelUi.Muted);
        }
        // Focus always gets Green. Otherwise light fields use CreamLine and dark fields use
        // ButtonLine.
        Color line = box.Focused ? RalmevelUi.Green : light ? RalmevelUi.CreamLine : RalmevelUi.ButtonLine;
        // A 2px stroke centered on a 1px inset fills the outermost two pixels exactly. The
        // unfocused dark field uses a 1px line on the half-pixel grid instead.
        if (box.Focused || light) { RalmevelUi.Stroke(g, new RectangleF(1, 1, Width - 2, Height - 2), radius - 1, line, 2f); }
        else { RalmevelUi.Stroke(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), radius - 0.5f, line, 1f); }
    }
}

/// <summary>
/// A Label drawn through RalmevelUi.Line with letter spacing and its own alignment flags. AutoSize
/// is off, so the caller sets its size, and TextWidthNow helps with that.
/// </summary>
internal sealed class TrackLabel : Label
{
    public float Tracking;
    public bool AlignRight;
    public bool Center;

    public TrackLabel(RalmevelFace face, float px, Color color, float tracking)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AutoSize = false;
        UseMnemonic = false;
        BackColor = Color.Transparent;
        ForeColor = color;
        Font = RalmevelUi.FontOf(face, px);
        Tracking = tracking;
        Margin = Padding.Empty;
        Theme.Lock(this);
    }

    /// <summary>
    /// Measures the current text with tracking and treats null as empty, so callers can size the
    /// label to its content.
    /// </summary>
    public int TextWidthNow { get { return RalmevelUi.Width(Text ?? "", Font, Tracking); } }

    /// <summary>
    /// Borrowed-parent background, the same as the other controls, so the label sits on whatever
    /// its parent draws.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Control host = Parent;
        if (host == null) { return; }
        Graphics g = e.Graphics;
        GraphicsState state = g.Save();
        try
        {
            g.TranslateTransform(-Left, -Top);
            Rectangle clip = e.ClipRectangle;
            clip.Offset(Left, Top);
            PaintEventArgs parent = new PaintEventArgs(g, clip);
            InvokePaintBackground(host, parent);
            InvokePaint(host, parent);
        }
        finally { g.Restore(state); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The text is laid out in the whole client area. Only AlignRight and Center steer it, and
        // TextAlign is not consulted.
        RalmevelUi.Line(e.Graphics, Text ?? "", Font, ForeColor, ClientRectangle, Tracking, AlignRight, Center);
    }
}
