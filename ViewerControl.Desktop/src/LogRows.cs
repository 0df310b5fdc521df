/*
 * Draws a ListView's items as a custom, scrollable event log. Each row shows a timestamp, a
 * coloured level pill and a message, taken from the item text and its second and third subitems.
 * Scrolling is a pixel offset plus a follow flag that pins the view to the newest row while the
 * user is at the bottom. The wheel, a thin drawn thumb and clicks on its track all go through
 * ScrollTo, which clamps the offset. Hovering a row whose message is wider than its column shows
 * the full message as a tooltip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ViewerControl.Desktop
{
    internal sealed class LogRows : Control
    {
        /// <summary>
        /// Rows are 22 pixels tall and repeat every 25, leaving a 3-pixel gap; hit testing and
        /// painting both use this pitch.
        /// </summary>
        private const int Row = 22;
        private const int Pitch = 25;
        private const int TimeWidth = 62;
        private const int TagWidth = 74;
        private const int Gap = 10;
        private readonly ListView source;
        private readonly ToolTip tip = new ToolTip { InitialDelay = 600, ReshowDelay = 150, AutoPopDelay = 15000 };
        private int scroll;
        private bool follow = true;
        private int dragStart, dragOffset;
        private bool dragging;
        private string tipText;
        public LogRows(ListView events)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            source = events;
            BackColor = RalmevelUi.Card;
            ForeColor = RalmevelUi.Body;
            TabStop = false;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Event log";
            Theme.Lock(this);
        }
        int Count { get { return source.Items.Count; } }
        /// <summary>
        /// The last row has no trailing gap, so 3 rows give 3 × 25 − 3 = 72 pixels.
        /// </summary>
        int ContentHeight { get { return Count == 0 ? 0 : Count * Pitch - (Pitch - Row); } }
        int MaxScroll { get { return Math.Max(0, ContentHeight - Height); } }
        bool Overflow { get { return ContentHeight > Height; } }
        public void RefreshRows()
        {
            // While following, the view jumps to the new bottom; otherwise the offset is only
            // clamped, which covers removed rows or a taller control.
            scroll = follow ? MaxScroll : Math.Min(scroll, MaxScroll);
            Invalidate();
        }
        void ScrollTo(int value)
        {
            int bounded = Math.Max(0, Math.Min(MaxScroll, value));
            // Reaching the bottom turns following back on, and scrolling up from it turns
            // following off.
            follow = bounded >= MaxScroll;
            if (bounded != scroll) { scroll = bounded; Invalidate(); }
        }
        Rectangle Thumb()
        {
            if (!Overflow) return Rectangle.Empty;
            // Thumb height is the visible share of the track, but at least 24 pixels: a height of
            // 100 over 400 of content gives 25. Its top scales with the offset, so scroll 150 of
            // 300 gives (100 − 25) × 0.5 = 37.
            int height = Math.Max(24, (int)((float)Height * Height / ContentHeight));
            int top = (int)((Height - height) * ((float)scroll / Math.Max(1, MaxScroll)));
            // The 6-pixel thumb sits at the right edge, inside the 12 pixels the rows leave free
            // while overflowing.
            return new Rectangle(Width - 6, top, 6, height);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RefreshRows();
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each 120-unit wheel notch moves two rows, 50 pixels, and a positive delta scrolls
            // up.
            ScrollTo(scroll - (e.Delta / 120) * Pitch * 2);
            base.OnMouseWheel(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Rectangle thumb = Thumb();
            // Presses are ignored unless they fall in the strip that starts 4 pixels left of the
            // thumb column.
            if (thumb.IsEmpty || e.Button != MouseButtons.Left || e.X < thumb.X - 4)
            {
                return;
            }
            // A press on the thumb, or within 4 pixels to its left, starts a drag from the current
            // offset. A press above or below it pages by one control height.
            if (thumb.Contains(e.Location) || new Rectangle(thumb.X - 4, thumb.Y, thumb.Width + 4, thumb.Height).Contains(e.Location))
            {
                dragging = true;
                dragStart = e.Y;
                dragOffset = scroll;
                // Capture keeps mouse moves arriving while the pointer drags outside the control.
                Capture = true;
            }
            else
            {
                ScrollTo(scroll + (e.Y < thumb.Y ? -Height : Height));
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
            {
                Rectangle thumb = Thumb();
                int track = Math.Max(1, Height - thumb.Height);
                // Pointer travel along the free track maps to content offset: with MaxScroll 300
                // and a track of 75, dragging 10 pixels scrolls 40.
                ScrollTo(dragOffset + (int)((float)((e.Y - dragStart) * MaxScroll) / track));
                return;
            }
            String text = null;
            // Content offset 60 maps to row 2, 10 pixels in, so it is inside the row. Offset 72 is
            // 22 pixels in, which is the gap, so it gets no tooltip.
            int row = (e.Y + scroll) / Pitch;
            if (row >= 0 && row < Count && (e.Y + scroll) % Pitch < Row)
            {
                String message = (source.Items[row].SubItems.Count > 2 ? source.Items[row].SubItems[2].Text : null) ?? "";
                // Matches the message column width from OnPaint (the 20 is two Gaps), so the
                // tooltip appears when the text is wider than the painted column.
                int messageWidth = Math.Max(Gap, Width - (Overflow ? 12 : 0) - TimeWidth - TagWidth - 20 - 4);
                if (RalmevelUi.Width(message, RalmevelUi.FontOf(RalmevelFace.BodyBold, 13), 0) > messageWidth)
                {
                    text = message;
                }
            }
            // The tooltip is only updated when the text under the pointer changes.
            if (text != tipText)
            {
                tipText = text;
                tip.SetToolTip(this, text);
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (tipText != null)
            {
                tipText = null;
                tip.SetToolTip(this, null);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            int rowWidth = Width - (Overflow ? 12 : 0);
            Font bold = RalmevelUi.FontOf(RalmevelFace.BodyBold, 13);
            if (Count == 0)
            {
                RalmevelUi.Line(graphics, "No activity yet.", bold, RalmevelUi.Muted, new Rectangle(0, 0, rowWidth, Row), 0, false);
                return;
            }
            Font time = RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 12);
            Font tag = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 10.5f);
            int column = TimeWidth + Gap, message = column + TagWidth + Gap;
            int messageWidth = Math.Max(Gap, rowWidth - message - 4);
            // Only rows that overlap the viewport are drawn; last can be a row that is only partly
            // visible at the bottom.
            int first = Math.Max(0, scroll / Pitch), last = Math.Min(Count - 1, (scroll + Height) / Pitch);
            for (int row = first; row <= last; row++)
            {
                ListViewItem item = source.Items[row];
                int y = row * Pitch - scroll;
                String stamp = item.Text ?? "", level = ((item.SubItems.Count > 1 ? item.SubItems[1].Text : null) ?? "").ToUpperInvariant(), body = (item.SubItems.Count > 2 ? item.SubItems[2].Text : null) ?? "";
                RalmevelUi.Line(graphics, stamp, time, RalmevelUi.Muted, new Rectangle(0, y, TimeWidth, Row), 0, false);
                if (level.Length > 0)
                {
                    Color tone = RalmevelUi.TagColor(level);
                    // The pill fits the level text plus 14 pixels, capped at the 74-pixel tag
                    // column.
                    Rectangle pill = new Rectangle(column, y + 1, Math.Min(TagWidth, RalmevelUi.Width(level, tag, 1.05f) + 14), 20);
                    System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
                    RalmevelUi.Smooth(graphics);
                    // The pill is filled with the level colour at low alpha: 31 for the Soft tone,
                    // 36 for the others.
                    RalmevelUi.Fill(graphics, pill, 6, Color.FromArgb(tone == RalmevelUi.Soft ? 31 : 36, tone));
                    graphics.Restore(state);
                    RalmevelUi.Line(graphics, level, tag, tone, new Rectangle(pill.X + 7, pill.Y, pill.Width - 7, pill.Height), 1.05f, false);
                }
                // ERROR messages are drawn in Coral, and messages at every other level use the
                // body colour.
                RalmevelUi.Line(graphics, body, bold, level == "ERROR" ? RalmevelUi.Coral : RalmevelUi.Body, new Rectangle(message, y, messageWidth, Row), 0, false);
            }
            Rectangle thumb = Thumb();
            if (!thumb.IsEmpty)
            {
                System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
                RalmevelUi.Smooth(graphics);
                RalmevelUi.Fill(graphics, thumb, 3, Color.FromArgb(58, 58, 70));
                graphics.Restore(state);
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
