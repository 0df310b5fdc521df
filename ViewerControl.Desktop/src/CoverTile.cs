/*
 * Draws one game as a clickable, slightly rotated cover card with its short name beneath, for use
 * inside a grid. It fakes transparency by repainting its parent's background and content into its
 * own bounds before drawing anything of its own. It then paints the tilted card, the cover art or
 * a placeholder, a CURRENT badge for the active game, a focus ring and the label. Hover and focus
 * changes only set state and invalidate, so all drawing happens in OnPaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
namespace ViewerControl.Desktop
{
    internal sealed class CoverTile : Button
    {
        /// <summary>
        /// Padding around the card inside the control's bounds. The picker enlarges each tile's
        /// bounds by these so the card lands on its grid cell, and they leave room for tilt, lift
        /// and the focus ring.
        /// </summary>
        public const int MarginX = 7, MarginY = 9;
        public readonly GameChoice Choice;
        private bool hover;
        public CoverTile(GameChoice choice)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            Choice = choice; FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false; BackColor = Color.Transparent;
            Text = choice.Short; UseMnemonic = false; Cursor = Cursors.Hand; Margin = Padding.Empty;
            AccessibleName = choice.Title + (choice.Current ? " (current game)" : "");
            Theme.Lock(this);
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// Left empty because OnPaint paints the parent underneath itself, and a default background
        /// fill would hide that.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Control parent = Parent;
            if (parent != null)
            {
                Graphics parentGraphics = e.Graphics;
                // The parent's drawing runs between Save and Restore, so no shifted transform is
                // left behind for the card.
                GraphicsState state = parentGraphics.Save();
                try
                {
                    // Shifting by the tile's position lines the coordinates up: for a tile at Left
                    // 40, the parent's x 40 lands on the tile's x 0. The clip is moved into parent
                    // coordinates the same way.
                    parentGraphics.TranslateTransform(-Left, -Top);
                    Rectangle parentClip = e.ClipRectangle;
                    parentClip.Offset(Left, Top);
                    PaintEventArgs parentPaint = new PaintEventArgs(parentGraphics, parentClip);
                    InvokePaintBackground(parent, parentPaint);
                    InvokePaint(parent, parentPaint);
                }
                finally { parentGraphics.Restore(state); }
            }
            Graphics graphics = e.Graphics;
            RalmevelUi.Smooth(graphics);
            // The card is the inner width at a 2:3 aspect, so a tile 100 pixels wide gives a card
            // 86 wide and 129 tall.
            int width = Width - MarginX * 2, height = (int)Math.Round(width * 1.5);
            // Hover raises the card 3 pixels, and the focus ring below applies the same lift.
            float lift = hover ? -3 : 0;
            GraphicsState clockwise = graphics.Save();
            // Rotation is about the card's centre, which is why board is centred on the origin.
            graphics.TranslateTransform(MarginX + width / 2f, MarginY + height / 2f + lift);
            graphics.RotateTransform(Choice.Tilt);
            RectangleF board = new RectangleF(-width / 2f, -height / 2f, width, height);
            // The current game gets a darker offset shadow plus a green ring 4 pixels outside the
            // card; other games get only a fainter shadow shifted 5 pixels down.
            if (Choice.Current)
            {
                RalmevelUi.Fill(graphics, new RectangleF(board.X - 4, board.Y + 3, board.Width + 8, board.Height + 8), 16, Color.FromArgb(56, 18, 18, 24));
                RalmevelUi.Fill(graphics, RectangleF.Inflate(board, 4, 4), 16, RalmevelUi.Green);
            }
            else
            {
                RalmevelUi.Fill(graphics, new RectangleF(board.X, board.Y + 5, board.Width, board.Height), 12, Color.FromArgb(46, 18, 18, 24));
            }
            RalmevelUi.Fill(graphics, board, 12, Color.White);
            // The art sits 3 pixels inside the white card, leaving a white border around it.
            Rectangle art = Rectangle.Round(RectangleF.Inflate(board, -3, -3));
            using (GraphicsPath frame = RalmevelUi.Round(art, 9))
            {
                Image image = RalmevelUi.Cover(Choice.Key);
                if (image != null) RalmevelUi.FillImage(graphics, frame, art, image); else RalmevelUi.DrawCoverPlaceholder(graphics, frame, art, Choice.Short, 22);
            }
            if (Choice.Current)
            {
                Font pill = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 10);
                // Size 10 in pixel units, taking its family and style from the display face.
                using (Font condensed = new Font(pill.FontFamily, 10, pill.Style, GraphicsUnit.Pixel))
                {
                    graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    SizeF size = graphics.MeasureString("CURRENT", condensed, PointF.Empty, StringFormat.GenericTypographic);
                    // Badge width is the whole word's width plus 21: 7 pixels of left padding, 7
                    // for the extra pixel after each of the seven letters, and about 7 on the
                    // right.
                    RectangleF badge = new RectangleF(art.X + 2, art.Y + 2, size.Width + 14 + 7, 20);
                    RalmevelUi.Fill(graphics, badge, 10, RalmevelUi.Green);
                    using (SolidBrush ink = new SolidBrush(RalmevelUi.Ink))
                    {
                        float x = badge.X + 7;
                        // Letters are drawn one at a time so that each can be followed by 1 extra
                        // pixel of spacing.
                        foreach (char letter in "CURRENT") { graphics.DrawString(letter.ToString(), condensed, ink, x, badge.Y + (20 - size.Height) / 2, StringFormat.GenericTypographic); x += graphics.MeasureString(letter.ToString(), condensed, PointF.Empty, StringFormat.GenericTypographic).Width + 1; }
                    }
                }
            }
            // From here on, drawing is upright, so the focus ring and the label do not rotate with
            // the card.
            graphics.Restore(clockwise);
            // The ring starts at (1, 3) and is 12 pixels larger than the card, which begins at (7,
            // 9). That leaves about 6 pixels around the card's unrotated footprint on each side.
            if (Focused && ShowFocusCues) RalmevelUi.Stroke(graphics, new RectangleF(1, 3 + lift, width + 12, height + 12), 16, RalmevelUi.Ink, 2);
            Font label = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f);
            List<String> lines = RalmevelUi.Wrap(Choice.Short, label, width, 0, 2);
            // Label lines are 16 pixels tall and start 8 pixels below the card. Two lines fill the
            // 8 + 32 pixel band that the picker reserves under each cover.
            for (int index = 0; index < lines.Count; index++) RalmevelUi.Line(graphics, lines[index], label, RalmevelUi.Ink, new Rectangle(MarginX, MarginY + height + 8 + 16 * index, width, 16), 0, false, true);
        }
    }
}
