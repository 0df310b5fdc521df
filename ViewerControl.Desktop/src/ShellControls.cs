using System;
using System.Drawing;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    /// <summary>One readiness chip of the mascot stage: State 0 missing, 1 pending, 2 ready, and an
    /// optional note shown at its right.</summary>
    internal sealed class RalmevelCheck
    {
        public string Label { get; set; }
        public int State { get; set; }
        public string Note { get; set; }
    }

    // A clickable surface: focusable, Enter or Space clicks it, and it tracks the pointer and the
    // left button's press. The page rail, the tab strips and the Sparks page's steps and chips
    // are drawn on it.
    internal abstract class RalmevelPressable : RalmevelSurface
    {
        protected bool Hover, Pressed;

        protected RalmevelPressable()
        {
            // Selectable lets the control take focus, and StandardClick lets a mouse press and
            // release raise Click.
            SetStyle(ControlStyles.Selectable | ControlStyles.StandardClick, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            Theme.Lock(this);
        }

        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also drops the press, so dragging off the control does not leave its face drawn
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// A disabled control gets no further mouse events, so hover and press are cleared here or
        /// they would stay painted.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { if (!Enabled) { Hover = false; Pressed = false; } Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button presses. Taking focus here moves the focus cue to the clicked
            // control.
            if (e.Button == MouseButtons.Left) { Pressed = true; Invalidate(); if (CanFocus) Focus(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { if (Pressed) { Pressed = false; Invalidate(); } base.OnMouseUp(e); }
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Enter and Space click on key up, so holding the key down clicks once.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) { OnClick(EventArgs.Empty); e.Handled = true; }
            base.OnKeyUp(e);
        }

        // A button face's colours for the state; a disabled face fades toward the card it sits on.
        protected void Colors(bool selected, out Color fill, out Color line, out Color ink)
        {
            bool live = Enabled;
            // Selected wins over pressed, and pressed wins over hover. The border shows hover but
            // not press.
            fill = selected ? RalmevelUi.SelectFill : live && Pressed ? RalmevelUi.ButtonPressed : live && Hover ? RalmevelUi.ButtonHover : RalmevelUi.ButtonFill;
            line = selected ? RalmevelUi.SelectBorder : live && Hover ? RalmevelUi.Gray : RalmevelUi.ButtonLine;
            ink = selected ? RalmevelUi.SelectText : RalmevelUi.Cream;
            // A disabled face, selected or not, is mixed toward the card colour by the same 0.45
            // for fill, border and ink.
            if (!live)
            {
                fill = RalmevelUi.Blend(fill, RalmevelUi.Card, 0.45f);
                line = RalmevelUi.Blend(line, RalmevelUi.Card, 0.45f);
                ink = RalmevelUi.Blend(ink, RalmevelUi.Card, 0.45f);
            }
        }
    }

    /// <summary>A 40px row of the page rail: icon and label, green while its page is shown, a
    /// note such as "Soon" when disabled, and a count badge for unseen errors.</summary>
    internal sealed class NavItem : RalmevelPressable
    {
        private readonly string icon;
        private bool active;
        private string note;
        private int badge;

        public NavItem(string text, string page, string icon)
        {
            Page = page;
            this.icon = icon;
            Text = text;
            AccessibleName = text;
            AccessibleRole = AccessibleRole.PageTab;
            Size = new Size(200, 40);
        }

        public string Page { get; private set; }

        public bool Active
        {
            get { return active; }
            set { if (active != value) { active = value; AccessibleDescription = value ? "Current page" : null; Invalidate(); } }
        }

        public string Note
        {
            get { return note; }
            set { if (note != value) { note = value; Invalidate(); } }
        }

        public int Badge
        {
            get { return badge; }
            // Negative counts are stored as 0, which shows no badge.
            set { value = Math.Max(0, value); if (badge != value) { badge = value; Invalidate(); } }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            bool live = Enabled;
            if (active) RalmevelUi.Fill(g, new RectangleF(0, 0, Width, Height), 10, RalmevelUi.SelectFill);
            else if (Hover && live) RalmevelUi.Fill(g, new RectangleF(0, 0, Width, Height), 10, RalmevelUi.NavHover);
            if (Focused && ShowFocusCues) RalmevelUi.Stroke(g, new RectangleF(1, 1, Width - 2, Height - 2), 9, RalmevelUi.Green, 2);
            Color ink = !live ? RalmevelUi.Gray : active ? RalmevelUi.SelectText : RalmevelUi.Body;
            RalmevelUi.DrawIcon(g, icon, new Rectangle(12, (Height - 18) / 2, 18, 18), active ? RalmevelUi.Green : ink);
            int right = Width - 10;
            Font small = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 11f);
            // The error badge takes the place of the note, so only one pill is drawn.
            if (badge > 0)
            {
                // Counts above 99 show as "99+". The pill is at least 20 px wide, so a single
                // digit gets a round badge.
                string count = badge > 99 ? "99+" : badge.ToString();
                int w = Math.Max(20, RalmevelUi.Width(count, small) + 12);
                Rectangle pill = new Rectangle(right - w, (Height - 20) / 2, w, 20);
                RalmevelUi.Fill(g, pill, 10, RalmevelUi.Coral);
                RalmevelUi.Line(g, count, small, RalmevelUi.Ink, pill, 0, false, true);
                right = pill.X - 6;
            }
            else if (!string.IsNullOrEmpty(note))
            {
                int w = RalmevelUi.Width(note.ToUpperInvariant(), small, 0.6f) + 14;
                Rectangle pill = new Rectangle(right - w, (Height - 20) / 2, w, 20);
                RalmevelUi.Fill(g, pill, 6, RalmevelUi.InsetAlt);
                RalmevelUi.Line(g, note.ToUpperInvariant(), small, RalmevelUi.Muted, pill, 0.6f, false, true);
                right = pill.X - 6;
            }
            // The label starts at 40 px, past the 18 px icon at 12. It ends 6 px before any pill
            // and is never narrower than 10 px.
            RalmevelUi.Line(g, Text, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14), active ? RalmevelUi.Cream : ink, new Rectangle(40, 0, Math.Max(10, right - 40), Height));
        }
    }

    /// <summary>A tab header in a TabStrip: the label, and under the active one a card-coloured
    /// face with a green underline. It sizes itself to its text.</summary>
    internal sealed class UnderlineTab : RalmevelPressable
    {
        private bool active;

        public UnderlineTab()
        {
            AccessibleRole = AccessibleRole.PageTab;
            Margin = new Padding(0, 0, 4, 0);
            Height = 30;
        }

        private Font TabFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f); } }

        public bool Active
        {
            get { return active; }
            set { if (active != value) { active = value; Invalidate(); } }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // The tab is 28 px wider than its text, 14 px on each side, and resizes whenever the
            // text changes.
            Width = RalmevelUi.Width(Text ?? "", TabFont, 0.4f) + 28;
            base.OnTextChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            // A radius of Height / 2 − 1 rounds the 30 px face almost to a pill (radius 14).
            if (active) RalmevelUi.Fill(g, new RectangleF(0, 0, Width, Height), Height / 2f - 1, RalmevelUi.Card);
            if (Focused && ShowFocusCues) RalmevelUi.Stroke(g, new RectangleF(1, 1, Width - 2, Height - 2), Height / 2f - 2, RalmevelUi.Green, 1.5f);
            Color ink = active ? RalmevelUi.Cream : Hover && Enabled ? RalmevelUi.Soft : RalmevelUi.Muted;
            RalmevelUi.Line(g, Text, TabFont, ink, new Rectangle(0, 0, Width, Height - 2), 0.4f, false, true);
            if (active)
            {
                // The underline is 8 px narrower than the text but never under 8 px, and it sits
                // centred 5 px above the bottom.
                int line = Math.Max(8, RalmevelUi.Width(Text ?? "", TabFont, 0.4f) - 8);
                RalmevelUi.Fill(g, new RectangleF((Width - line) / 2f, Height - 5, line, 2.5f), 1.25f, RalmevelUi.Green);
            }
        }
    }
}
