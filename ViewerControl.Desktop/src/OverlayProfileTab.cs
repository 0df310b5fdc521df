/*
 * Paints a flat tab button for choosing an overlay profile: a rounded box, a small screen outline
 * that is tall for portrait and wide otherwise, a title, and a second line that shows either the
 * detail text or an unsaved draft notice. All drawing happens in OnPaint from the selected, draft,
 * hover and Enabled states, and each property setter or mouse event that changes one of these
 * calls Invalidate. Selected also sets the accessible description so assistive tools can report
 * the chosen tab.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    /// <summary>An overlay profile tab button. Its glyph outlines a landscape or
    /// portrait screen.</summary>
    internal sealed class OverlayProfileTab : Button
    {
        /// <summary>
        /// Second line of text, shown whenever the tab is not marked as a draft.
        /// </summary>
        private readonly string detail;
        /// <summary>
        /// Chooses the glyph: a 19 by 32 outline when true, a 32 by 20 outline when false.
        /// </summary>
        private readonly bool portrait;
        private bool selected;
        private bool draft;
        private bool hover;

        internal OverlayProfileTab(string title, string detail, bool portrait)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            this.detail = detail;
            this.portrait = portrait;
            Text = title; AccessibleName = title; AccessibleRole = AccessibleRole.PageTab;
            FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false;
            BackColor = RalmevelUi.Ink; UseMnemonic = false; Cursor = Cursors.Hand;
            Size = new Size(226, 60); Margin = new Padding(0, 0, 12, 0);
            Theme.Lock(this);
        }
        /// <summary>
        /// Setting the same value returns early, so no repaint or accessibility change happens.
        /// </summary>
        internal bool Selected { get { return selected; } set { if (selected == value) return; selected = value; AccessibleDescription = value ? "Selected overlay" : null; Invalidate(); } }
        internal bool Draft { get { return draft; } set { if (draft == value) return; draft = value; Invalidate(); } }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// Left empty because OnPaint fills the whole client area itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var field = new SolidBrush(RalmevelUi.Ink)) g.FillRectangle(field, ClientRectangle);
            var state = g.Save();
            RalmevelUi.Smooth(g);
            var r = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
            // Selection takes priority over hover, and hover has no effect while the button is
            // disabled.
            var fill = selected ? RalmevelUi.DeepGreen : (hover && Enabled ? RalmevelUi.NavHover : RalmevelUi.Card);
            var line = selected ? RalmevelUi.Green : (hover && Enabled ? RalmevelUi.ButtonLine : RalmevelUi.Edge);
            RalmevelUi.Fill(g, r, 14, fill); RalmevelUi.Stroke(g, r, 14, line, selected ? 1.5f : 1f);
            var glyph = selected ? RalmevelUi.Green : RalmevelUi.Muted;
            // The outline is centred vertically; at the 60 pixel default height the portrait shape
            // starts at y 14 and the landscape shape at y 20.
            var screen = portrait
                ? new RectangleF(17, (Height - 32) / 2f, 19, 32)
                : new RectangleF(11, (Height - 20) / 2f, 32, 20);
            RalmevelUi.Stroke(g, screen, 4, glyph, 2);
            // Accent marks inside the glyph are more opaque on the selected tab, alpha 200 against
            // 120.
            using (var accent = new SolidBrush(Color.FromArgb(selected ? 200 : 120, glyph)))
            {
                if (portrait)
                {
                    g.FillRectangle(accent, screen.X + 4, screen.Y + 5, screen.Width - 8, 3);
                    g.FillRectangle(accent, screen.X + 4, screen.Bottom - 9, screen.Width - 8, 4);
                }
                else
                {
                    g.FillRectangle(accent, screen.X + 4, screen.Y + 4, 8, 4);
                    g.FillRectangle(accent, screen.Right - 12, screen.Y + 4, 8, 4);
                }
            }
            // Smoothing is restored before text is drawn, so it applies only to the shapes above.
            g.Restore(state);
            // Disabled wins over selected, so a selected but disabled tab still shows grey text.
            var textColor = !Enabled ? RalmevelUi.Gray : (selected ? RalmevelUi.Cream : RalmevelUi.Body);
            RalmevelUi.Line(g, Text, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 15), textColor,
                new Rectangle(54, 9, Width - 74, 24));
            // A draft replaces the detail text with a yellow notice, whether or not the tab is
            // selected.
            RalmevelUi.Line(g, draft ? "Unsaved draft" : detail, RalmevelUi.FontOf(RalmevelFace.BodyBold, 12),
                draft ? RalmevelUi.Yellow : (selected ? RalmevelUi.SelectText : RalmevelUi.Muted),
                new Rectangle(54, 32, Width - 66, 20));
            if (draft)
            {
                state = g.Save();
                RalmevelUi.Smooth(g);
                // The yellow dot near the top right is a second draft marker alongside the notice.
                using (var yellow = new SolidBrush(RalmevelUi.Yellow)) g.FillEllipse(yellow, Width - 18, 10, 8, 8);
                g.Restore(state);
            }
            // The focus ring is inset 3 pixels inside the border and shows only when focus cues
            // are enabled.
            if (Focused && ShowFocusCues)
            {
                state = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Stroke(g, RectangleF.Inflate(r, -3, -3), 11, RalmevelUi.GreenHover, 2);
                g.Restore(state);
            }
        }
    }
}
