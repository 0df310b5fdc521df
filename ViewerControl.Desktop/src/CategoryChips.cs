/*
 * A horizontally scrolling strip of rounded chips mirrors the items of a ComboBox. Clicking a chip
 * or pressing Left or Right sets the combo box's SelectedIndex, and its change handler scrolls
 * that chip into view and repaints. Chip geometry is rebuilt from the item text on every ChipRects
 * call, so painting and hit-testing read the same layout. The scroll position lives in offset, and
 * the clamped changes go through ScrollTo. When the chips are wider than the control, arrow caps
 * cover the ends and a draggable thumb runs on a track below the chips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    internal sealed class CategoryChips : RalmevelSurface
    {
        public const int PreferredHeight = 48;
        /// <summary>
        /// Chips fill y 0 to 31, and the track sits at y 40 to 45, inside the 48-pixel preferred
        /// height.
        /// </summary>
        private const int ChipHeight = 32, TrackTop = 40, TrackHeight = 6, ArrowWidth = 30;
        private readonly ComboBox source;
        /// <summary>
        /// offset is subtracted from every chip's x. dragStart and dragOffset record the mouse x
        /// and the offset at the moment a thumb drag begins.
        /// </summary>
        private int offset, dragStart, dragOffset;
        private bool dragging, thumbHover;
        /// <summary>
        /// -1 means the left cap, 1 the right cap and 0 neither, matching the values of ArrowAt and
        /// the direction passed to DrawArrow.
        /// </summary>
        private int arrowHover;

        public CategoryChips(ComboBox categories)
        {
            source = categories;
            TabStop = true;
            AccessibleRole = AccessibleRole.PageTabList;
            AccessibleName = "Effect category";
            Height = PreferredHeight;
            // Selection changes made anywhere, including this control's own clicks and keys,
            // arrive here, so every route scrolls and repaints the same way.
            source.SelectedIndexChanged += delegate { EnsureVisible(source.SelectedIndex); Invalidate(); };
        }

        private Font ChipFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5F); } }

        public void RefreshChips()
        {
            // Resetting to 0 first drops an offset that may lie beyond the end of a shorter new
            // item list.
            offset = 0;
            EnsureVisible(source.SelectedIndex);
            Invalidate();
        }

        private List<Rectangle> ChipRects()
        {
            var result = new List<Rectangle>();
            int x = 0;
            foreach (object item in source.Items)
            {
                // Each chip is its text width plus 28 pixels, with a 6-pixel gap after it. For
                // text widths of 50 and 70, the chips span 0 to 78 and 84 to 182, so ContentWidth
                // is 182.
                int width = RalmevelUi.Width(Convert.ToString(item), ChipFont, 0F) + 28;
                result.Add(new Rectangle(x, 0, width, ChipHeight));
                x += width + 6;
            }
            return result;
        }

        private int ContentWidth
        {
            get
            {
                var rects = ChipRects();
                return rects.Count == 0 ? 0 : rects[rects.Count - 1].Right;
            }
        }

        private bool Overflow { get { return Width > 0 && ContentWidth > Width; } }

        private int MaxOffset { get { return Math.Max(0, ContentWidth - Width); } }

        private void ScrollTo(int value)
        {
            int clamped = Math.Max(0, Math.Min(MaxOffset, value));
            if (clamped != offset) { offset = clamped; Invalidate(); }
        }

        private void EnsureVisible(int index)
        {
            var rects = ChipRects();
            if (index < 0 || index >= rects.Count) return;
            Rectangle r = rects[index];
            // Both edges keep an arrow-width margin while overflowing, so the chip does not end up
            // under a cap. With Width 300, offset 0 and a chip at 400 to 480, the offset becomes
            // 480 - 300 + 30 = 210.
            int arrow = Overflow ? ArrowWidth : 0;
            if (r.X - offset < arrow) ScrollTo(r.X - arrow);
            else if (r.Right - offset > Width - arrow) ScrollTo(r.Right - Width + arrow);
        }

        private RectangleF Thumb()
        {
            int content = ContentWidth;
            if (content <= Width || Width <= 0) return RectangleF.Empty;
            // The thumb is proportional to the visible fraction, but at least 40 wide. With Width
            // 300 and content 600, it is 150 wide, and at offset 300 it sits at x 150. Max(1,
            // MaxOffset) keeps the division defined.
            float thumbWidth = Math.Max(40F, Width * (float)Width / content);
            float travel = (Width - thumbWidth) * offset / Math.Max(1, MaxOffset);
            return new RectangleF(travel, TrackTop, thumbWidth, TrackHeight);
        }

        private bool LeftArrow { get { return Overflow && offset > 0; } }
        private bool RightArrow { get { return Overflow && offset < MaxOffset; } }

        private int ArrowAt(Point p)
        {
            // The caps cover only the chip row, so clicks lower down fall through to the track
            // handling.
            if (p.Y >= ChipHeight) return 0;
            if (LeftArrow && p.X < ArrowWidth) return -1;
            if (RightArrow && p.X >= Width - ArrowWidth) return 1;
            return 0;
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); ScrollTo(offset); Invalidate(); }

        /// <summary>
        /// Each 120-unit notch scrolls 80 pixels, and scrolling up moves left. Integer division
        /// ignores deltas smaller than one notch.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { ScrollTo(offset - (e.Delta / 120) * 80); base.OnMouseWheel(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus on any click lets the arrow keys act on this strip afterwards.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            int arrow = ArrowAt(e.Location);
            // A cap click pages by two thirds of the width, at least 60 pixels.
            if (arrow != 0) { ScrollTo(offset + arrow * Math.Max(60, Width * 2 / 3)); return; }
            if (Overflow && e.Y >= ChipHeight)
            {
                RectangleF thumb = Thumb();
                // The thumb accepts presses within 4 pixels of its edges, while other track clicks
                // page toward the click. Capture keeps move events arriving when the pointer
                // leaves the control mid-drag.
                if (e.X >= thumb.X - 4 && e.X <= thumb.Right + 4)
                {
                    dragging = true; dragStart = e.X; dragOffset = offset; Capture = true; Invalidate();
                }
                else ScrollTo(offset + (e.X < thumb.X ? -1 : 1) * Math.Max(60, Width * 2 / 3));
                return;
            }
            var rects = ChipRects();
            for (int i = 0; i < rects.Count; i++)
            {
                Rectangle r = new Rectangle(rects[i].X - offset, rects[i].Y, rects[i].Width, rects[i].Height);
                if (!r.Contains(e.Location)) continue;
                // Clicking the already selected chip changes nothing. Otherwise the SelectedIndex
                // handler does the scrolling.
                if (source.SelectedIndex != i) source.SelectedIndex = i;
                return;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
            {
                RectangleF thumb = Thumb();
                float travel = Math.Max(1, Width - thumb.Width);
                // One pixel of thumb travel maps to MaxOffset / travel content pixels. With Width
                // 300, a 150-pixel thumb and MaxOffset 300, a 10-pixel drag moves the offset by
                // 20.
                ScrollTo(dragOffset + (int)Math.Round((e.X - dragStart) * MaxOffset / travel));
                return;
            }
            int arrow = ArrowAt(e.Location);
            // The hover zone is the thumb inflated by 4 horizontally and 6 vertically. A repaint
            // happens only when the hover state changes.
            bool thumbNow = Overflow && e.Y >= ChipHeight && RectangleF.Inflate(Thumb(), 4, 6).Contains(e.Location);
            if (arrow != arrowHover || thumbNow != thumbHover) { arrowHover = arrow; thumbHover = thumbNow; Invalidate(); }
            // The hand cursor shows over a cap, anywhere on an active track, or over a chip.
            bool hot = arrow != 0 || (Overflow && e.Y >= ChipHeight);
            if (!hot) foreach (Rectangle cell in ChipRects())
                {
                    Rectangle visible = new Rectangle(cell.X - offset, cell.Y, cell.Width, cell.Height);
                    if (visible.Contains(e.Location)) hot = true;
                }
            Cursor = hot ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (dragging) { dragging = false; Capture = false; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (arrowHover != 0 || thumbHover) { arrowHover = 0; thumbHover = false; Invalidate(); }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Returning true for Left and Right delivers them to OnKeyDown instead of letting them
            // move focus.
            switch (keyData)
            {
                case Keys.Left:
                case Keys.Right: return true;
                default: return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int count = source.Items.Count;
            if (count == 0) return;
            // The selection steps one chip and stops at either end without wrapping.
            if (e.KeyCode == Keys.Left && source.SelectedIndex > 0) { source.SelectedIndex -= 1; e.Handled = true; }
            if (e.KeyCode == Keys.Right && source.SelectedIndex < count - 1) { source.SelectedIndex += 1; e.Handled = true; }
        }

        /// <summary>
        /// The repaint adds or removes the focus ring drawn on the selected chip.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        private void DrawArrow(Graphics g, int direction)
        {
            Rectangle cap = direction < 0 ? new Rectangle(0, 0, ArrowWidth, ChipHeight) : new Rectangle(Width - ArrowWidth, 0, ArrowWidth, ChipHeight);
            // The cap is filled first, so chips scrolled underneath do not show through around the
            // round button.
            using (var fill = new SolidBrush(RalmevelUi.Card)) g.FillRectangle(fill, cap);
            RectangleF circle = new RectangleF(cap.X + 1, 2, 28, 28);
            RalmevelUi.Fill(g, circle, 14, arrowHover == direction ? RalmevelUi.ButtonHover : RalmevelUi.ButtonFill);
            RalmevelUi.Stroke(g, RectangleF.Inflate(circle, -0.5F, -0.5F), 13.5F, RalmevelUi.ButtonLine, 1);
            // The chevron's three points sit 2.5 pixels left or right and 5 pixels up or down from
            // the circle centre, pointing in the given direction.
            float cx = circle.X + 14, cy = circle.Y + 14;
            using (var pen = new Pen(RalmevelUi.Cream, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, direction < 0
                    ? new PointF[] { new PointF(cx + 2.5F, cy - 5), new PointF(cx - 2.5F, cy), new PointF(cx + 2.5F, cy + 5) }
                    : new PointF[] { new PointF(cx - 2.5F, cy - 5), new PointF(cx + 2.5F, cy), new PointF(cx - 2.5F, cy + 5) });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            var rects = ChipRects();
            for (int i = 0; i < rects.Count; i++)
            {
                Rectangle cell = new Rectangle(rects[i].X - offset, 0, rects[i].Width, ChipHeight);
                // Chips lying wholly outside the visible width are skipped.
                if (cell.Right < 0 || cell.X > Width) continue;
                bool on = i == source.SelectedIndex;
                RalmevelUi.Fill(g, cell, 16, on ? RalmevelUi.Green : RalmevelUi.ButtonFill);
                RalmevelUi.Stroke(g, RectangleF.Inflate(cell, -0.5F, -0.5F), 15.5F, on ? RalmevelUi.Green : RalmevelUi.ButtonLine, 1);
                RalmevelUi.Line(g, Convert.ToString(source.Items[i]), ChipFont, on ? RalmevelUi.AccentText : RalmevelUi.Chip, cell, 0, false, true);
                // The ring is inset 3 pixels, and appears only on the selected chip while focused
                // with keyboard cues enabled.
                if (on && Focused && ShowFocusCues) RalmevelUi.Stroke(g, RectangleF.Inflate(cell, -3, -3), 13, RalmevelUi.AccentText, 2);
            }
            // The caps and track are drawn after the chips so they overlay them. The thumb turns
            // green while dragging and soft while hovered.
            if (!Overflow) return;
            if (LeftArrow) DrawArrow(g, -1);
            if (RightArrow) DrawArrow(g, 1);
            RalmevelUi.Fill(g, new RectangleF(0, TrackTop, Width, TrackHeight), 3, RalmevelUi.Edge);
            RalmevelUi.Fill(g, Thumb(), 3, dragging ? RalmevelUi.Green : thumbHover ? RalmevelUi.Soft : RalmevelUi.Gray);
        }
    }
}
