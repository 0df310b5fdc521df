/*
 * Holds one log entry with a one-line preview of its message, plus two owner-drawn WinForms
 * controls: a single-select chip bar and an on/off toggle switch. Both controls paint all of their
 * own surface with double buffering. Each first floods its client area with the parent's colour,
 * then draws rounded shapes through RalmevelUi inside a saved graphics state, and draws text after
 * restoring that state. Mouse clicks and arrow, Space or Enter keys change their value. A change
 * updates the accessible description, repaints, and raises the control's event, but only when the
 * value really differs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    /// <summary>
    /// Plain record with no checks: Item carries an arbitrary object next to the text fields, and
    /// any field may be null.
    /// </summary>
    internal sealed class LogLine
    {
        public object Item;
        public string Time, Level, Kind, Source, Message;
        public string FirstLine
        {
            get
            {
                // Message must be non-null, or IndexOfAny throws; the first CR or LF marks where
                // the preview ends.
                int newline = Message.IndexOfAny(new[] { '\r', '\n' });
                // Single-line text comes back unchanged; otherwise trailing whitespace before the
                // break is trimmed and an ellipsis appended, so "ab \r\ncd" gives "ab …" and a
                // message starting with a newline gives just " …".
                return newline < 0 ? Message : Message.Substring(0, newline).TrimEnd() + " …";
            }
        }
    }

    // Single-select chips; either separate pills or one segmented track.
    internal sealed class ChipBar : Control
    {
        /// <summary>
        /// Starts at 0 even while labels is empty, so any use of it as an index must be checked
        /// against labels.Length.
        /// </summary>
        private int selected;
        public bool Segmented;   // recessed INSET track + raised chip instead of separate pills
        public event EventHandler SelectionChanged;

        public ChipBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true; Cursor = Cursors.Hand; Height = 36;
            AccessibleRole = AccessibleRole.PageTabList; Theme.Lock(this);
        }
        private string[] labels = new string[0];
        /// <summary>
        /// -1 means the pointer is over no option, including the 8 px gaps between pills.
        /// </summary>
        private int hover = -1;
        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                // Clamps into range: with 3 labels, 5 becomes 2 and -1 becomes 0. With no labels,
                // Min gives -1 and Max lifts it back to 0. Pressing Left on the first chip
                // therefore lands on the current value and returns without an event.
                value = Math.Max(0, Math.Min(labels.Length - 1, value));
                if (selected == value) return;
                selected = value;
                // The bounds test only matters for an empty label set, where the description is
                // cleared.
                AccessibleDescription = selected < labels.Length ? labels[selected] + " selected" : null;
                Invalidate();
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
        }
        public void SetLabels(params string[] next)
        {
            // An identical label set returns early, so no resize, relayout or repaint happens.
            if (labels.SequenceEqual(next)) return;
            labels = next;
            // The fallback to 0 goes straight to the field, so no SelectionChanged fires and the
            // accessible description is left as it was.
            if (selected >= labels.Length) selected = 0;
            // The control resizes to fit its labels, and the parent is asked to relayout so
            // neighbours can move.
            Width = PreferredWidth;
            Invalidate();
            if (Parent != null) Parent.PerformLayout();
        }
        private Font LabelFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyBold, 13); } }
        /// <summary>
        /// Each option is its label's text width plus 32 px padding when segmented, or 28 px for a
        /// pill.
        /// </summary>
        private int OptionWidth(int index) { return RalmevelUi.Width(labels[index], LabelFont, 0) + (Segmented ? 32 : 28); }
        /// <summary>
        /// Uses the same arithmetic as PreferredWidth but on labels that are not installed, so a
        /// caller can test a fit before SetLabels. Take two labels 40 and 60 px wide: segmented
        /// gives 6 + 72 + 92 = 170, and pills give 68 + 88 + 8 = 164.
        /// </summary>
        public int WidthFor(params string[] candidate)
        {
            int width = Segmented ? 6 : 0;
            for (int i = 0; i < candidate.Length; i++)
                width += RalmevelUi.Width(candidate[i], LabelFont, 0) + (Segmented ? 32 : 28) + (Segmented ? 0 : (i > 0 ? 8 : 0));
            return width;
        }
        public int PreferredWidth
        {
            get
            {
                // The 6 covers the 3 px inset on both sides of the segmented track; pills instead
                // add an 8 px gap before every option after the first.
                int width = Segmented ? 6 : 0;
                for (int i = 0; i < labels.Length; i++) width += OptionWidth(i) + (Segmented ? 0 : (i > 0 ? 8 : 0));
                return width;
            }
        }
        private Rectangle[] Options()
        {
            Rectangle[] result = new Rectangle[labels.Length];
            // Segmented options are inset 3 px on every side of the track. Pills start at x 0 with
            // 2 px top and bottom, so the default 36 px height gives 32 px tall pills.
            int x = Segmented ? 3 : 0, y = Segmented ? 3 : 2, h = Segmented ? Height - 6 : Height - 4;
            for (int i = 0; i < labels.Length; i++)
            {
                int w = OptionWidth(i);
                result[i] = new Rectangle(x, y, w, h);
                x += w + (Segmented ? 0 : 8);
            }
            return result;
        }
        private int HitTest(Point point)
        {
            // Rectangles are rebuilt from the current labels and height on every hit test, so they
            // always match what was painted.
            Rectangle[] options = Options();
            for (int i = 0; i < options.Length; i++) if (options[i].Contains(point)) return i;
            return -1;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            int next = HitTest(e.Location);
            // Repaints only when the hovered option actually changes, not on every mouse move.
            if (next != hover) { hover = next; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1; Invalidate();
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A clicked chip-bar takes keyboard focus (otherwise Space can fire an arbitrary
            // focused button elsewhere on the page).
            if (e.Button == MouseButtons.Left) { Focus(); int hit = HitTest(e.Location); if (hit >= 0) SelectedIndex = hit; }
            base.OnMouseDown(e);
        }
        protected override bool IsInputKey(Keys keyData)
        {
            // Declaring Left and Right as input keys keeps them from moving focus, so they reach
            // OnKeyDown.
            switch (keyData)
            {
                case Keys.Left: case Keys.Right: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The stepped index goes through SelectedIndex, whose clamp makes the arrows stop at
            // either end.
            if (e.KeyCode == Keys.Left) { SelectedIndex = selected - 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Right) { SelectedIndex = selected + 1; e.Handled = true; }
            base.OnKeyDown(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // Background to paint under rounded corners: the parent's colour, or Ink when there is
            // no parent.
            Color under = Parent == null ? RalmevelUi.Ink : Parent.BackColor;
            // A translucent parent colour is replaced by an opaque one: the RoundCard's Surface
            // when the parent is one, else Card.
            if (under.A < 255) { RoundCard roundParent = Parent as RoundCard; under = roundParent != null ? roundParent.Surface : RalmevelUi.Card; }
            using (SolidBrush fill = new SolidBrush(under)) graphics.FillRectangle(fill, ClientRectangle);
            Rectangle[] options = Options();
            bool live = Enabled;
            // Smoothing is applied only between Save and Restore, so the label text later draws
            // with the original settings.
            GraphicsState state = graphics.Save();
            RalmevelUi.Smooth(graphics);
            // Segmented: a recessed INSET track behind the segments, the SELECTED segment a raised
            // chip, and everything else bare on the recess.
            if (Segmented)
            {
                RalmevelUi.Fill(graphics, new RectangleF(0, 0, Width, Height), 10, RalmevelUi.Inset);
                // A half-pixel offset and a radius 0.5 smaller keep the 1 px track border inside
                // the control's bounds.
                RalmevelUi.Stroke(graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 9.5f, RalmevelUi.ButtonLine, 1f);
            }
            for (int i = 0; i < options.Length; i++)
            {
                Rectangle rect = options[i];
                bool active = i == selected;
                if (Segmented)
                {
                    if (active) RalmevelUi.Fill(graphics, rect, 8, RalmevelUi.InsetAlt);
                    else if (i == hover && live) RalmevelUi.Fill(graphics, rect, 8, RalmevelUi.NavHover);
                }
                else
                {
                    // A radius of half the height makes each pill's ends fully round.
                    float radius = rect.Height / 2f;
                    // A disabled control keeps the selected pill visible but blends its colour 45%
                    // toward the background.
                    if (active) RalmevelUi.Fill(graphics, rect, radius, live ? RalmevelUi.Cream : RalmevelUi.Blend(RalmevelUi.Cream, under, 0.45f));
                    else
                    {
                        if (i == hover && live) RalmevelUi.Fill(graphics, rect, radius, RalmevelUi.NavHover);
                        RalmevelUi.Stroke(graphics, RectangleF.Inflate(rect, -.5f, -.5f), radius - .5f, RalmevelUi.ButtonLine, 1);
                    }
                }
            }
            // The bounds check covers an empty label set, where options has no entry at selected.
            if (Focused && ShowFocusCues && selected < options.Length)
            {
                Rectangle rect = options[selected];
                // The ring sits 1.5 px outside the selected option; in pill mode the radius grows
                // by the same 1.5 so the curve stays concentric.
                RalmevelUi.Stroke(graphics, RectangleF.Inflate(rect, 1.5f, 1.5f), Segmented ? 9.5f : rect.Height / 2f + 1.5f, RalmevelUi.Green, 2);
            }
            graphics.Restore(state);
            for (int i = 0; i < options.Length; i++)
            {
                bool active = i == selected;
                // Segmented mode uses Cream on the raised chip and Muted elsewhere; pill mode uses
                // dark Ink on the filled Cream pill and Soft on outlined ones.
                Color textColor = Segmented ? (active ? RalmevelUi.Cream : RalmevelUi.Muted) : (active ? RalmevelUi.Ink : RalmevelUi.Soft);
                if (!live) textColor = RalmevelUi.Blend(textColor, under, 0.45f);
                RalmevelUi.Line(graphics, labels[i], LabelFont, textColor,
                             options[i], 0, false, true);
            }
        }
    }

    // A 36x20 track with a 16 dp knob and the label to its right.
    internal sealed class ToggleSwitch : Control
    {
        /// <summary>
        /// Starts on, matching the "On" description set in the constructor.
        /// </summary>
        private bool on = true, hover;
        public event EventHandler CheckedChanged;
        public ToggleSwitch(string text)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text; AccessibleName = text; AccessibleRole = AccessibleRole.CheckButton; AccessibleDescription = "On"; TabStop = true; Cursor = Cursors.Hand;
            // Width is computed once from the constructor's text; later Text changes do not resize
            // the control here.
            Size = new Size(PreferredWidth, 36);
            Theme.Lock(this);
        }
        public int PreferredWidth
        {
            // 46 is the 36 px track plus a 10 px gap, the x where the label starts, and 4 px of
            // slack follow the text; a 60 px label gives 110.
            get { return 46 + RalmevelUi.Width(Text ?? "", RalmevelUi.FontOf(RalmevelFace.BodyBold, 13), 0) + 4; }
        }
        public bool Checked
        {
            get { return on; }
            set
            {
                if (on == value) return;
                on = value;
                AccessibleDescription = on ? "On" : "Off";
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Clicking takes focus first so the focus ring and keyboard toggling follow the click.
        /// </summary>
        protected override void OnClick(EventArgs e) { Focus(); Checked = !Checked; base.OnClick(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Enter both flip the value; e.Handled marks the key as consumed.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { Checked = !Checked; e.Handled = true; }
            base.OnKeyDown(e);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            Color under = Parent == null ? RalmevelUi.Ink : Parent.BackColor;
            using (SolidBrush fill = new SolidBrush(under)) graphics.FillRectangle(fill, ClientRectangle);
            // The 20 px track is centred vertically; at the default 36 px height it spans y 8 to
            // 28.
            RectangleF track = new RectangleF(0, (Height - 20) / 2f, 36, 20);
            GraphicsState state = graphics.Save();
            RalmevelUi.Smooth(graphics);
            RalmevelUi.Fill(graphics, track, 10, on ? (hover ? RalmevelUi.GreenHover : RalmevelUi.Green) : (hover ? RalmevelUi.Gray : RalmevelUi.SwitchOff));
            // The 16 px knob leaves 2 px of margin inside the 36 px track: x+2 when off, x+18 when
            // on, since 18 + 16 = 34.
            using (SolidBrush knob = new SolidBrush(RalmevelUi.Cream)) graphics.FillEllipse(knob, on ? track.X + 18 : track.X + 2, track.Y + 2, 16, 16);
            // The focus ring sits 2.5 px outside the track, with radius 10 + 2.5 so the outline
            // stays concentric.
            if (Focused && ShowFocusCues) RalmevelUi.Stroke(graphics, RectangleF.Inflate(track, 2.5f, 2.5f), 12.5f, RalmevelUi.Green, 2);
            graphics.Restore(state);
            RalmevelUi.Line(graphics, Text ?? "", RalmevelUi.FontOf(RalmevelFace.BodyBold, 13), hover ? RalmevelUi.Cream : RalmevelUi.Soft,
                         new Rectangle(46, 0, Math.Max(10, Width - 46), Height), 0, false, false);
        }
    }
}
