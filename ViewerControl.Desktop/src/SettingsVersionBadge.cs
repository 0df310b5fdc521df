/*
 * Paints a non-interactive version stamp: a logo mark centred vertically, with the version string
 * and a fixed note about signed updates stacked to its right.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    // The installed-version stamp beside the logo.
    internal sealed class SettingsVersionBadge : Control
    {
        private readonly string version;

        public SettingsVersionBadge(string version)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.version = version;
            BackColor = RalmevelUi.Card;
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            // The text is only painted, so screen readers get the version through this name.
            AccessibleName = "Installed version " + version;
            Theme.Lock(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var brush = new SolidBrush(BackColor))
            {
                g.FillRectangle(brush, ClientRectangle);
            }
            // The mark is at most 48 pixels and shrinks to fit a shorter control. The text starts
            // 14 pixels past it: a 40-pixel-high badge gets a 40-pixel mark and text at x 54.
            int mark = Math.Min(48, Height);
            ShellIcons.Logo(g, new RectangleF(0f, (Height - mark) / 2f, mark, mark));
            int x = mark + 14;
            RalmevelUi.Line(g, version, RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 17f), RalmevelUi.Cream, new Rectangle(x, 2, Math.Max(10, Width - x), 26));
            RalmevelUi.Line(g, "Installed version · updates are signed and checked at startup", RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), RalmevelUi.Muted, new Rectangle(x, 28, Math.Max(10, Width - x), 20));
        }
    }
}
