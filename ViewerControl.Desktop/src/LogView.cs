/*
 * Shows a list of log lines as fixed-height rows under a painted column header, with its own
 * pixel-based scrolling, selection, hover and a thin scroll thumb. All geometry comes from one
 * scroll offset in pixels, clamped to 0..MaxScroll, plus the row pitch, so painting, hit testing,
 * thumb placement and dragging agree on which row sits at which y. SetLines replaces the data and
 * tries to keep the selection and the follow-the-end position. Select is the single path for
 * keyboard and click selection: it clamps the index, scrolls the row into view and raises
 * SelectionChanged only when the index changes. Copy is not done here; Ctrl+C only raises
 * CopyRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    /// <summary>
    /// Shows log lines as selectable rows laid out in columns: timestamp, a level
    /// pill, source, then the message.
    ///
    /// The view draws its own header, rows and scroll thumb, and handles mouse
    /// wheel, thumb dragging and keyboard navigation itself.
    /// 
    /// Only the visible rows are painted, double buffered, so a long log does not
    /// flash while scrolling. Colours and fonts come from RalmevelUi.
    /// </summary>
    internal sealed class LogView : Control
    {
        /// <summary>
        /// Header is the height of the column header band and Pitch the height of each row, both in
        /// pixels; every scroll and hit-test calculation divides or multiplies by Pitch.
        /// </summary>
        public const int Header = 34, Pitch = 38;
        const int TimeX = 16, LevelX = 100, SourceX = 176, MessageX = 270;

        List<LogLine> lines = new List<LogLine>();
        /// <summary>
        /// scroll is the pixel offset of the list's top edge into the content; selected and hover
        /// are row indexes, with -1 meaning none.
        /// </summary>
        int scroll, selected = -1, hover = -1;
        /// <summary>
        /// dragStart is the mouse y when a thumb drag began and dragOffset the scroll at that
        /// moment, so each move is measured from the drag's start rather than added step by step.
        /// </summary>
        int dragStart, dragOffset;
        bool dragging;
        /// <summary>
        /// When true, SetLines keeps the view pinned to the last row if it was already at the end.
        /// </summary>
        public bool Follow = true;
        public string EmptyText = "No log lines yet.";

        public event EventHandler SelectionChanged, CopyRequested;

        /// <summary>Consolas, then whatever monospace the system has.</summary>
        public static Font Mono
        {
            // Built on first use and then shared by every LogView, since the field is static; if
            // the Consolas constructor throws ArgumentException the generic monospace family is
            // used at the same 13 pixel size.
            get
            {
                if (mono == null)
                {
                    try { mono = new Font("Consolas", 13f, FontStyle.Regular, GraphicsUnit.Pixel); }
                    catch (ArgumentException) { mono = new Font(FontFamily.GenericMonospace, 13f, FontStyle.Regular, GraphicsUnit.Pixel); }
                }
                return mono;
            }
        }
        static Font mono;

        public LogView()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer means OnPaint draws
            // everything off-screen; Selectable lets the control take focus so it gets keys.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = RalmevelUi.Card;
            TabStop = true;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "Log lines";
            Theme.Lock(this);
        }

        /// <summary>Replaces the rows, keeps the selected item if it is still present and
        /// stays at the end when the view was following it.</summary>
        public void SetLines(List<LogLine> next)
        {
            var previous = SelectedLine;
            // Measured against the old lines before they are replaced; being within 2 pixels of
            // the old maximum counts as being at the end.
            var wasFollowing = scroll >= MaxScroll - 2;
            lines = next ?? new List<LogLine>();
            var index = -1;
            if (previous != null)
                for (int i = 0; i < lines.Count; i++)
                    if (ReferenceEquals(lines[i].Item, previous.Item)) { index = i; break; }
            var changed = index != selected || (index < 0 && previous != null);
            selected = index;
            // Following jumps to the new maximum; otherwise the old offset is kept but clamped,
            // since a shorter list can lower MaxScroll.
            scroll = Follow && wasFollowing ? MaxScroll : Math.Min(scroll, MaxScroll);
            AccessibleDescription = lines.Count + (lines.Count == 1 ? " line" : " lines");
            Invalidate();
            // The event is raised after the state and repaint are updated, and also when the same
            // item has only moved to another index.
            if (changed && SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        public void ScrollToEnd() { scroll = MaxScroll; Invalidate(); }
        public int Count { get { return lines.Count; } }
        public LogLine SelectedLine { get { return selected >= 0 && selected < lines.Count ? lines[selected] : null; } }

        int ListHeight { get { return Math.Max(0, Height - Header); } }
        int ContentHeight { get { return lines.Count * Pitch; } }
        /// <summary>
        /// For example 50 lines with a 380 pixel list give 1900 - 380 = 1520; when everything fits
        /// the result is 0.
        /// </summary>
        int MaxScroll { get { return Math.Max(0, ContentHeight - ListHeight); } }

        void Select(int index)
        {
            // With no rows nothing is selected and the scroll is left alone.
            if (lines.Count == 0) return;
            index = Math.Max(0, Math.Min(lines.Count - 1, index));
            // Keeps the row fully visible: a row above the view becomes the top row, a row below
            // it becomes the bottom row. With a 380 pixel list and scroll 0, index 12 ends at 494,
            // so scroll becomes 494 - 380 = 114.
            if (index * Pitch < scroll) scroll = index * Pitch;
            else if ((index + 1) * Pitch > scroll + ListHeight)
                scroll = Math.Min(MaxScroll, (index + 1) * Pitch - ListHeight);
            if (index != selected)
            {
                selected = index;
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
            // Repaints even when the index is unchanged, because the scroll may have moved.
            Invalidate();
        }

        void ScrollTo(int value)
        {
            // Every scroll change passes through this clamp, and an unchanged value skips the
            // repaint.
            var next = Math.Max(0, Math.Min(MaxScroll, value));
            if (next == scroll) return;
            scroll = next;
            Invalidate();
        }

        Rectangle Thumb()
        {
            // No thumb when all content fits or the list has no height; callers test IsEmpty.
            if (ContentHeight <= ListHeight || ListHeight <= 0) return Rectangle.Empty;
            // The thumb's share of the track equals the visible share of the content, but at least
            // 28 pixels. With 380 visible of 1900, h = 380 * 380 / 1900 = 76; at scroll 760 of
            // 1520 it sits at 34 + 304 * 0.5 = 186.
            var h = Math.Max(28, (int)(ListHeight * (float)ListHeight / ContentHeight));
            var y = Header + (int)((ListHeight - h) * (scroll / (float)Math.Max(1, MaxScroll)));
            return new Rectangle(Width - 10, y, 6, h);
        }

        int RowAt(int y)
        {
            if (y < Header) return -1;
            // Converts a client y to a row by adding the scroll offset; clicks in the header or
            // below the last row give -1.
            int index = (y - Header + scroll) / Pitch;
            return index < 0 || index >= lines.Count ? -1 : index;
        }

        /// <summary>
        /// Growing the control can lower MaxScroll, so the offset is clamped again.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); scroll = Math.Min(scroll, MaxScroll); Invalidate(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Integer division runs first, so one 120 notch scrolls three rows (114 pixels) and a
            // delta below 120 scrolls nothing; a positive delta moves up.
            ScrollTo(scroll - e.Delta / 120 * Pitch * 3);
            base.OnMouseWheel(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken for any button so that keyboard navigation works after a click.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            var knob = Thumb();
            // Any click in the strip from 6 pixels left of the thumb to the right edge belongs to
            // the scroll bar and never selects a row.
            if (!knob.IsEmpty && e.X >= knob.X - 6)
            {
                if (e.Y >= knob.Y && e.Y < knob.Bottom)
                {
                    dragging = true;
                    dragStart = e.Y;
                    dragOffset = scroll;
                    // Capture keeps mouse moves arriving while the pointer is outside the control,
                    // so the drag continues until OnMouseUp.
                    Capture = true;
                }
                else if (e.Y >= Header) ScrollTo(scroll + (e.Y < knob.Y ? -ListHeight : ListHeight));
                return;
            }
            int row = RowAt(e.Y);
            if (row >= 0) Select(row);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging)
            {
                var knob = Thumb();
                int track = Math.Max(1, ListHeight - knob.Height);
                // Maps thumb travel to content travel: with a 304 pixel track and MaxScroll 1520,
                // each pixel dragged scrolls 5 pixels.
                ScrollTo(dragOffset + (int)((e.Y - dragStart) * MaxScroll / (float)track));
                return;
            }
            int row = RowAt(e.Y);
            // Repaints only when the hovered row changes, not on every move.
            if (row != hover) { hover = row; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover != -1) { hover = -1; Invalidate(); } }

        protected override bool IsInputKey(Keys keyData)
        {
            // These navigation keys are claimed as input so they reach OnKeyDown instead of being
            // used by the form for focus movement.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.PageUp: case Keys.PageDown: case Keys.Home: case Keys.End:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // One page is the number of whole rows that fit minus one, at least 1; a 380 pixel
            // list holds 10 rows, so a page is 9.
            int page = Math.Max(1, ListHeight / Pitch - 1);
            switch (e.KeyCode)
            {
                // With nothing selected Up starts from the last row and Down from the first, since
                // -1 + 1 is 0; Select clamps any index past either end.
                case Keys.Up: Select(selected < 0 ? lines.Count - 1 : selected - 1); e.Handled = true; break;
                case Keys.Down: Select(selected + 1); e.Handled = true; break;
                case Keys.PageUp: Select(selected - page); e.Handled = true; break;
                case Keys.PageDown: Select(selected < 0 ? page : selected + page); e.Handled = true; break;
                case Keys.Home: Select(0); e.Handled = true; break;
                case Keys.End: Select(lines.Count - 1); e.Handled = true; break;
                case Keys.C:
                    // Ctrl+C only raises CopyRequested; copying is left to the event's handlers.
                    if (e.Control) { if (CopyRequested != null) CopyRequested(this, EventArgs.Empty); e.Handled = true; }
                    break;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// The focus ring is drawn in OnPaint, so gaining or losing focus needs a repaint.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        /// <summary>Ink, fill and word for a log level.</summary>
        public static void LevelColors(string kind, out Color ink, out Color fill, out string label)
        {
            // Any kind other than the three listed, including null, is shown as INFO.
            switch (kind)
            {
                case "error": ink = RalmevelUi.CoralText; fill = RalmevelUi.DangerFill; label = "ERROR"; break;
                case "warn": ink = RalmevelUi.Yellow; fill = RalmevelUi.YellowChip; label = "WARN"; break;
                case "ok": ink = RalmevelUi.Green; fill = RalmevelUi.SelectFill; label = "OK"; break;
                default: ink = RalmevelUi.Info; fill = RalmevelUi.InfoFill; label = "INFO"; break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var field = new SolidBrush(BackColor)) g.FillRectangle(field, ClientRectangle);
            var headFont = RalmevelUi.FontOf(RalmevelFace.BodyBold, 11.5f);
            var messageWidth = Math.Max(10, Width - MessageX - 18);
            RalmevelUi.Line(g, "TIME", headFont, RalmevelUi.Muted, new Rectangle(TimeX, 0, 80, Header), 0.6f);
            RalmevelUi.Line(g, "LEVEL", headFont, RalmevelUi.Muted, new Rectangle(LevelX, 0, 70, Header), 0.6f);
            RalmevelUi.Line(g, "SOURCE", headFont, RalmevelUi.Muted, new Rectangle(SourceX, 0, 90, Header), 0.6f);
            RalmevelUi.Line(g, "MESSAGE", headFont, RalmevelUi.Muted, new Rectangle(MessageX, 0, messageWidth, Header), 0.6f);

            // The one-pixel rule sits on the header's last row of pixels, so rows start just below
            // it.
            using (var rule = new Pen(RalmevelUi.Edge)) g.DrawLine(rule, 0, Header - 1, Width, Header - 1);

            if (lines.Count == 0)
            {
                RalmevelUi.Line(g, EmptyText, RalmevelUi.FontOf(RalmevelFace.BodySemi, 14f), RalmevelUi.Muted,
                    new Rectangle(0, Header + 24, Width, 24), center: true);
                DrawFocus(g);
                return;
            }
            var clip = g.Save();
            // Clipping to the list area stops a partly scrolled first row from drawing over the
            // header.
            g.SetClip(new Rectangle(0, Header, Width, ListHeight));

            var rowFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 11f);
            var sourceFont = RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f);
            int first = scroll / Pitch;
            // Only rows that meet the visible band are drawn; with scroll 100 and a 380 pixel list
            // that is rows 2 to 12.
            int last = Math.Min(lines.Count - 1, (scroll + ListHeight) / Pitch);
            for (int index = first; index <= last; index++)
            {
                var line = lines[index];
                // Row position in client coordinates: for index 3 at scroll 100, y = 34 + 114 -
                // 100 = 48.
                int y = Header + index * Pitch - scroll;
                var row = new Rectangle(0, y, Width, Pitch);
                if (index == selected)
                {
                    using (var fill = new SolidBrush(RalmevelUi.SelectFill)) g.FillRectangle(fill, row);
                    using (var mark = new SolidBrush(RalmevelUi.Green)) g.FillRectangle(mark, 0, y, 3, Pitch);
                }
                else if (index == hover)
                    using (var fill = new SolidBrush(Color.FromArgb(28, 33, 44))) g.FillRectangle(fill, row);

                RalmevelUi.Line(g, line.Time, Mono, RalmevelUi.Muted, new Rectangle(TimeX, y, 80, Pitch));
                Color ink, fill2; string label;
                LevelColors(line.Kind, out ink, out fill2, out label);
                // The pill is as wide as the label text plus 16 pixels and sits 8 pixels down in
                // the 38 pixel row.
                var pill = new Rectangle(LevelX, y + 8, RalmevelUi.Width(label, rowFont, 0.4f) + TimeX, 22);
                // Smoothing is scoped with Save and Restore so only the rounded fill is affected.
                var was = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Fill(g, pill, 6, fill2);
                g.Restore(was);
                RalmevelUi.Line(g, label, rowFont, ink, pill, 0.4f, center: true);
                RalmevelUi.Line(g, line.Source, sourceFont, RalmevelUi.Soft, new Rectangle(SourceX, y, 86, Pitch));
                // Only the message's first line is drawn, in coral for error lines.
                RalmevelUi.Line(g, line.FirstLine, Mono, line.Kind == "error" ? RalmevelUi.CoralText : RalmevelUi.Body,
                    new Rectangle(MessageX, y, messageWidth, Pitch));
            }

            // The clip is restored so the thumb and focus ring can be drawn anywhere in the
            // control.
            g.Restore(clip);
            var knob = Thumb();
            if (!knob.IsEmpty)
            {
                var state = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Fill(g, knob, 3, RalmevelUi.Gray);
                g.Restore(state);
            }
            DrawFocus(g);
        }

        void DrawFocus(Graphics g)
        {
            // The ring appears only while focused and when Windows reports that focus cues should
            // be shown.
            if (!Focused || !ShowFocusCues) return;
            var state = g.Save();
            RalmevelUi.Smooth(g);
            RalmevelUi.Stroke(g, new RectangleF(1, 1, Width - 2, Height - 2), 9, RalmevelUi.Green, 2);
            g.Restore(state);
        }
    }
}
