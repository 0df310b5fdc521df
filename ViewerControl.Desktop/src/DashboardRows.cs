/*
 * Paints a custom-drawn activity table over the items of a WinForms ListView. It reads each row's
 * subitems (date, viewer, effect, source, state) and its Tag, and caches circular avatars cut from
 * an ImageList and platform icons scaled to 16 pixels. Rows() re-filters the ListView's items by
 * the source filter whenever it is needed, so scroll limits, thumb geometry and painting all use
 * the same filtered list. OnPaint lays out columns from the control width, draws the visible rows,
 * and rebuilds the refund and retry hit rectangles. The mouse handlers test those rectangles for
 * hover cursors and clicks, and report clicks through RefundClicked and RetryClicked keyed by the
 * item's ToolTipText. Callers supply effect names, icons, and refund and retry state through
 * delegate fields, and call RefreshRows after the list changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    /// <summary>Redux activity, drawn natively over the existing live ListView rows and avatar ImageList.</summary>
    sealed class DashboardRows : RalmevelSurface
    {
        /// <summary>
        /// Height of the column-title band. Rows start 8 px below it, so RowsTop is 26, and that
        /// value is also reused as the avatar diameter and as spacing in the empty-state layout.
        /// </summary>
        const int Header = 18;
        const int RowsTop = Header + 8;
        /// <summary>
        /// The ListView whose Items are the only source of rows; this control reads them but never
        /// adds or removes any.
        /// </summary>
        readonly ListView source;
        /// <summary>
        /// May be null; Avatar checks it before looking up a key.
        /// </summary>
        readonly ImageList photos;
        /// <summary>
        /// Vertical pixel offset into the filtered rows, kept by ScrollTo within 0 to ContentHeight
        /// minus ViewHeight.
        /// </summary>
        int scroll;
        bool dragging;
        /// <summary>
        /// dragStart is the mouse Y when the thumb was grabbed and dragOffset is the scroll value
        /// at that moment; each drag move is computed relative to both.
        /// </summary>
        int dragStart, dragOffset;
        /// <summary>
        /// Static, so one cache serves every instance, keyed by provider string; icons are created
        /// once and are not disposed by Dispose.
        /// </summary>
        static readonly Dictionary<string, Image> providerIcons = new Dictionary<string, Image>();
        /// <summary>
        /// Optional mapping from the raw effect cell (subitem 2) to a display name; when null the
        /// raw cell text is shown.
        /// </summary>
        public Func<string, string> EffectName;
        /// <summary>
        /// Optional icon lookup keyed by IconIdentity; a null result, or an effect column narrower
        /// than 96 px, means no icon is drawn.
        /// </summary>
        public Func<string, Image> EffectIcon;
        /// <summary>
        /// Called with the row's ToolTipText for every filtered row on each paint; a null result
        /// means that row has no refund control.
        /// </summary>
        public Func<string,RefundInfo> Refund;
        /// <summary>
        /// Optional Tag payload. When present, it overrides the cell-based effect label and icon
        /// key and supplies the avatar URL and provider.
        /// </summary>
        public sealed class EffectPresentation
        {
            public string Name, EffectId, AvatarUrl, Provider;
            public int Quantity;
        }
        /// <summary>
        /// The Tag may be an EffectPresentation or a plain URL string; any other Tag yields null.
        /// </summary>
        public static string AvatarUrl(ListViewItem item)
        {
            EffectPresentation presentation = item.Tag as EffectPresentation;
            if (presentation != null) return presentation.AvatarUrl;
            return item.Tag as string;
        }
        /// <summary>
        /// Returns "" rather than null when there is no presentation or provider, so ProviderName
        /// and ProviderIcon always get a non-null key.
        /// </summary>
        public static string ProviderKey(ListViewItem item)
        {
            EffectPresentation presentation = item.Tag as EffectPresentation;
            return presentation != null ? presentation.Provider ?? "" : "";
        }
        /// <summary>
        /// Only these three exact lowercase keys are recognized; the empty result is what
        /// ProviderIcon treats as an unknown provider.
        /// </summary>
        public static string ProviderName(string provider)
        {
            if (provider == "twitch") return "Twitch";
            if (provider == "youtube") return "YouTube";
            if (provider == "tiktok") return "TikTok";
            return "";
        }
        /// <summary>
        /// Fits the platform image into 16x16, keeping its aspect ratio, and centers it. For
        /// example, a 32x24 source gives scale min(0.5, 0.667) = 0.5, so it is drawn as 16x12 at
        /// (0, 2). Unknown providers and failed loads return null without caching, so a failed load
        /// is tried again on the next call.
        /// </summary>
        public static Image ProviderIcon(string provider)
        {
            if (ProviderName(provider).Length == 0) return null;
            Image cached;
            if (providerIcons.TryGetValue(provider, out cached)) return cached;
            Image source = RalmevelUi.LoadImage("platforms/" + provider + ".png");
            if (source == null) return null;
            Bitmap icon = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            float scale = Math.Min(16f / source.Width, 16f / source.Height);
            float width = source.Width * scale, height = source.Height * scale;
            using (var graphics = Graphics.FromImage(icon))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.DrawImage(source, new RectangleF((16f - width) / 2f, (16f - height) / 2f, width, height));
            }
            providerIcons.Add(provider, icon);
            return icon;
        }
        /// <summary>
        /// Appends " ×n" only when quantity is above 1, formatted with the invariant culture so the
        /// digits don't change with locale; ("Confetti", 3) gives "Confetti ×3", and a null name
        /// becomes "".
        /// </summary>
        public static string QuantityLabel(string name, int quantity)
        {
            return (name ?? "") + (quantity > 1
                ? " ×" + quantity.ToString(CultureInfo.InvariantCulture) : "");
        }
        /// <summary>
        /// A Tag presentation takes priority; otherwise subitem 2 is shown, passed through
        /// EffectName when that delegate is set.
        /// </summary>
        string EffectLabel(ListViewItem item)
        {
            EffectPresentation presentation = item.Tag as EffectPresentation;
            if (presentation != null) return QuantityLabel(presentation.Name, presentation.Quantity);
            return EffectName != null ? EffectName(Cell(item, 2)) : Cell(item, 2);
        }
        /// <summary>
        /// The icon key is the presentation's EffectId when there is one, otherwise the raw effect
        /// cell, so rows with and without a presentation can share icons.
        /// </summary>
        static string IconIdentity(ListViewItem item)
        {
            EffectPresentation presentation = item.Tag as EffectPresentation;
            return presentation != null ? presentation.EffectId : Cell(item, 2);
        }
        /// <summary>
        /// Raised on a left-button release over a refund button, with the row's ToolTipText.
        /// </summary>
        public event Action<string> RefundClicked;
        /// <summary>
        /// Works like Refund: called per row on each paint, and a null result means no retry button
        /// for that row.
        /// </summary>
        public Func<string,RetryInfo> Retry;
        public event Action<string> RetryClicked;
        /// <summary>
        /// Linear scan of rectangles recorded by the latest paint, so hit testing matches what is
        /// currently drawn; the first match wins, and null means no button under the point.
        /// </summary>
        string RefundAt(Point point)
        {
            foreach (KeyValuePair<Rectangle,string> hit in refundHits)
                if (hit.Key.Contains(point)) return hit.Value;
            return null;
        }
        string RetryAt(Point point)
        {
            foreach (KeyValuePair<Rectangle,string> hit in retryHits)
                if (hit.Key.Contains(point)) return hit.Value;
            return null;
        }
        // 0 = all, 1 = TikTok, 2 = Twitch/website, 3 = local test.
        int sourceFilter;
        /// <summary>
        /// Setting a new value resets scrolling to the top because the row set changes; assigning
        /// the current value does nothing.
        /// </summary>
        public int SourceFilter
        {
            get { return sourceFilter; }
            set { if (sourceFilter != value) { sourceFilter = value; scroll = 0; Invalidate(); } }
        }
        readonly Dictionary<string, Bitmap> avatars = new Dictionary<string,Bitmap>();
        /// <summary>
        /// Below 660 px wide, each row becomes two lines and 78 px tall instead of 48, and Pitch
        /// adds a 6 px gap between rows.
        /// </summary>
        bool CompactRows { get { return Width < 660; } }
        int Row { get { return CompactRows ? 78 : 48; } }
        int Pitch { get { return Row + 6; } }
        public string GameName = "this game";
        /// <summary>
        /// Rebuilt on every paint. Each entry pairs a button rectangle, clipped to the row
        /// viewport, with that row's ToolTipText.
        /// </summary>
        readonly List<KeyValuePair<Rectangle,string>> refundHits = new List<KeyValuePair<Rectangle,string>>();
        readonly List<KeyValuePair<Rectangle,string>> retryHits = new List<KeyValuePair<Rectangle,string>>();
        /// <summary>
        /// ToolTipText keys of the buttons currently under the mouse; OnPaint compares rows against
        /// them to draw the highlight.
        /// </summary>
        string refundHover, retryHover;
        /// <summary>
        /// Not a tab stop, and it exposes itself to accessibility tools as a table named "Live
        /// activity".
        /// </summary>
        public DashboardRows(ListView requests, ImageList images)
        {
            source = requests;
            photos = images;
            TabStop = false;
            AccessibleRole = AccessibleRole.Table;
            AccessibleName = "Live activity";
        }
        /// <summary>
        /// Done shows the refunded amount, Pending shows progress text, and otherwise a clickable
        /// "Refund" button is drawn.
        /// </summary>
        public sealed class RefundInfo { public int Amount; public bool Pending, Done; }
        /// <summary>
        /// The retry button is clickable only when Enabled is true and Pending is false.
        /// </summary>
        public sealed class RetryInfo { public bool Enabled, Pending; }
        /// <summary>
        /// Re-clamps scroll first because the filtered row count may have shrunk. It then sets the
        /// accessible description to the first 20 filtered rows, each as "viewer · provider ·
        /// effect · source · state", joined by semicolons.
        /// </summary>
        public void RefreshRows()
        {
            ScrollTo(scroll);
            AccessibleDescription = string.Join("; ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(Rows(), 20), delegate(ListViewItem item){
                return Cell(item,1) + " · " + ProviderName(ProviderKey(item)) + " · " + EffectLabel(item) + " · " + SourceText(Cell(item,4)) + " · " + Cell(item,5);
            })));
            Invalidate();
        }
        // Classify the already-formatted source text that feeds the Source column.
        public static int SourceKind(string platform)
        {
            platform = platform ?? "";
            if (platform.StartsWith("Local test", StringComparison.OrdinalIgnoreCase)) return 3;
            if (platform.StartsWith("TikTok", StringComparison.OrdinalIgnoreCase)) return 1;
            return 2;
        }
        /// <summary>
        /// Kind 2 shows "Twitch" only for an exact case-insensitive "Twitch" and "Web" for anything
        /// else; TikTok text passes through unchanged.
        /// </summary>
        public static string SourceText(string platform)
        {
            int kind = SourceKind(platform);
            if (kind == 3) return "Local test";
            if (kind == 1) return platform;
            return string.Equals(platform, "Twitch", StringComparison.OrdinalIgnoreCase) ? "Twitch" : "Web";
        }
        // The authoritative rows, filtered by the chosen source. Recomputed on
        // demand so no parallel list can get out of step.
        List<ListViewItem> Rows()
        {
            // Walks every ListView item on each call; filter 0 keeps every item.
            var all = new List<ListViewItem>(source.Items.Count);
            foreach (ListViewItem item in source.Items)
                if (sourceFilter == 0 || SourceKind(Cell(item, 4)) == sourceFilter) all.Add(item);
            return all;
        }
        /// <summary>
        /// Space below the header for rows, never negative.
        /// </summary>
        int ViewHeight { get { return Math.Max(0, Height - RowsTop); } }
        /// <summary>
        /// n rows take n pitches minus the gap after the last row; three wide rows give 3 * 54 - 6
        /// = 156 px.
        /// </summary>
        int ContentHeight
        {
            get
            {
                int count = Rows().Count;
                return count == 0 ? 0 : count * Pitch - (Pitch - Row);
            }
        }
        /// <summary>
        /// The largest allowed scroll is content minus view, floored at 0; with content 156 and
        /// view 100 the range is 0 to 56. It repaints only when the clamped value actually changes.
        /// </summary>
        void ScrollTo(int value)
        {
            int content = ContentHeight;
            int next = Math.Max(0, Math.Min(Math.Max(0, content - ViewHeight), value));
            if (next != scroll) { scroll = next; Invalidate(); }
        }
        /// <summary>
        /// A 6 px thumb at the right edge. Its height is the visible fraction of the track, at
        /// least 28 px, and its position follows scroll over the maximum scroll. With view 200 and
        /// content 800, h = 50, and at scroll 300 of 600, y = 26 + 150 * 0.5 = 101. It is empty
        /// when nothing overflows, which the mouse code treats as no scrollbar.
        /// </summary>
        Rectangle Thumb(int content)
        {
            if (content <= ViewHeight) return Rectangle.Empty;
            int trackHeight = ViewHeight;
            int h = Math.Max(28, (int)(trackHeight * (float)ViewHeight / content));
            int y = RowsTop + (int)((trackHeight - h) * (scroll / (float)Math.Max(1, content - ViewHeight)));
            return new Rectangle(Width - 6, y, 6, h);
        }
        /// <summary>
        /// Resizing changes ViewHeight and possibly row height, so the scroll offset is re-clamped.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); ScrollTo(scroll); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Each 120-unit wheel notch moves one row pitch; a positive Delta (wheel up) lowers
            // scroll.
            ScrollTo(scroll - e.Delta / 120 * Pitch);
            base.OnMouseWheel(e);
        }
        /// <summary>
        /// Only left clicks inside the 12 px strip around the thumb column count. A click on the
        /// thumb, or up to 6 px left of it at thumb height, starts a drag and captures the mouse. A
        /// click elsewhere on the track pages one view height toward the click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int content = ContentHeight;
            Rectangle thumb = Thumb(content);
            if (thumb.IsEmpty || e.Button != MouseButtons.Left) return;
            Rectangle track = new Rectangle(thumb.X - 6, RowsTop, thumb.Width + 6, ViewHeight);
            if (!track.Contains(e.Location)) return;
            // Be generous to the left of the thumb so the draggable handle is an
            // easier target.
            if (thumb.Contains(e.Location) || (e.X >= thumb.X - 6 && e.Y >= thumb.Y && e.Y < thumb.Bottom))
            { dragging = true; dragStart = e.Y; dragOffset = scroll; Capture = true; }
            else ScrollTo(scroll + (e.Y < thumb.Y ? -ViewHeight : ViewHeight));
        }
        /// <summary>
        /// When not dragging, hover state and cursor are updated only when the hovered button
        /// changes, so ordinary moves don't repaint. During a drag, the mouse offset is scaled by
        /// scrollable content over free track space. With content 800, view 200 and thumb 50, the
        /// range is 150, so a 30 px drag moves scroll by 30 * 600 / 150 = 120.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging)
            {
                string refund = RefundAt(e.Location), retry = RetryAt(e.Location);
                if (refund != refundHover || retry != retryHover)
                {
                    refundHover = refund; retryHover = retry;
                    Cursor = refund != null || retry != null ? Cursors.Hand : Cursors.Default;
                    Invalidate();
                }
                return;
            }
            int content = ContentHeight;
            Rectangle thumb = Thumb(content);
            int range = Math.Max(1, ViewHeight - thumb.Height);
            ScrollTo(dragOffset + (int)((e.Y - dragStart) * (content - ViewHeight) / (float)range));
        }
        /// <summary>
        /// The drag ends and capture is released first. A release that ended a drag, or any button
        /// other than left, triggers no action. Retry is tested before refund, so one click raises
        /// at most one event.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            bool wasDragging = dragging;
            dragging = false;
            Capture = false;
            if (wasDragging || e.Button != MouseButtons.Left) return;
            string retry = RetryAt(e.Location);
            if (retry != null && RetryClicked != null) { RetryClicked(retry); return; }
            string refund = RefundAt(e.Location);
            if (refund != null && RefundClicked != null) RefundClicked(refund);
        }
        /// <summary>
        /// Clears any hover highlight and hand cursor once the mouse leaves the control.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (refundHover != null || retryHover != null)
            {
                refundHover = retryHover = null;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }
        /// <summary>
        /// Circular 26 px avatars, cached per ImageList key. The image is stretched over the square
        /// through a texture brush and filled into an ellipse. A missing key or a drawing failure
        /// returns null, and null is not cached, so later paints try again.
        /// </summary>
        Bitmap Avatar(string key)
        {
            Bitmap avatar;
            if (avatars.TryGetValue(key, out avatar)) return avatar;
            avatar = null;
            try
            {
                if (photos != null && photos.Images.ContainsKey(key))
                    using (Image image = photos.Images[key])
                    {
                        avatar = new Bitmap(26, 26, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        using (Graphics g = Graphics.FromImage(avatar))
                        using (GraphicsPath circle = new GraphicsPath()) { RalmevelUi.Smooth(g);circle.AddEllipse(0, 0, 26, 26);
                        using (TextureBrush brush = new TextureBrush(image, WrapMode.Clamp)) { brush.ScaleTransform(26f / image.Width, 26f / image.Height); g.FillPath(brush, circle); } }
                    }
            }
            catch (Exception) { if (avatar != null) avatar.Dispose(); avatar = null; }
            // Only successfully built bitmaps enter the cache; Dispose releases them.
            if (avatar != null) avatars[key] = avatar;
            return avatar;
        }
        /// <summary>
        /// Classifies free-form state text by substrings of its uppercase form, in order, and the
        /// first match wins. So "REFUND_FAILED" becomes Failed because failure is checked before
        /// cancel. "PENDING" contains "ENDING" and is excluded from Running so it reaches Queued.
        /// Unmatched states are humanized, for example "ON_HOLD" becomes "On hold" with neutral
        /// colors.
        /// </summary>
        public static void StatusStyle(string state, out string label, out Color ink, out Color fill)
        {
            string value = (state ?? "").ToUpperInvariant();
            if (value.Contains("COMPLET") || value.Contains("SUCCESS") || value.Contains("FINISH") || value.Contains("DELIVER"))
            { label = "Done"; ink = RalmevelUi.SelectText; fill = RalmevelUi.SelectFill; return; }
            if (value.Contains("ACTIVE") || value.Contains("RUN") || value.Contains("EXECUT") || value.Contains("START") || (value.Contains("ENDING") && !value.Contains("PENDING")))
            { label = "Running"; ink = RalmevelUi.Info; fill = RalmevelUi.InfoFill; return; }
            if (value.Contains("QUEUE") || value.Contains("PENDING") || value.Contains("ADMIT") || value.Contains("ACCEPT") || value.Contains("RECEIV") || value.Contains("HELD"))
            { label = "Queued"; ink = RalmevelUi.Yellow; fill = RalmevelUi.YellowChip; return; }
            if (value.Contains("FAIL") || value.Contains("ERROR") || value.Contains("REJECT") || value.Contains("BLOCK") || value.Contains("UNSUPPORTED"))
            { label = "Failed"; ink = RalmevelUi.CoralText; fill = RalmevelUi.DangerFill; return; }
            if (value.Contains("CANCEL") || value.Contains("REFUND"))
            { label = "Cancelled"; ink = RalmevelUi.Soft; fill = RalmevelUi.Edge; return; }
            string humanized = (state ?? "").Replace('_', ' ').ToLowerInvariant();
            label = humanized.Length == 0 ? "" : char.ToUpperInvariant(humanized[0]) + humanized.Substring(1);
            ink = RalmevelUi.Soft; fill = RalmevelUi.Edge;
        }
        /// <summary>
        /// Lays out columns for the current width, draws the headers, then only the rows inside the
        /// viewport, and rebuilds the hit lists. The scrollbar thumb is drawn last.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            int pitch = Pitch, rowH = Row;
            bool compactRows = CompactRows;
            int lineH = compactRows ? 38 : rowH;
            List<ListViewItem> rows = Rows();
            int content = rows.Count == 0 ? 0 : rows.Count * pitch - (pitch - rowH);
            bool overflow = content > ViewHeight;
            // Reserves 12 px for the scrollbar when the rows overflow.
            int viewport = Width - (overflow ? 12 : 0);
            int pad = 10, gap = 10;
            int timeW = 72, sourceW = 104, statusW = 92;
            var refunds = new RefundInfo[rows.Count];
            var retries = new RetryInfo[rows.Count];
            bool hasRefunds = false, hasRetries = false;
            // Refund and Retry are queried for every filtered row, not just visible ones, because
            // whether any row has them sets the action column width for all rows.
            for (int i = 0; i < rows.Count; i++)
            {
                refunds[i] = Refund == null ? null : Refund(rows[i].ToolTipText);
                retries[i] = Retry == null ? null : Retry(rows[i].ToolTipText);
                hasRefunds |= refunds[i] != null;
                hasRetries |= retries[i] != null;
            }
            bool hasActions = hasRefunds || hasRetries;
            int retryW = hasRetries ? 78 : 0, actionW = hasRefunds ? 100 : 0;
            int actionsW = retryW + actionW + (hasRefunds && hasRetries ? 6 : 0);
            // Time needs at least 740 px and Source at least 570 px after padding and actions. At
            // width 800 with no actions, 780 remains and both show; at 700, only Source shows.
            bool showTime = viewport - pad * 2 - actionsW >= 740;
            bool showSource = viewport - pad * 2 - actionsW >= 570;
            if (!showTime) timeW = 0;
            if (!showSource) sourceW = 0;
            int sections = 2 + (showTime ? 1 : 0) + (showSource ? 1 : 0) + (hasActions ? 1 : 0);
            int fixedW = timeW + sourceW + statusW + actionsW + gap * sections;
            // What remains after the fixed columns and gaps is split 44% viewer and 56% effect,
            // and is never less than 60. At width 800 with no actions: fixed = 72 + 104 + 92 + 40
            // = 308, remaining = 472, viewer = 207, effect = 265.
            int remaining = Math.Max(60, viewport - pad * 2 - fixedW);
            int viewerW = (int)(remaining * 0.44f), effectW = remaining - viewerW;
            int timeX = pad, viewerX = timeX;
            if (showTime) viewerX += timeW + gap;
            int effectX = viewerX + viewerW + gap;
            int sourceX = effectX + effectW + gap;
            int statusX = sourceX;
            if (showSource) statusX += sourceW + gap;
            int actionsX = statusX + statusW + gap;
            // Compact layout puts viewer and effect across the full first line. The second line
            // holds the status chip at the left and actions at the right, with source between them
            // only if it gets at least 70 px; time is hidden.
            if (compactRows)
            {
                showTime = false;
                viewerX = pad;
                viewerW = (int)((viewport - pad * 2 - gap) * 0.44f);
                effectX = viewerX + viewerW + gap;
                effectW = viewport - pad - effectX;
                statusX = pad;
                actionsX = viewport - pad - actionsW;
                sourceX = statusX + statusW + gap;
                sourceW = Math.Max(0, actionsX - sourceX - gap);
                showSource = sourceW >= 70;
            }

            // Cleared before drawing so hits describe only this paint; with no rows they stay
            // empty and clicks do nothing.
            refundHits.Clear();
            retryHits.Clear();
            Font smallFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 11);
            if (showTime) RalmevelUi.Line(g, "TIME", smallFont, RalmevelUi.Muted, new Rectangle(timeX, 0, timeW, Header), .6f, false);
            RalmevelUi.Line(g, "VIEWER", smallFont, RalmevelUi.Muted, new Rectangle(viewerX, 0, viewerW, Header), .6f, false);
            RalmevelUi.Line(g, "EFFECT", smallFont, RalmevelUi.Muted, new Rectangle(effectX, 0, effectW, Header), .6f, false);
            if (showSource && !compactRows) RalmevelUi.Line(g, "SOURCE", smallFont, RalmevelUi.Muted, new Rectangle(sourceX, 0, sourceW, Header), .6f, false);
            if (!compactRows) RalmevelUi.Line(g, "STATUS", smallFont, RalmevelUi.Muted, new Rectangle(statusX, 0, statusW, Header), .6f, false);
            if (hasActions && !compactRows) RalmevelUi.Line(g, "ACTIONS", smallFont, RalmevelUi.Muted, new Rectangle(actionsX, 0, actionsW, Header), .6f, false);
            // Headers are still drawn above the empty-state frame.
            if (rows.Count == 0) { PaintEmpty(g); return; }

            GraphicsState state = g.Save();
            // Clips to the row area so a partly scrolled row doesn't draw over the header.
            g.SetClip(new Rectangle(0, RowsTop, Width, ViewHeight), CombineMode.Intersect);
            // Only rows meeting the viewport are drawn, plus one to cover a partly visible last
            // row. With pitch 54, scroll 100 and view 200, first = 1 and last = min(n - 1, 6).
            int first = Math.Max(0, scroll / pitch);
            int last = Math.Min(rows.Count - 1, (scroll + ViewHeight) / pitch + 1);
            Font viewerStrong = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13);
            Font effectFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13);
            Font sourceSmall = RalmevelUi.FontOf(RalmevelFace.BodySemi, 12.5f);
            Font pillFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12);
            Font avatarFont = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 12);
            for (int index = first; index <= last; index++)
            {
                ListViewItem item = rows[index];
                int y = RowsTop + index * pitch - scroll;
                string date = Cell(item, 0), viewer = Cell(item, 1), sourcePlatform = Cell(item, 4), state2 = Cell(item, 5);
                bool isTest = SourceKind(sourcePlatform) == 3;
                // Local test rows by the streamer are relabeled for display only; the cell text is
                // unchanged.
                if (isTest && (viewer == "Streamer (local test)" || viewer == "Streamer")) viewer = "You (test)";
                RalmevelUi.Fill(g, new Rectangle(0, y, viewport, rowH), 10, Color.FromArgb(27,31,42));
                if (showTime) RalmevelUi.Line(g, date, LogView.Mono, RalmevelUi.Muted, new Rectangle(timeX, y, timeW, rowH));
                // A RowsTop-sized (26 px) square, vertically centered in the first line; wide rows
                // give (48 - 26) / 2 = 11 px from the row top.
                Rectangle avatarBox = new Rectangle(viewerX, y + (lineH - RowsTop) / 2, RowsTop, RowsTop);
                if (isTest)
                {
                    using (SolidBrush fill = new SolidBrush(RalmevelUi.Green)) g.FillEllipse(fill, avatarBox);
                    Image ralmevel = RalmevelUi.LoadImage("ralmevel/ralmevel-avatar.png");
                    if (ralmevel != null) g.DrawImage(ralmevel, avatarBox);
                    else RalmevelUi.DrawRalmevelShape(g, new RectangleF(avatarBox.X + 3, avatarBox.Y + 3, 20, 20), false);
                }
                else
                {
                    Bitmap avatar = null;
                    string key = item.ImageKey;
                    // An empty key or "default" skips the cache and falls back to a colored circle
                    // with the viewer's initial.
                    if (!string.IsNullOrEmpty(key) && key != "default") avatar = Avatar(key);
                    if (avatar != null) g.DrawImage(avatar, avatarBox);
                    else
                    {
                        using (SolidBrush fill = new SolidBrush(RalmevelUi.AvatarColor(viewer)))
                            g.FillEllipse(fill, avatarBox);
                        string initial = viewer.Length == 0 ? "?" : viewer.Substring(0, 1).ToUpperInvariant();
                        RalmevelUi.Line(g, initial, avatarFont, RalmevelUi.Ink, avatarBox, 0, false, true);
                    }
                }
                // Text starts 34 px right of the avatar's left edge, and moves another 22 px when
                // a provider icon is drawn.
                int viewerTextX = viewerX + 34;
                Image providerIcon = isTest ? null : ProviderIcon(ProviderKey(item));
                if (providerIcon != null)
                {
                    g.DrawImageUnscaled(providerIcon, viewerTextX, y + (lineH - 16) / 2);
                    viewerTextX += 16 + 6;
                }
                RalmevelUi.Line(g, viewer, viewerStrong, RalmevelUi.Cream, new Rectangle(viewerTextX, y, Math.Max(10, viewerX + viewerW - viewerTextX), lineH));
                string eventLabel = EffectLabel(item);
                Image effectIcon = EffectIcon == null ? null : EffectIcon(IconIdentity(item));
                int eventX = effectX;
                // The effect icon is drawn only when the column is at least 96 px wide; the text
                // then moves right by 38 px.
                if (effectIcon != null && effectW >= 96)
                {
                    g.DrawImage(EffectArt.Sized(effectIcon, 30), new Rectangle(effectX, y + (lineH - 30) / 2, 30, 30));
                    eventX += 38;
                }
                int eventWidth = Math.Max(10, effectX + effectW - eventX);
                // Keep the quantity visible independently from the queue's localized name.
                EffectPresentation effectPresentation = item.Tag as EffectPresentation;
                // The name is truncated into its own width and the marker is placed right after
                // the name's measured width, so a long name can't push "×n" out. For example, with
                // eventWidth 200 and a 24 px marker, markerWidth is 26, the name gets 174, and a
                // name measuring 90 puts the marker at eventX + 90.
                if (effectPresentation != null && effectPresentation.Quantity > 1)
                {
                    string marker = " ×" + effectPresentation.Quantity.ToString(CultureInfo.InvariantCulture);
                    int markerWidth = Math.Min(eventWidth, RalmevelUi.Width(marker, effectFont) + 2);
                    int nameWidth = Math.Max(0, eventWidth - markerWidth);
                    if (nameWidth > 0) RalmevelUi.Line(g, effectPresentation.Name, effectFont, RalmevelUi.Cream,
                        new Rectangle(eventX, y, nameWidth, lineH));
                    int markerX = eventX + Math.Min(nameWidth, RalmevelUi.Width(effectPresentation.Name, effectFont));
                    RalmevelUi.Line(g, marker, effectFont, RalmevelUi.Cream, new Rectangle(markerX, y, markerWidth, lineH));
                }
                else RalmevelUi.Line(g, eventLabel, effectFont, RalmevelUi.Cream, new Rectangle(eventX, y, eventWidth, lineH));
                // In compact rows, source text sits on the second line, 43 px below the row top.
                if (showSource) RalmevelUi.Line(g, SourceText(sourcePlatform), sourceSmall, Color.FromArgb(207,213,225), new Rectangle(sourceX, compactRows ? y + 43 : y, sourceW, compactRows ? 30 : rowH));
                RefundInfo refund = refunds[index];
                RetryInfo retry = retries[index];
                if (retry != null)
                {
                    Rectangle retryBox = new Rectangle(actionsX, compactRows ? y + 43 : y + (rowH - 30)/2, retryW, 30);
                    // Hover highlighting applies only to enabled retry buttons.
                    bool hover = retry.Enabled && retryHover == item.ToolTipText;
                    RalmevelUi.Fill(g, retryBox, 8, hover ? RalmevelUi.ButtonHover : RalmevelUi.ButtonFill);
                    RalmevelUi.Stroke(g, RectangleF.Inflate(retryBox, -.5f,-.5f), 7.5f, hover ? RalmevelUi.Green : RalmevelUi.ButtonLine);
                    RalmevelUi.Line(g, retry.Pending ? "Retrying…" : "Retry", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12), retry.Enabled ? (hover ? RalmevelUi.Green : RalmevelUi.Cream) : RalmevelUi.Muted, retryBox, 0, false, true);
                    // Hits are registered only for clickable buttons on rows overlapping the
                    // viewport, clipped to it so a half-scrolled button can't be clicked through
                    // the header.
                    if (retry.Enabled && !retry.Pending && y + Row > RowsTop && y < RowsTop + ViewHeight)
                        retryHits.Add(new KeyValuePair<Rectangle,string>(Rectangle.Intersect(retryBox, new Rectangle(0,RowsTop,Width,ViewHeight)), item.ToolTipText));
                }
                if (refund != null)
                {
                    // The refund button sits right of the retry column whenever any row has a
                    // retry, so refund buttons line up even on rows without one.
                    Rectangle actionBox = new Rectangle(actionsX + (hasRetries ? retryW + 6 : 0), compactRows ? y + 43 : y + (rowH - 30)/2, actionW, 30);
                    Font buttonFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12);
                    if (refund.Done)
                        RalmevelUi.Line(g, "Refunded " + refund.Amount, buttonFont, RalmevelUi.Soft, actionBox, 0, false, true);
                    else if (refund.Pending)
                        RalmevelUi.Line(g, "Refunding…", buttonFont, RalmevelUi.Muted, actionBox, 0, false, true);
                    else
                    {
                        bool hover = refundHover == item.ToolTipText;
                        RalmevelUi.Fill(g, actionBox, 8, hover ? RalmevelUi.ButtonHover : RalmevelUi.ButtonFill);
                        RalmevelUi.Stroke(g, RectangleF.Inflate(actionBox,-.5f,-.5f), 7.5f, hover ? RalmevelUi.Yellow : RalmevelUi.ButtonLine);
                        RalmevelUi.Line(g, "Refund " + refund.Amount, buttonFont, hover ? RalmevelUi.Yellow : RalmevelUi.Cream, actionBox, 0, false, true);
                        // Done or pending refunds are drawn as text and register no hit.
                        if (y + Row > RowsTop && y < RowsTop + ViewHeight)
                            refundHits.Add(new KeyValuePair<Rectangle,string>(Rectangle.Intersect(actionBox, new Rectangle(0,RowsTop,Width,ViewHeight)), item.ToolTipText));
                    }
                }
                // An empty state cell draws no chip.
                if (state2.Length > 0)
                {
                    string label; Color ink, fill; StatusStyle(state2, out label, out ink, out fill);
                    // Chip width is the label width plus 16 px of padding, capped at the status
                    // column width.
                    int chipW = Math.Min(statusW, RalmevelUi.Width(label, pillFont) + 16);
                    Rectangle chipBox = new Rectangle(statusX, compactRows ? y + 46 : y + (rowH - 24)/2, chipW, 24);
                    RalmevelUi.Fill(g, chipBox, 6, fill);
                    RalmevelUi.Line(g, label, pillFont, ink, chipBox, 0, false, true);
                }
            }
            // Restores the unclipped state saved before the rows were drawn.
            g.Restore(state);
            Rectangle thumb = Thumb(content);
            if (!thumb.IsEmpty) RalmevelUi.Fill(g, thumb, 3, RalmevelUi.Gray);
        }
        /// <summary>
        /// Missing subitems or null text give "", so callers never see null.
        /// </summary>
        static string Cell(ListViewItem item, int index) { return index < item.SubItems.Count ? item.SubItems[index].Text ?? "" : ""; }
        /// <summary>
        /// Drawn when the filtered list is empty. The message depends on whether the ListView has
        /// no items at all or they were all filtered out.
        /// </summary>
        void PaintEmpty(Graphics g)
        {
            // A dashed rounded frame makes an empty grid read as intentional, and the
            // copy changes when a filter (not the absence of traffic) caused it.
            RectangleF frame = new RectangleF(0.5f, RowsTop + .5f, Width - 1, Math.Max(10, Height - RowsTop - 1));
            using (GraphicsPath path = RalmevelUi.Round(frame, 12)) using (Pen pen = new Pen(RalmevelUi.ButtonLine, 1f){DashStyle=DashStyle.Dash}) g.DrawPath(pen, path);
            Font title = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 15), body = RalmevelUi.FontOf(RalmevelFace.BodySemi, 13);
            string hint = source.Items.Count == 0
                ? "Viewer requests, TikTok gifts and local tests show up here."
                : "Nothing from this source yet. Choose All to see every request.";
            // The hint wraps to 360 px, or to the width minus 48 when that is narrower.
            List<string> lines = RalmevelUi.Wrap(hint, body, Math.Min(360, Width - 48), 0, 3);
            // Block height is a RowsTop-high title area plus one Header-high line per wrapped
            // line, centered in the space below the header.
            int blockH = RowsTop + lines.Count * Header;
            int top = RowsTop + (Height - RowsTop - blockH) / 2;
            RalmevelUi.Line(g, source.Items.Count == 0 ? "No requests yet" : "No matching requests", title, RalmevelUi.Cream, new Rectangle(0, top, Width, 20), 0, false, true);
            for (int i = 0; i < lines.Count; i++) RalmevelUi.Line(g, lines[i], body, RalmevelUi.Muted, new Rectangle(0, top + RowsTop + i * Header, Width, Header), 0, false, true);
        }
        /// <summary>
        /// Releases the cached avatar bitmaps; the static provider icons are shared and are not
        /// disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Bitmap avatar in avatars.Values) if (avatar != null) avatar.Dispose();
                avatars.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
