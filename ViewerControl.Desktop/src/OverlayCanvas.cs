/*
 * Renders a scaled live preview of an overlay design inside a phone-shaped portrait frame or a
 * 16:9 landscape frame, and lets the user drag placed elements to reposition them. The preview
 * shows a backdrop scene, a paged gift-to-effect board, goal cards and sample alert lanes. OnPaint
 * fits the frame to the control and draws everything in a fixed 1080×1920 or 1920×1080 logical
 * space. While drawing, it records each placed element's on-screen rectangle as a drag target, and
 * the mouse handlers hit-test those rectangles and write percentage x/y values straight back into
 * the element's design dictionary. A 250 ms timer drives repaints once per second and portrait
 * page cycling, while gift artwork loads on a pool thread and is handed back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    internal sealed class OverlayCanvas : Control
    {
        /// <summary>
        /// The design being previewed, read through OverlayDesign groups such as "style",
        /// "giftBoard", "tiktok", "timed", "instant" and the "goals" rows. While it is null the
        /// control paints only its background and the timer does nothing. Drags write into the
        /// nested dictionaries in place.
        /// </summary>
        internal Dictionary<string, object> Design;
        /// <summary>
        /// Selects the 1080×1920 phone layout with the gift board, goals and gift lane; landscape
        /// uses 1920×1080 and draws only the timed and instant lanes.
        /// </summary>
        internal bool Portrait;
        /// <summary>
        /// When true, the portrait board advances one page every "pageSeconds" of the giftBoard
        /// group and its progress bar drains; when false the bar stays full.
        /// </summary>
        internal bool AutoCycle = true;
        /// <summary>
        /// Raised on mouse up after a drag, once the dragged element's "x" and "y" entries have
        /// been updated.
        /// </summary>
        internal event EventHandler Moved;
        internal event EventHandler PageChanged;

        /// <summary>
        /// Sample gift id/name pairs, and on the next line sample effect id/name pairs, shown in
        /// board tiles when no mappings are set; the gift ids are also queued on every image load.
        /// Both are indexed by item index modulo 4, so each needs at least four rows.
        /// </summary>
        static readonly string[][] ExampleGifts = { new[] { "5655", "Rose" }, new[] { "6064", "GG" }, new[] { "5827", "Ice Cream Cone" }, new[] { "5269", "TikTok" } };
        static readonly string[][] ExampleEffects = { new[] { "tp_bottle_milk", "Bottle of Milk" }, new[] { "tp_upgrade_sword", "Upgrade Sword" }, new[] { "tp_give_rupees", "Give Rupees" }, new[] { "tp_invincible", "Invincible" } };
        static readonly Color Aqua = Color.FromArgb(37, 244, 238), Rose = Color.FromArgb(254, 44, 85), DarkInk = Color.FromArgb(12, 26, 18);
        static readonly StringFormat Typo = CreateFormat(), TypoCenter = CreateFormat(true);
        /// <summary>
        /// Ticks four times a second, but the handler repaints only when the whole elapsed second
        /// changes, so the countdown updates each second without redrawing on every tick.
        /// </summary>
        readonly Timer clock = new Timer { Interval = 250 };
        /// <summary>
        /// Screen-space rectangles of every element drawn in the last paint, each paired with the
        /// design dictionary it came from. Cleared and rebuilt in drawing order on every paint, so
        /// later entries lie on top.
        /// </summary>
        readonly List<Tuple<RectangleF, Dictionary<string, object>>> dragTargets = new List<Tuple<RectangleF, Dictionary<string, object>>>();
        /// <summary>
        /// Gift-to-effect rows shown on the board; an empty list makes the board show 24 sample
        /// tiles.
        /// </summary>
        List<Dictionary<string, object>> mappings = new List<Dictionary<string, object>>();
        /// <summary>
        /// Gift artwork keyed by numeric gift id, holding 128×128 bitmaps owned by this control and
        /// disposed on replacement or disposal.
        /// </summary>
        readonly Dictionary<string, Image> gifts = new Dictionary<string, Image>();
        /// <summary>
        /// generation is incremented per image load and on disposal so stale background results can
        /// be recognised; page is the zero-based board page; hoverIndex indexes dragTargets under
        /// the pointer or is -1; lastSecond is the last whole second since born that triggered a
        /// repaint.
        /// </summary>
        int generation, page, hoverIndex = -1, lastSecond = -1;
        bool previewActive = true;
        /// <summary>
        /// pageStarted marks when the current page was shown and drives auto-cycling and the page
        /// progress bar; born is the construction time behind the once-per-second repaint and the
        /// sample countdown.
        /// </summary>
        DateTime pageStarted = DateTime.UtcNow, born = DateTime.UtcNow;
        /// <summary>
        /// The frame rectangle in control pixels from the last paint, rounded to whole pixels;
        /// Target and the drag math convert between it and logical coordinates.
        /// </summary>
        RectangleF canvas;
        /// <summary>
        /// The design dictionary being dragged, or null; compared by reference to find its drag
        /// target for the highlight.
        /// </summary>
        Dictionary<string, object> dragging;
        /// <summary>
        /// Pointer position relative to the grabbed element's top-left, so the element does not
        /// jump under the cursor when the drag starts.
        /// </summary>
        PointF offset;
        /// <summary>
        /// The element's on-screen size at press time, used to work out the free space that the
        /// percentage position spans.
        /// </summary>
        SizeF draggedSize;

        internal OverlayCanvas()
        {
            // Custom double-buffered painting with a full repaint on resize, since every layout
            // value depends on the control size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = RalmevelUi.Card;
            TabStop = true;
            clock.Tick += delegate
            {
                // Nothing is animated while the preview is paused, hidden or has no design.
                if (!previewActive || !Visible || Design == null) return;
                // Auto-cycling applies only to the portrait board; the 20-second default is used
                // when "pageSeconds" is missing.
                if (Portrait && AutoCycle && (DateTime.UtcNow - pageStarted).TotalSeconds >= OverlayDesign.Number(OverlayDesign.Group(Design, "giftBoard"), "pageSeconds", 20)) StepPage(1);
                int second = (int)(DateTime.UtcNow - born).TotalSeconds;
                // Skipped during a drag because OnMouseMove already invalidates on each movement.
                if (second != lastSecond && dragging == null) { lastSecond = second; Invalidate(); }
            };
            clock.Start();
        }

        internal void SetPreviewActive(bool active)
        {
            // Keeps the flag even while hidden, so OnVisibleChanged can restart the timer once the
            // control shows again.
            previewActive = active;
            if (active && Visible) clock.Start(); else clock.Stop();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Re-applies the stored flag so the timer stops while hidden and resumes when visible
            // and active.
            SetPreviewActive(previewActive);
        }

        /// <summary>
        /// Builds the typographic formats used for all measuring and drawing: text stays on one
        /// line and ends in an ellipsis when its rectangle is too narrow. Trailing spaces are
        /// measured, so a leading-space suffix like " ×20" keeps its gap when widths are added up.
        /// </summary>
        static StringFormat CreateFormat(bool center = false)
        {
            var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            if (center) format.Alignment = StringAlignment.Center;
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            format.Trimming = StringTrimming.EllipsisCharacter;
            return format;
        }

        internal int PageIndex { get { return page; } }
        internal int MappingCount { get { return mappings.Count; } }
        /// <summary>
        /// Replaces the board rows, with null becoming an empty list. It then returns to the first
        /// page, restarts the page timer, starts loading artwork for the new gift ids, repaints and
        /// raises PageChanged.
        /// </summary>
        internal void SetMappings(List<Dictionary<string, object>> rows)
        {
            mappings = rows ?? new List<Dictionary<string, object>>();
            page = 0;
            pageStarted = DateTime.UtcNow;
            LoadGiftImages();
            Invalidate();
            RaisePage();
        }
        /// <summary>
        /// With no mappings the board shows 24 sample tiles cycling through ExampleGifts and
        /// ExampleEffects.
        /// </summary>
        int ItemCount { get { return mappings.Count > 0 ? mappings.Count : 24; } }
        int Slots
        {
            get
            {
                var cfg = OverlayDesign.Group(Design, "giftBoard");
                // rows × columns with defaults 2 and 4, never below 1 so the page math cannot
                // divide by zero.
                return Math.Max(1, (int)(OverlayDesign.Number(cfg, "rows", 2) * OverlayDesign.Number(cfg, "columns", 4)));
            }
        }
        /// <summary>
        /// Ceiling division of items by slots: 24 sample items with 2×4 slots gives (24 + 7) / 8 =
        /// 3 pages. One page is reported while no design is set.
        /// </summary>
        internal int PageCount { get { return Design != null ? Math.Max(1, (ItemCount + Slots - 1) / Slots) : 1; } }

        void RaisePage()
        {
            // Copies the delegate before testing it for null, so the call uses the handler list
            // seen at the test.
            var handler = PageChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Reads gift artwork from disk on a pool thread and merges it into the cache on the UI
        /// thread.
        /// </summary>
        void LoadGiftImages()
        {
            // Takes ids from the mappings plus the sample gifts and keeps only ids that are all
            // digits, non-empty, under 30 characters and not cached yet. Duplicates are dropped
            // and at most 500 ids are loaded per call. Each id becomes a file name under the
            // "tiktok-gift-images" folder beside the executable.
            var ids = mappings.Select(m => OverlayDesign.Text(m, "giftId", "")).Concat(ExampleGifts.Select(x => x[0])).Where(id => id.Length > 0 && id.Length < 30 && id.All(char.IsDigit) && !gifts.ContainsKey(id)).Distinct().Take(500).ToArray();
            // Each call claims a new generation; a callback whose generation no longer matches
            // discards its images, so only the latest load updates the cache.
            int current = ++generation;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                var loaded = new Dictionary<string, Image>();
                // Missing, unreadable or invalid files are skipped; each image is copied into a
                // 128×128 bitmap inside a using block, so the file-backed source is released.
                foreach (var id in ids)
                    try { using (var raw = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiktok-gift-images", id + ".png"))) loaded[id] = new Bitmap(raw, 128, 128); }
                    catch (IOException) { } catch (ArgumentException) { } catch (OutOfMemoryException) { }
                // A disposed control, or one without a window handle, cannot accept BeginInvoke,
                // so the freshly loaded bitmaps are disposed here instead.
                if (IsDisposed || !IsHandleCreated) { foreach (var image in loaded.Values) image.Dispose(); return; }
                // BeginInvoke throws InvalidOperationException if the handle goes away between the
                // check and the call; the loaded images are then disposed.
                try
                {
                    // The cache is only changed on the UI thread, where OnPaint reads it.
                    BeginInvoke((Action)(() =>
                    {
                        if (IsDisposed || current != generation) { foreach (var image in loaded.Values) image.Dispose(); return; }
                        foreach (var pair in loaded)
                        {
                            // Any image already cached under the same id is disposed before its
                            // entry is overwritten, since the cache owns its bitmaps.
                            Image old; if (gifts.TryGetValue(pair.Key, out old)) old.Dispose();
                            gifts[pair.Key] = pair.Value;
                        }
                        Invalidate();
                    }));
                }
                catch (InvalidOperationException) { foreach (var image in loaded.Values) image.Dispose(); }
            });
        }
        internal void StepPage(int delta)
        {
            // Wraps in both directions: with 3 pages, stepping back from page 0 gives ((0 − 1) % 3
            // + 3) % 3 = 2, and stepping forward from 2 gives 0. Restarts the page timer so
            // auto-cycling counts from this step.
            int count = PageCount; page = ((page + delta) % count + count) % count; pageStarted = DateTime.UtcNow; Invalidate(); RaisePage();
        }

        Dictionary<string, object> Style { get { return OverlayDesign.Group(Design, "style"); } }
        Color Ink { get { return OverlayDesign.ColorOf(Style, "textColor", RalmevelUi.Cream); } }
        Color Accent { get { return OverlayDesign.ColorOf(Style, "accentColor", RalmevelUi.Green); } }
        Color Fill { get { return OverlayDesign.ColorOf(Style, "backgroundColor", RalmevelUi.Card); } }
        /// <summary>
        /// Opacity is a percentage mapped to 0–255 and clamped; the default 90 gives
        /// Math.Round(229.5) = 230.
        /// </summary>
        int Alpha { get { return Math.Max(0, Math.Min(255, (int)Math.Round(255 * OverlayDesign.Number(Style, "opacity", 90) / 100))); } }
        /// <summary>
        /// Below 15 % opacity the preview turns see-through: surfaces lose shadows, glare and
        /// borders, and pill and badge backgrounds are skipped. Write also adds a dark shadow under
        /// text to keep it readable.
        /// </summary>
        bool SeeThrough { get { return OverlayDesign.Number(Style, "opacity", 90) < 15; } }
        /// <summary>
        /// Corner radius is clamped to 0–40. Scale on the next line is a percentage clamped to
        /// 0.5–2.0, so a "scale" of 250 renders at 2×.
        /// </summary>
        float Radius { get { return (float)Math.Max(0, Math.Min(40, OverlayDesign.Number(Style, "roundness", 16))); } }
        float StyleScale { get { return (float)Math.Max(0.5, Math.Min(2, OverlayDesign.Number(Style, "scale", 100) / 100)); } }
        float LogicalWidth { get { return Portrait ? 1080 : 1920; } }
        float LogicalHeight { get { return Portrait ? 1920 : 1080; } }
        bool Shows(string key) { return OverlayDesign.Flag(Style, key); }

        /// <summary>
        /// Keeps the colour's RGB and replaces its alpha, clamped to 0–255.
        /// </summary>
        static Color Fade(Color color, int alpha) { return Color.FromArgb(Math.Max(0, Math.Min(255, alpha)), color.R, color.G, color.B); }

        static float Measure(Graphics g, string text, Font font)
        {
            // Uses the same typographic format as drawing, so measured and drawn widths agree;
            // empty text measures 0.
            return string.IsNullOrEmpty(text) ? 0 : g.MeasureString(text, font, PointF.Empty, Typo).Width;
        }
        void Write(Graphics g, string text, Font font, Color color, float x, float y, float width)
        {
            // Rectangles 2 px wide or less are skipped because nothing legible fits.
            if (string.IsNullOrEmpty(text) || width <= 2) return;
            // The box is 1.45 × the font size tall so one line with descenders fits; overlong text
            // ends in an ellipsis within width.
            var rect = new RectangleF(x, y, width, font.Size * 1.45f);
            // The shadow's opacity follows the text colour's alpha, capped at 210, and it is
            // shifted down by 8 % of the font size plus 1 px.
            if (SeeThrough) using (var shadow = new SolidBrush(Color.FromArgb(Math.Min(210, (int)color.A), 0, 0, 0)))
                {
                    var moved = rect; moved.Offset(0, font.Size * 0.08f + 1f);
                    g.DrawString(text, font, shadow, moved, Typo);
                }
            using (var brush = new SolidBrush(color)) g.DrawString(text, font, brush, rect, Typo);
        }
        void WriteCentered(Graphics g, string text, Font font, Color color, float center, float y, float maxWidth)
        {
            // Measured width plus 2 px of slack, capped at maxWidth, then centred on center.
            float width = Math.Min(maxWidth, Measure(g, text, font) + 2f);
            Write(g, text, font, color, center - width / 2, y, width);
        }

        void Surface(Graphics g, RectangleF r, float radius, bool tiktok)
        {
            if (r.Width < 2 || r.Height < 2) return;
            // Radius cannot exceed half the shorter side, otherwise the rounded path would fold
            // over itself.
            radius = Math.Max(0, Math.Min(radius, Math.Min(r.Width, r.Height) / 2));
            // Three enlarged copies shifted downward, each filled at alpha 16, build a soft drop
            // shadow; skipped for see-through or nearly transparent surfaces.
            if (!SeeThrough && Alpha > 30) for (int i = 3; i >= 1; i--) using (var p = RalmevelUi.Round(new RectangleF(r.X - i, r.Y + i * 3, r.Width + i * 2, r.Height + i), radius + i)) using (var b = new SolidBrush(Color.FromArgb(16, 0, 0, 0))) g.FillPath(b, p);
            using (var path = RalmevelUi.Round(r, radius))
            {
                using (var fill = new SolidBrush(Color.FromArgb(Alpha, Fill))) g.FillPath(fill, path);
                if (SeeThrough) return;
                // The sheen and tints are clipped to the rounded path, and the earlier clip is
                // restored before the border is drawn.
                var state = g.Save(); g.SetClip(path, CombineMode.Intersect);
                // White sheen from the top, at 20/255 of Alpha there and fading to nothing at the
                // bottom.
                using (var glare = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Color.FromArgb(Alpha * 20 / 255, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical)) g.FillRectangle(glare, r);
                // Gift surfaces add a rose tint fading in from the left half and an aqua tint
                // growing toward the right edge.
                if (tiktok)
                {
                    using (var side = new LinearGradientBrush(new RectangleF(r.X - 1, r.Y, r.Width * .5f + 2, r.Height), Fade(Rose, Alpha * 40 / 255), Fade(Rose, 0), LinearGradientMode.Horizontal)) g.FillRectangle(side, r.X, r.Y, r.Width * .5f, r.Height);
                    using (var side = new LinearGradientBrush(new RectangleF(r.X + r.Width * .5f - 1, r.Y, r.Width * .5f + 2, r.Height), Fade(Aqua, 0), Fade(Aqua, Alpha * 26 / 255), LinearGradientMode.Horizontal)) g.FillRectangle(side, r.X + r.Width * .5f, r.Y, r.Width * .5f, r.Height);
                }
                g.Restore(state);
                // Border alpha is capped at 110 for gift surfaces (aqua) or 105 otherwise
                // (accent), and never exceeds the surface alpha.
                using (var edge = new Pen(tiktok ? Fade(Aqua, Math.Min(110, Alpha)) : Fade(Accent, Math.Min(105, Alpha)), 1.5f)) g.DrawPath(edge, path);
            }
        }

        /// <summary>
        /// Draws a round badge centred at cx, cy with diameter d: an outer bloom, a glass disc, a
        /// ring chosen by mode, then optional art of size artSize. mode "timer" draws a progress
        /// arc, "gift" a pair of offset rose and aqua rings, and any other value a plain accent
        /// ring.
        /// </summary>
        void Orb(Graphics g, float cx, float cy, float d, Image art, float artSize, string mode, float progress)
        {
            var rect = new RectangleF(cx - d / 2, cy - d / 2, d, d);
            var bloomColor = mode == "gift" ? Aqua : Accent;
            using (var path = new GraphicsPath())
            {
                // The bloom ellipse reaches 20 % of d beyond each side and fades from the bloom
                // colour to transparent.
                path.AddEllipse(RectangleF.Inflate(rect, d * .2f, d * .2f));
                using (var bloom = new PathGradientBrush(path) { CenterColor = Fade(bloomColor, SeeThrough ? 40 : 70), SurroundColors = new[] { Fade(bloomColor, 0) } }) g.FillPath(bloom, path);
            }
            using (var glassPath = new GraphicsPath())
            {
                glassPath.AddEllipse(rect);
                // The highlight centre sits 12 % of d above the middle for a lit-from-above look.
                using (var glass = new PathGradientBrush(glassPath) { CenterColor = Color.FromArgb(SeeThrough ? 30 : 58, 255, 255, 255), SurroundColors = new[] { Color.FromArgb(SeeThrough ? 0 : 22, 255, 255, 255) }, CenterPoint = new PointF(cx, cy - d * .12f) }) g.FillPath(glass, glassPath);
                if (mode == "timer")
                {
                    using (var track = new Pen(Color.FromArgb(38, 255, 255, 255), 5)) g.DrawEllipse(track, RectangleF.Inflate(rect, 4, 4));
                    // The arc starts at the top (−90°) and sweeps clockwise by progress clamped to
                    // 0–1; at least 4° is drawn so zero progress still shows a mark.
                    using (var pen = new Pen(Accent, 6) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(pen, RectangleF.Inflate(rect, 4, 4), -90, Math.Max(4, 360 * Math.Max(0, Math.Min(1, progress))));
                }
                else if (mode == "gift")
                {
                    using (var pink = new Pen(Rose, 3)) { var moved = rect; moved.Offset(-4, 4); g.DrawEllipse(pink, moved); }
                    using (var cyan = new Pen(Aqua, 3)) g.DrawEllipse(cyan, rect);
                }
                else using (var pen = new Pen(Fade(Accent, 150), 2.5f)) g.DrawEllipse(pen, rect);
                if (art != null)
                {
                    var state = g.Save(); g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Art is drawn 1 px below centre; the graphics state is saved so the
                    // interpolation change does not leak.
                    g.DrawImage(art, cx - artSize / 2, cy - artSize / 2 + 1, artSize, artSize); g.Restore(state);
                }
            }
        }

        void Avatar(Graphics g, float x, float y, float d, string mood)
        {
            var rect = new RectangleF(x, y, d, d);
            using (var brush = new SolidBrush(Color.FromArgb(36, 64, 50))) g.FillEllipse(brush, rect);
            // Falls back to the default avatar image when the mood image cannot be loaded; with
            // neither, only the filled circle and border are drawn.
            var face = RalmevelUi.LoadImage("ralmevel/ralmevel-" + mood + ".png") ?? RalmevelUi.LoadImage("ralmevel/ralmevel-avatar.png");
            if (face != null)
            {
                var state = g.Save();
                // The image is inflated by 4 % of d on each side so its edges fall outside the
                // circular clip.
                using (var clip = new GraphicsPath()) { clip.AddEllipse(rect); g.SetClip(clip, CombineMode.Intersect); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(face, RectangleF.Inflate(rect, d * .04f, d * .04f)); }
                g.Restore(state);
            }
            using (var edge = new Pen(Fade(Accent, 140), 2)) g.DrawEllipse(edge, rect);
        }

        /// <summary>
        /// Draws a platform mark designed on a 24×24 grid and scaled to rect. "YouTube" and
        /// "Twitch" get their own marks; any other name, including "TikTok", gets the layered note
        /// mark.
        /// </summary>
        static void Glyph(Graphics g, string platform, RectangleF rect)
        {
            var state = g.Save();
            g.TranslateTransform(rect.X, rect.Y); g.ScaleTransform(rect.Width / 24, rect.Height / 24);
            if (platform == "YouTube")
            {
                using (var red = new SolidBrush(Color.FromArgb(255, 78, 69))) using (var path = RalmevelUi.Round(new RectangleF(0, 4, 24, 16), 5)) g.FillPath(red, path);
                using (var white = new SolidBrush(Color.White)) g.FillPolygon(white, new[] { new PointF(10, 8), new PointF(16.5f, 12), new PointF(10, 16) });
            }
            else if (platform == "Twitch")
            {
                using (var purple = new SolidBrush(Color.FromArgb(169, 112, 255))) g.FillPolygon(purple, new[] { new PointF(3, 1), new PointF(23, 1), new PointF(23, 15), new PointF(17, 21), new PointF(12, 21), new PointF(8, 24), new PointF(8, 21), new PointF(3, 21) });
                using (var dark = new Pen(Color.FromArgb(24, 18, 40), 2.6f)) { g.DrawLine(dark, 12, 6, 12, 12); g.DrawLine(dark, 17, 6, 17, 12); }
            }
            else
            {
                using (var cyan = new Pen(Aqua, 3.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(cyan, new[] { new PointF(12.5f, 3), new PointF(12.5f, 16), new PointF(9, 19.5f), new PointF(5.5f, 17) });
                using (var pink = new Pen(Rose, 3.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                { g.DrawLines(pink, new[] { new PointF(14, 4), new PointF(14, 17), new PointF(10.5f, 20.5f), new PointF(7, 18.5f) }); g.DrawArc(pink, 14, 0, 9, 9, 180, -90); }
                using (var white = new Pen(Color.White, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(white, new[] { new PointF(13.2f, 3.4f), new PointF(13.2f, 16.5f), new PointF(9.8f, 19.8f), new PointF(6.3f, 17.6f) });
            }
            g.Restore(state);
        }

        /// <summary>
        /// Draws a pill with the platform mark and name at x, y and returns its width. Width = 7
        /// padding + icon (1.15 × px) + 5 gap + label + 9 padding, capped at maxWidth. If the
        /// capped width cannot hold the icon plus 14 px, it returns 0 and draws nothing.
        /// </summary>
        float PlatformPill(Graphics g, string platform, float x, float y, float px, float maxWidth)
        {
            var labelFont = OverlayFonts.Get("strong", px); float icon = px * 1.15f, height = px + 9;
            float width = Math.Min(maxWidth, 7 + icon + 5 + Measure(g, platform, labelFont) + 9);
            if (width < icon + 14) return 0;
            if (!SeeThrough) using (var path = RalmevelUi.Round(new RectangleF(x, y, width, height), height / 2)) using (var fill = new SolidBrush(Color.FromArgb(24, 255, 255, 255))) g.FillPath(fill, path);
            Glyph(g, platform, new RectangleF(x + 7, y + (height - icon) / 2, icon, icon));
            Write(g, platform, labelFont, Ink, x + 7 + icon + 5, y + (height - px * 1.36f) / 2, width - icon - 18);
            return width;
        }

        float Byline(Graphics g, float x, float y, float width, string viewer, string mood, string platform, bool gift, bool center)
        {
            // Draws avatar, viewer name, an optional "sent a gift" phrase and the platform pill on
            // one row. It returns the row height, which is the avatar size whether or not the
            // avatar is shown.
            float nameSize = Portrait ? 17 : 14, avatarSize = Portrait ? 30 : 26, height = avatarSize;
            var nameFont = OverlayFonts.Get("strong", nameSize); var action = OverlayFonts.Get("body", nameSize * .92f);
            // First pass: sums the widths of the enabled parts so the row can be centred.
            float total = 0;
            if (Shows("showAvatars")) total += avatarSize + 7;
            if (Shows("showViewer")) total += Measure(g, viewer, nameFont) + 8 + (gift ? Measure(g, "sent a gift", action) + 8 : 0);
            if (Shows("showPlatform")) total += Measure(g, platform, OverlayFonts.Get("strong", Portrait ? 13 : 11.5f)) + (Portrait ? 13 : 11.5f) * 1.15f + 22;
            // When centring, a row wider than width starts at x rather than at a negative offset.
            float cx = center ? x + Math.Max(0, (width - total) / 2) : x, right = x + width;
            if (Shows("showAvatars")) { Avatar(g, cx, y, avatarSize, mood); cx += avatarSize + 7; }
            float textY = y + (avatarSize - nameSize * 1.36f) / 2;
            // Second pass draws left to right and drops parts once room runs short: the name needs
            // 20 px before the right edge, the gift phrase 40 px and the pill 30 px.
            if (Shows("showViewer") && cx < right - 20)
            {
                float used = Math.Min(right - cx, Measure(g, viewer, nameFont) + 2); Write(g, viewer, nameFont, Ink, cx, textY, used); cx += used + 8;
                if (gift && cx < right - 40) { float remaining = Math.Min(right - cx, Measure(g, "sent a gift", action) + 2); Write(g, "sent a gift", action, Fade(Ink, 180), cx, textY + nameSize * .06f, remaining); cx += remaining + 8; }
            }
            if (Shows("showPlatform") && cx < right - 30) { float icon = Portrait ? 13 : 11.5f; PlatformPill(g, platform, cx, y + (avatarSize - (icon + 9)) / 2, icon, right - cx); }
            return height;
        }

        void Rail(Graphics g, float x, float y, float width, bool tiktok)
        {
            if (width < 4) return;
            // Decorative strip: a faint full-width track with a gradient fill over 68 % of it.
            float inner = width * .68f;
            var track = new RectangleF(x, y, inner, 4);
            using (var path = RalmevelUi.Round(new RectangleF(x, y, width, 4), 2)) using (var brush = new SolidBrush(Color.FromArgb(SeeThrough ? 0 : 20, 255, 255, 255))) g.FillPath(brush, path);
            using (var path = RalmevelUi.Round(track, 2)) using (var brush = new LinearGradientBrush(new RectangleF(x - 1, y, inner + 2, 4), tiktok ? Aqua : Accent, tiktok ? Rose : Fade(Accent, 120), LinearGradientMode.Horizontal)) g.FillPath(brush, path);
        }

        void EffectLine(Graphics g, string name, string quantity, float px, float x, float y, float width, bool center)
        {
            var font = OverlayFonts.Get("display", px);
            // total is capped at width, so a centred line never starts left of x.
            float nameWidth = Measure(g, name, font), quantityWidth = Measure(g, quantity, font), total = Math.Min(width, nameWidth + quantityWidth + 2);
            float start = center ? x + (width - total) / 2 : x;
            // The name is shrunk, though never below 10 px, so the quantity suffix keeps its full
            // width; the suffix is drawn in the accent colour right after the name.
            float nameDraw = Math.Min(nameWidth + 1, Math.Max(10, width - quantityWidth - 2));
            Write(g, name, font, Ink, start, y, nameDraw);
            if (!string.IsNullOrEmpty(quantity)) Write(g, quantity, font, Accent, start + nameDraw, y, quantityWidth + 4);
        }

        /// <summary>
        /// Any exception while getting effect art yields null, and callers then draw without the
        /// image.
        /// </summary>
        Image Effect(string name, string id) { try { return EffectArt.Get(name, id, ""); } catch (Exception) { return null; } }
        /// <summary>
        /// Returns only cached artwork; a null id or an id not loaded yet gives null.
        /// </summary>
        Image Gift(string id) { Image image; return id != null && gifts.TryGetValue(id, out image) ? image : null; }

        /// <summary>
        /// Fixed logical heights of each lane card; each drawing method lays out inside them in
        /// lane-local units.
        /// </summary>
        float InstantHeight { get { return Portrait ? 136 : 126; } }
        /// <summary>
        /// Sample instant-effect alert: orb with effect art on the left, byline, effect name with
        /// quantity, a caption and the decorative rail.
        /// </summary>
        void DrawInstant(Graphics g, float w, float h)
        {
            Surface(g, new RectangleF(0, 0, w, h), Radius, false);
            Orb(g, 60, h / 2 - 2, 84, Effect("Give Arrows", "tp_give_arrows"), 60, "effect", 0);
            float x = 118, width = w - x - 18;
            Byline(g, x, Portrait ? 18 : 22, width, "Moonlight", "avatar", Portrait ? "TikTok" : "YouTube", false, false);
            EffectLine(g, "Give Arrows", " ×20", 26, x, Portrait ? 56 : 55, width, false);
            Write(g, "Effect activated", OverlayFonts.Get("body", Portrait ? 13 : 11.5f), Fade(Ink, 158), x, Portrait ? 92 : 90, width);
            Rail(g, 18, h - 13, w - 36, false);
        }

        float TimedHeight { get { return Portrait ? 104 : 98; } }
        void DrawTimed(Graphics g, float w, float h)
        {
            // Raising the radius to 3.5× the style radius, capped at half the height, gives the
            // timed card a pill shape.
            Surface(g, new RectangleF(0, 0, w, h), Math.Min(h / 2, Radius * 3.5f), false);
            // Sample countdown that repeats every 40 seconds: remaining runs 45, 44, … 6 and then
            // wraps to 45. The ring shows remaining out of 60, so 45 s fills three quarters.
            int remaining = 45 - (int)((DateTime.UtcNow - born).TotalSeconds % 40);
            float fraction = remaining / 60f;
            Orb(g, 52, h / 2, 76, Effect("Invincible", "tp_invincible"), 46, "timer", fraction);
            string clock = "0:" + remaining.ToString("00");
            var clockFont = OverlayFonts.Get("display", 30); float clockWidth = Math.Max(92, Measure(g, clock, clockFont) + 32), clockHeight = 56;
            // The clock badge is right-aligned 14 px from the edge and centred vertically; the
            // text column ends 10 px before it.
            float badgeX = w - 14 - clockWidth, badgeY = (h - clockHeight) / 2;
            var badge = new RectangleF(badgeX, badgeY, clockWidth, clockHeight);
            if (!SeeThrough) using (var path = RalmevelUi.Round(badge, clockHeight / 2)) { using (var fill = new SolidBrush(Fade(Accent, 34))) g.FillPath(fill, path); using (var edge = new Pen(Fade(Accent, 90), 1)) g.DrawPath(edge, path); }
            WriteCentered(g, clock, clockFont, Accent, badge.X + badge.Width / 2, badge.Y + (clockHeight - 39) / 2, clockWidth);
            float x = 106, width = badgeX - x - 10;
            Byline(g, x, Portrait ? 14 : 13, width, "Starry", "waving", Portrait ? "TikTok" : "Twitch", false, false);
            EffectLine(g, "Invincible", "", 22, x, Portrait ? 48 : 44, width, false);
            Write(g, "Estimated time remaining", OverlayFonts.Get("body", Portrait ? 13 : 11.5f), Fade(Ink, 158), x, Portrait ? 78 : 72, width);
        }

        /// <summary>
        /// Reads the "tiktok" group: Spotlight selects the centred layout and GiftArt adds the gift
        /// orb. A spotlight card is 322 tall with art and 170 without, while the compact card stays
        /// 140.
        /// </summary>
        bool Spotlight { get { return OverlayDesign.Text(OverlayDesign.Group(Design, "tiktok"), "giftStyle", "") == "spotlight"; } }
        bool GiftArt { get { return OverlayDesign.Flag(OverlayDesign.Group(Design, "tiktok"), "showGiftImage"); } }
        float GiftHeight { get { return Spotlight ? (GiftArt ? 322 : 170) : 140; } }
        void DrawGift(Graphics g, float w, float h)
        {
            Surface(g, new RectangleF(0, 0, w, h), Radius, true);
            // Uses cached artwork for the sample gift id; until it is loaded the orb shows no
            // image.
            var rose = Gift("5655");
            if (Spotlight)
            {
                float y = 30;
                // The orb is centred 75 below the row start, and the following rows move 166
                // lower.
                if (GiftArt) { Orb(g, w / 2, y + 75, 150, rose, 118, "gift", 0); y += 166; }
                // Advances by the byline height (30 portrait, 26 landscape) plus an 8 px gap.
                Byline(g, 24, y, w - 48, "PixelPal", "wink", "TikTok", true, true); y += (Portrait ? 30 : 26) + 8;
                EffectLine(g, "Rose", " ×5", 34, 24, y, w - 48, true); y += 46.5f;
                WriteCentered(g, "Received on TikTok", OverlayFonts.Get("body", Portrait ? 13 : 11.5f), Fade(Ink, 158), w / 2, y, w - 48);
            }
            else
            {
                float x = 18;
                if (GiftArt) { Orb(g, 60, h / 2 - 2, 84, rose, 66, "gift", 0); x += 100; }
                float width = w - x - 18;
                Byline(g, x, Portrait ? 20 : 24, width, "PixelPal", "wink", "TikTok", true, false);
                EffectLine(g, "Rose", " ×5", 26, x, Portrait ? 58 : 57, width, false);
                Write(g, "Received on TikTok", OverlayFonts.Get("body", Portrait ? 13 : 11.5f), Fade(Ink, 158), x, Portrait ? 94 : 92, width);
            }
            Rail(g, 18, h - 13, w - 36, true);
        }

        /// <summary>
        /// Draws one enabled alert lane in lane-local units. The card width comes from the style
        /// "width" (default 420), capped so the scaled card fits the logical width minus 28. Place
        /// positions the scaled card, and the graphics are translated and scaled so paint can draw
        /// at width × localHeight. The placed rectangle is then registered as the drag target for
        /// the lane's group.
        /// </summary>
        void Lane(Graphics g, string key, float localHeight, Action<Graphics, float, float> paint)
        {
            var lane = OverlayDesign.Group(Design, key); if (lane == null || !OverlayDesign.Flag(lane, "enabled")) return;
            float styleScale = StyleScale;
            float width = Math.Min((float)OverlayDesign.Number(Style, "width", 420), (LogicalWidth - 28) / styleScale);
            var rect = Place(lane, width * styleScale, localHeight * styleScale, LogicalWidth, LogicalHeight);
            // Place may shrink the rectangle to fit, so the uniform ratio is the smaller of the
            // two axis ratios, keeping the card undistorted.
            var state = g.Save(); float ratio = Math.Min(rect.Width / width, rect.Height / localHeight);
            g.TranslateTransform(rect.X, rect.Y); g.ScaleTransform(ratio, ratio);
            paint(g, width, localHeight); g.Restore(state); Target(rect, lane);
        }

        /// <summary>
        /// Draws a small icon centred at cx, cy with size s: "likes" is a heart built from two
        /// Béziers, "gifts" a wrapped box with a bow, and any other kind a figure with a plus sign.
        /// </summary>
        static void GoalGlyph(Graphics g, string kind, float cx, float cy, float s, Color color)
        {
            using (var brush = new SolidBrush(color))
            {
                if (kind == "likes")
                {
                    using (var heart = new GraphicsPath()) { heart.AddBezier(cx, cy + s * .42f, cx - s * .95f, cy - s * .1f, cx - s * .5f, cy - s * .85f, cx, cy - s * .32f); heart.AddBezier(cx, cy - s * .32f, cx + s * .5f, cy - s * .85f, cx + s * .95f, cy - s * .1f, cx, cy + s * .42f); g.FillPath(brush, heart); }
                }
                else if (kind == "gifts")
                {
                    g.FillRectangle(brush, cx - s * .62f, cy - s * .32f, s * 1.24f, s * .3f);
                    g.FillRectangle(brush, cx - s * .5f, cy + s * .02f, s * 1f, s * .55f);
                    using (var shade = new SolidBrush(Color.FromArgb(70, 0, 0, 0))) g.FillRectangle(shade, cx - s * .08f, cy - s * .32f, s * .16f, s * .89f);
                    g.FillEllipse(brush, cx - s * .42f, cy - s * .68f, s * .4f, s * .36f); g.FillEllipse(brush, cx + s * .02f, cy - s * .68f, s * .4f, s * .36f);
                }
                else
                {
                    g.FillEllipse(brush, cx - s * .62f, cy - s * .62f, s * .56f, s * .56f);
                    using (var tail = new GraphicsPath()) { tail.AddArc(cx - s * .8f, cy + s * .02f, s * .92f, s * .9f, 180, 180); tail.CloseFigure(); g.FillPath(brush, tail); }
                    g.FillRectangle(brush, cx + s * .3f, cy - s * .3f, s * .56f, s * .16f);
                    g.FillRectangle(brush, cx + s * .5f, cy - s * .5f, s * .16f, s * .56f);
                }
            }
        }

        /// <summary>
        /// Draws one goal card: a kind-coloured medal with its glyph, a title, a "current / target"
        /// line, a progress bar and a caption.
        /// </summary>
        void DrawGoal(Graphics g, Dictionary<string, object> goal, float w, float h)
        {
            Surface(g, new RectangleF(0, 0, w, h), Radius, false);
            string kind = OverlayDesign.Text(goal, "kind", "likes");
            // Target is at least 1, so the fill fraction never divides by zero. The sample
            // progress is 64 % of it: target 100 shows "64 / 100" and target 5000 shows "3,200 /
            // 5,000".
            long target = Math.Max(1, (long)OverlayDesign.Number(goal, "target", 100)), current = (long)Math.Round(target * 0.64);
            var medal = new RectangleF(16, 16, 32, 32);
            using (var path = RalmevelUi.Round(medal, 10)) using (var brush = new SolidBrush(kind == "likes" ? Rose : Accent)) g.FillPath(brush, path);
            GoalGlyph(g, kind, medal.X + 16, medal.Y + 17, 11, kind == "likes" ? Color.White : DarkInk);
            var titleFont = OverlayFonts.Get("display", 17);
            // Uses the goal's "label" when present, otherwise a default title based on the kind.
            Write(g, OverlayDesign.Text(goal, "label", kind == "likes" ? "Like goal" : kind == "gifts" ? "Gift goal" : "Follow goal"), titleFont, Ink, 59, medal.Y + (32 - 17 * 1.3f) / 2, w - 75);
            Write(g, current.ToString("N0", CultureInfo.InvariantCulture) + " / " + target.ToString("N0", CultureInfo.InvariantCulture), OverlayFonts.Get("display", 26), Ink, 16, 60, w - 32);
            float trackX = 25, trackW = w - 50, trackY = 104;
            using (var path = RalmevelUi.Round(new RectangleF(trackX, trackY, trackW, 12), 6)) using (var brush = new SolidBrush(Color.FromArgb(26, 255, 255, 255))) g.FillPath(brush, path);
            float fillW = trackW * current / target;
            // The fill is at least 12 px wide so the rounded bar keeps its shape at low progress.
            using (var path = RalmevelUi.Round(new RectangleF(trackX, trackY, Math.Max(12, fillW), 12), 6)) using (var brush = new LinearGradientBrush(new RectangleF(trackX - 1, trackY, Math.Max(12, fillW) + 2, 12), Fade(Accent, 166), Accent, LinearGradientMode.Horizontal)) g.FillPath(brush, path);
            // An avatar thumb is centred on the end of the fill, 30 px wide with a 3 px accent
            // ring.
            if (Shows("showAvatars")) { var thumb = new RectangleF(trackX + fillW - 15, trackY - 9, 30, 30); using (var ring = new SolidBrush(Accent)) g.FillEllipse(ring, RectangleF.Inflate(thumb, 3, 3)); Avatar(g, thumb.X, thumb.Y, 30, "avatar"); }
            Write(g, "Example progress", OverlayFonts.Get("strong", 12), Fade(Ink, 174), 16, 129, w - 32);
        }

        /// <summary>
        /// Draws the gift board when it is enabled, measuring everything in board units and then
        /// scaling the whole board into the logical canvas. It has a header with logo, title and
        /// page indicator, and a grid of rows × columns tiles for the current page. Each tile links
        /// a gift (image, threshold chip, name) to an effect, and a page-time progress bar runs
        /// along the bottom.
        /// </summary>
        void DrawBoard(Graphics g, float width, float height)
        {
            var cfg = OverlayDesign.Group(Design, "giftBoard"); if (cfg == null || !OverlayDesign.Flag(cfg, "enabled")) return;
            int rows = Math.Max(1, (int)OverlayDesign.Number(cfg, "rows", 2)), columns = Math.Max(1, (int)OverlayDesign.Number(cfg, "columns", 4));
            // Clamps page into range for the current item count, since rows, columns or mappings
            // may have changed since the last step.
            int slots = rows * columns, itemCount = ItemCount, pages = Math.Max(1, (itemCount + slots - 1) / slots); page %= pages;
            bool tall = Portrait;
            // Each size has a portrait and a landscape value, and tall picks the first.
            float margin = tall ? 20 : 16, logoSize = tall ? 44 : 30, title = tall ? 28 : 17, gap = tall ? 14 : 10;
            float pad = tall ? 20 : 12, image = tall ? 108 : 62, artSize = tall ? 88 : 50, chipText = tall ? 24 : 13;
            float giftText = tall ? 26 : 14, linkHeight = tall ? 46 : 30, effectIcon = tall ? 34 : 22, effectArt = tall ? 52 : 28;
            float effectText = tall ? 24 : 13, inset = tall ? 10 : 6, progressHeight = tall ? 5 : 3, progressGap = tall ? 16 : 12;
            float rule = tall ? 18 : 14;
            // One tile holds padding, the gift image, a gap, the name line, the dashed link, the
            // effect box (art plus insets) and padding.
            float tileHeight = pad + image + (tall ? 10 : 7) + giftText * 1.3f + linkHeight + effectArt + inset * 2 + pad;
            // Width is the configured "width" (default 840), but at least 210 (portrait) or 128
            // (landscape) per column plus 36.
            float contentWidth = Math.Max(columns * (tall ? 210 : 128) + 36, (float)OverlayDesign.Number(cfg, "width", 840));
            float contentHeight = margin + logoSize + rule + rows * tileHeight + (rows - 1) * gap + progressGap + progressHeight + margin;
            // Scale is the style scale, reduced further when needed so the board fits the logical
            // area minus a 14-unit margin on each side.
            float scale = Math.Min(StyleScale, Math.Min((width - 28) / contentWidth, (height - 28) / contentHeight));
            var board = Place(cfg, contentWidth * scale, contentHeight * scale, width, height);
            var state = g.Save(); g.TranslateTransform(board.X, board.Y); g.ScaleTransform(scale, scale);
            Surface(g, new RectangleF(0, 0, contentWidth, contentHeight), Radius, false);
            var logo = new RectangleF(margin, margin, logoSize, logoSize);
            using (var path = RalmevelUi.Round(logo, tall ? 12 : 9)) using (var brush = new SolidBrush(Color.Black)) g.FillPath(brush, path);
            Glyph(g, "TikTok", RectangleF.Inflate(logo, -logoSize * .2f, -logoSize * .2f));
            var pageFont = OverlayFonts.Get("display", tall ? 18 : 12);
            string pageText = (page + 1) + " / " + pages;
            // Page dots appear only for 2–12 pages. The current page is a pill 28 (portrait) or 20
            // wide, the others are 10 or 7 dots, with 5 between each. For example, 3 pages in
            // landscape need 2×7 + 20 + 2×5 = 44.
            float pageWidth = Measure(g, pageText, pageFont) + 4, dots = pages >= 2 && pages <= 12 ? (pages - 1) * (tall ? 10 : 7) + (tall ? 28 : 20) + (pages - 1) * 5 : 0;
            float right = contentWidth - margin;
            Write(g, pageText, pageFont, Fade(Ink, 153), right - pageWidth, margin + (logoSize - (tall ? 18 : 12) * 1.3f) / 2, pageWidth);
            if (dots > 0)
            {
                float dotX = right - pageWidth - 8 - dots, dotY = margin + logoSize / 2 - (tall ? 5 : 3.5f), dotH = tall ? 10 : 7;
                for (int i = 0; i < pages; i++) { float dotW = i == page ? (tall ? 28 : 20) : dotH; using (var path = RalmevelUi.Round(new RectangleF(dotX, dotY, dotW, dotH), dotH / 2)) using (var brush = new SolidBrush(i == page ? Accent : Color.FromArgb(56, 255, 255, 255))) g.FillPath(brush, path); dotX += dotW + 5; }
            }
            // The title gets the space left between the logo and the dots and page number, less 20
            // spare.
            Write(g, "Send a gift, change the game", OverlayFonts.Get("display", title), Ink, margin + logoSize + (tall ? 14 : 10), margin + (logoSize - title * 1.3f) / 2, right - pageWidth - dots - 20 - (margin + logoSize + (tall ? 14 : 10)));
            float columnWidth = (contentWidth - margin * 2 - (columns - 1) * gap) / columns, top = margin + logoSize + rule;
            for (int i = 0; i < slots; i++)
            {
                // Slots past the last item stay empty on the final page; for example, 10 items
                // with 8 slots leave six empty slots on page 2.
                int itemIndex = page * slots + i; if (itemIndex >= itemCount) break;
                var mapping = mappings.Count > 0 ? mappings[itemIndex] : null;
                float x = margin + i % columns * (columnWidth + gap), y = top + i / columns * (tileHeight + gap), cx = x + columnWidth / 2;
                using (var path = RalmevelUi.Round(new RectangleF(x, y, columnWidth, tileHeight), Radius * .75f))
                {
                    using (var fill = new SolidBrush(Color.FromArgb(SeeThrough ? 0 : 13, 255, 255, 255))) g.FillPath(fill, path);
                    if (!SeeThrough) using (var edge = new Pen(Color.FromArgb(20, 255, 255, 255), 1)) g.DrawPath(edge, path);
                }
                // Sample tiles cycle through the four examples with thresholds 1, 1, 1, 1, 2, 2,
                // …, rising every four items; mapping rows use their own fields with fallbacks.
                string giftId = mapping == null ? ExampleGifts[itemIndex % 4][0] : OverlayDesign.Text(mapping, "giftId", "");
                string giftName = mapping == null ? ExampleGifts[itemIndex % 4][1] : OverlayDesign.Text(mapping, "giftName", "Gift");
                string effectId = mapping == null ? ExampleEffects[itemIndex % 4][0] : OverlayDesign.Text(mapping, "effectId", "");
                // effectName falls back to the row's "name", then to "Effect".
                string effectName = mapping == null ? ExampleEffects[itemIndex % 4][1] : OverlayDesign.Text(mapping, "effectName", OverlayDesign.Text(mapping, "name", "Effect"));
                string threshold = mapping == null ? (1 + itemIndex / 4).ToString(CultureInfo.InvariantCulture) : OverlayDesign.Text(mapping, "threshold", "1");
                int quantity = mapping == null ? 1 : (int)OverlayDesign.Number(mapping, "quantity", 1);
                var giftRect = new RectangleF(cx - image / 2, y + pad, image, image);
                using (var path = new GraphicsPath()) { path.AddEllipse(giftRect); using (var glow = new PathGradientBrush(path) { CenterColor = Color.FromArgb(52, 255, 255, 255), SurroundColors = new[] { Color.FromArgb(0, 255, 255, 255) } }) g.FillPath(glow, path); }
                var gift = Gift(giftId);
                if (gift != null) { var s = g.Save(); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(gift, cx - artSize / 2, giftRect.Y + (image - artSize) / 2, artSize, artSize); g.Restore(s); }
                else Glyph(g, "TikTok", RectangleF.Inflate(giftRect, -image * .28f, -image * .28f));
                var chipFont = OverlayFonts.Get("display", chipText); string chip = "×" + threshold; float chipWidth = Measure(g, chip, chipFont) + (tall ? 22 : 14), chipBox = chipText * 1.35f;
                // The threshold chip overlaps the image's top-right corner but is pulled left if
                // it would cross the tile's right edge minus 4.
                var chipRect = new RectangleF(Math.Min(x + columnWidth - chipWidth - 4, giftRect.Right - chipWidth + (tall ? 18 : 12)), giftRect.Y - (tall ? 6 : 4), chipWidth, chipBox);
                using (var path = RalmevelUi.Round(chipRect, chipBox / 2)) { using (var shadow = new SolidBrush(Color.FromArgb(80, 0, 0, 0))) { var moved = chipRect; moved.Offset(0, 2); using (var shadowPath = RalmevelUi.Round(moved, chipBox / 2)) g.FillPath(shadow, shadowPath); } using (var fill = new SolidBrush(Accent)) g.FillPath(fill, path); }
                // Draws DarkInk text on the accent fill, centred with TypoCenter.
                using (var gray = new SolidBrush(DarkInk)) g.DrawString(chip, chipFont, gray, new RectangleF(chipRect.X, chipRect.Y + (chipBox - chipText * 1.3f) / 2, chipRect.Width, chipText * 1.4f), TypoCenter);
                float giftY = giftRect.Bottom + (tall ? 10 : 7); WriteCentered(g, giftName, OverlayFonts.Get("strong", giftText), Ink, cx, giftY, columnWidth - 16);
                float lineY = giftY + giftText * 1.3f;
                // Dashed vertical connector from the gift name down to the effect box, with a link
                // icon on a filled plate in its middle.
                using (var dash = new Pen(Fade(Accent, 115), 2) { DashStyle = DashStyle.Dash }) g.DrawLine(dash, cx, lineY, cx, lineY + linkHeight);
                var icon = new RectangleF(cx - effectIcon / 2, lineY + (linkHeight - effectIcon) / 2, effectIcon, effectIcon);
                using (var plate = new SolidBrush(Color.FromArgb(255, Fill))) g.FillEllipse(plate, icon);
                using (var edge = new Pen(Fade(Accent, 153), 1.5f)) g.DrawEllipse(edge, icon);
                RalmevelUi.DrawIcon(g, "link", Rectangle.Round(RectangleF.Inflate(icon, -effectIcon * .2f, -effectIcon * .2f)), Accent);
                var effectFont = OverlayFonts.Get("display", effectText); string count = quantity > 1 ? " ×" + quantity : "";
                // The effect box fits its content (insets, art, gap, name and count) but never
                // exceeds the column width minus 12; the name is then shrunk, though not below 8,
                // so the count keeps its width.
                float nameWidth = Measure(g, effectName, effectFont), countWidth = Measure(g, count, effectFont), effectWidth = Math.Min(columnWidth - 12, inset * 2 + effectArt + (tall ? 10 : 7) + nameWidth + countWidth + 4);
                float boxHeight = effectArt + inset * 2;
                var effectBox = new RectangleF(cx - effectWidth / 2, lineY + linkHeight, effectWidth, boxHeight);
                using (var path = RalmevelUi.Round(effectBox, tall ? 14 : 10)) using (var fill = new SolidBrush(Fade(Accent, SeeThrough ? 0 : 31))) g.FillPath(fill, path);
                var effectImage = Effect(effectName, effectId);
                if (effectImage != null) { var s = g.Save(); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(effectImage, effectBox.X + inset, effectBox.Y + inset, effectArt, effectArt); g.Restore(s); }
                float textX = effectBox.X + inset + effectArt + (tall ? 10 : 7), available = effectBox.Right - inset - textX;
                float textWidth = Math.Min(nameWidth + 1, Math.Max(8, available - countWidth));
                Write(g, effectName, effectFont, Ink, textX, effectBox.Y + (boxHeight - effectText * 1.3f) / 2, textWidth);
                if (count.Length > 0) Write(g, count, effectFont, Accent, textX + textWidth, effectBox.Y + (boxHeight - effectText * 1.3f) / 2, countWidth + 4);
            }
            float progressX = margin, progressY = contentHeight - margin - progressHeight;
            float progressWidth = contentWidth - margin * 2;
            // Gives the fraction of page time left: with pageSeconds 20 and 5 s elapsed, 1 − 5/20
            // = 0.75, reaching 0 once the page time has passed. It stays 1 for a single page or
            // when auto-cycling is off, and life is at least 1 second.
            double life = Math.Max(1, OverlayDesign.Number(cfg, "pageSeconds", 20)); float ageFraction = pages < 2 || !AutoCycle ? 1 : (float)Math.Max(0, 1 - (DateTime.UtcNow - pageStarted).TotalSeconds / life);
            using (var path = RalmevelUi.Round(new RectangleF(progressX, progressY, progressWidth, progressHeight), progressHeight / 2)) using (var track = new SolidBrush(Color.FromArgb(26, 255, 255, 255))) g.FillPath(track, path);
            // The fill is skipped below 1 % so no sliver is drawn.
            if (ageFraction > .01f) using (var path = RalmevelUi.Round(new RectangleF(progressX, progressY, progressWidth * ageFraction, progressHeight), progressHeight / 2)) using (var fill = new SolidBrush(Accent)) g.FillPath(fill, path);
            // After restoring the transform, the board's placed rectangle is registered as its
            // drag target.
            g.Restore(state); Target(board, cfg);
        }

        /// <summary>
        /// Paints the preview backdrop: a vertical gradient, a soft colour bloom and two layered
        /// hill shapes. In portrait it adds shapes resembling a live badge, side buttons and
        /// comment rows; landscape writes "Your gameplay" instead.
        /// </summary>
        void Scene(Graphics g, float width, float height)
        {
            var rect = new RectangleF(0, 0, width, height);
            using (var brush = new LinearGradientBrush(new RectangleF(0, -1, width, height + 2), Portrait ? Color.FromArgb(40, 34, 56) : Color.FromArgb(36, 44, 58), Portrait ? Color.FromArgb(17, 19, 27) : Color.FromArgb(16, 20, 27), LinearGradientMode.Vertical)) g.FillRectangle(brush, rect);
            using (var bloom = new GraphicsPath())
            {
                var circle = Portrait ? new RectangleF(width * .2f, height * .18f, width * .9f, width * .9f) : new RectangleF(width * .48f, -height * .25f, height * 1.1f, height * 1.1f);
                bloom.AddEllipse(circle);
                using (var path = new PathGradientBrush(bloom) { CenterColor = Portrait ? Color.FromArgb(54, 254, 44, 85) : Color.FromArgb(44, 90, 200, 170), SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) } }) g.FillPath(path, bloom);
            }
            using (var floor = new GraphicsPath())
            {
                floor.AddBezier(0, height * .7f, width * .25f, height * .58f, width * .55f, height * .78f, width, height * .64f);
                floor.AddLine(width, height * .64f, width, height); floor.AddLine(width, height, 0, height); floor.CloseFigure();
                using (var far = new SolidBrush(Color.FromArgb(25, 32, 42))) g.FillPath(far, floor);
            }
            using (var floor = new GraphicsPath())
            {
                floor.AddBezier(0, height * .84f, width * .3f, height * .76f, width * .62f, height * .92f, width, height * .8f);
                floor.AddLine(width, height * .8f, width, height); floor.AddLine(width, height, 0, height); floor.CloseFigure();
                using (var near = new SolidBrush(Color.FromArgb(19, 24, 32))) g.FillPath(near, floor);
            }
            if (Portrait)
            {
                var notch = new RectangleF(40, 46, 104, 46);
                using (var path = RalmevelUi.Round(notch, 12)) using (var red = new SolidBrush(Rose)) g.FillPath(red, path);
                // A 24 px bold font is created and disposed on each portrait paint for the badge
                // text.
                using (var font = new Font("Segoe UI", 24, FontStyle.Bold, GraphicsUnit.Pixel)) using (var white = new SolidBrush(Color.White)) g.DrawString("LIVE", font, white, new RectangleF(notch.X, notch.Y + 7, notch.Width, 34), new StringFormat { Alignment = StringAlignment.Center });
                using (var dot = new SolidBrush(Color.FromArgb(22, 255, 255, 255)))
                {
                    // Four faint circles run down the right edge and three rounded bars down the
                    // left.
                    for (int i = 0; i < 4; i++) g.FillEllipse(dot, width - 96, height * .56f + i * 124, 68, 68);
                    for (int i = 0; i < 3; i++) using (var path = RalmevelUi.Round(new RectangleF(40, height * .62f + i * 66, i == 1 ? 300 : 400 - i * 40, 48), 24)) g.FillPath(dot, path);
                }
            }
            else using (var dim = new SolidBrush(Color.FromArgb(60, 233, 236, 242))) g.DrawString("Your gameplay", OverlayFonts.Get("strong", 24), dim, new PointF(width - 210, height - 60), Typo);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The background is always painted first, so the control shows its BackColor when no
            // design is set.
            using (var backdrop = new SolidBrush(BackColor)) g.FillRectangle(backdrop, ClientRectangle);
            if (Design == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // ratio is width ÷ height: 0.5625 (9:16) for portrait, 16:9 for landscape. The frame
            // takes the full width minus margins unless that is too tall, in which case it is
            // fitted to the height. A 400×500 control in portrait gives 372 wide and 661 tall, too
            // tall, so height 472 and width 265.5, rounded to 266 and centred.
            float phoneMargin = Portrait ? 14 : 4, ratio = Portrait ? .5625f : 16f / 9f;
            float canvasWidth = Math.Max(1, Width - phoneMargin * 2), canvasHeight = canvasWidth / ratio;
            if (canvasHeight > Height - phoneMargin * 2) { canvasHeight = Math.Max(1, Height - phoneMargin * 2); canvasWidth = canvasHeight * ratio; }
            canvas = new RectangleF((float)Math.Round((Width - canvasWidth) / 2), (float)Math.Round((Height - canvasHeight) / 2),
                (float)Math.Round(canvasWidth), (float)Math.Round(canvasHeight));
            // Targets are rebuilt during each paint, so hit testing always matches what was last
            // drawn.
            dragTargets.Clear();
            float bodyRadius = Portrait ? Math.Max(10, canvas.Width * .07f) : 10;
            // Portrait adds a 9 px dark bezel around the screen.
            if (Portrait) using (var path = RalmevelUi.Round(RectangleF.Inflate(canvas, 9, 9), bodyRadius + 9))
                {
                    using (var bezel = new SolidBrush(Color.FromArgb(6, 7, 10))) g.FillPath(bezel, path);
                    using (var silver = new Pen(Color.FromArgb(70, 255, 255, 255), 1)) g.DrawPath(silver, path);
                }
            using (var path = RalmevelUi.Round(canvas, bodyRadius))
            {
                var state = g.Save(); g.SetClip(path, CombineMode.Intersect);
                // One uniform scale maps logical units to pixels; because the frame has the
                // logical aspect ratio, height scales the same way.
                g.TranslateTransform(canvas.X, canvas.Y); float scale = canvas.Width / LogicalWidth; g.ScaleTransform(scale, scale);
                Scene(g, LogicalWidth, LogicalHeight);
                // Drawing order sets the stacking: board, then goals, then the gift lane, then
                // timed and instant. Targets registered later win hit tests.
                if (Portrait)
                {
                    DrawBoard(g, LogicalWidth, LogicalHeight);
                    foreach (var goal in OverlayDesign.Rows(OverlayDesign.Value(Design, "goals"))) if (OverlayDesign.Flag(goal, "enabled"))
                        {
                            // Goal cards are at most 230 wide (less if the style width is smaller)
                            // and 158 tall, and are scaled like lanes.
                            float goalScale = StyleScale, goalWidth = Math.Min(230, (float)OverlayDesign.Number(Style, "width", 420)), goalHeight = 158;
                            var goalRect = Place(goal, goalWidth * goalScale, goalHeight * goalScale, LogicalWidth, LogicalHeight);
                            var goalState = g.Save(); float goalRatio = Math.Min(goalRect.Width / goalWidth, goalRect.Height / goalHeight);
                            g.TranslateTransform(goalRect.X, goalRect.Y); g.ScaleTransform(goalRatio, goalRatio);
                            DrawGoal(g, goal, goalWidth, goalHeight); g.Restore(goalState); Target(goalRect, goal);
                        }
                    Lane(g, "tiktok", GiftHeight, DrawGift);
                }
                Lane(g, "timed", TimedHeight, DrawTimed);
                Lane(g, "instant", InstantHeight, DrawInstant);
                // Restoring drops the clip and transform before the notch and outline, which are
                // drawn in control pixels.
                g.Restore(state);
                if (Portrait)
                {
                    using (var dynamicIsland = RalmevelUi.Round(new RectangleF(canvas.X + canvas.Width / 2 - canvas.Width * .12f,
                        canvas.Y + 5, canvas.Width * .24f, Math.Max(5, canvas.Width * .035f)), Math.Max(3, canvas.Width * .0175f)))
                    using (var black = new SolidBrush(Color.FromArgb(6, 7, 10))) g.FillPath(black, dynamicIsland);
                }
                else using (var edge = new Pen(RalmevelUi.ButtonLine, 1)) g.DrawPath(edge, path);
            }
            // Dashed outline for the hovered element, 4 px outside its target; suppressed during a
            // drag.
            if (dragging == null && hoverIndex >= 0 && hoverIndex < dragTargets.Count)
                using (var dash = new Pen(Color.FromArgb(200, 209, 239, 184), 1.5f) { DashStyle = DashStyle.Dash })
                {
                    var rect = RectangleF.Inflate(dragTargets[hoverIndex].Item1, 4, 4);
                    using (var p2 = RalmevelUi.Round(rect, 8)) g.DrawPath(dash, p2);
                }
            // While dragging, the dragged element's target, matched by reference, gets a solid
            // outline.
            if (dragging != null)
                foreach (var target in dragTargets) if (ReferenceEquals(target.Item2, dragging))
                        using (var pen = new Pen(Color.FromArgb(230, 209, 239, 184), 2))
                        { var rect = RectangleF.Inflate(target.Item1, 4, 4); using (var p2 = RalmevelUi.Round(rect, 8)) g.DrawPath(pen, p2); }
        }

        /// <summary>
        /// Converts item's percentage x/y (0–100, default 0) into a rectangle inside width × height
        /// with a 14-unit margin, shrinking the size to fit first. x = 0 puts the left edge at 14,
        /// and x = 100 puts the right edge 14 from the far side. For example, width 1080, w 400 and
        /// x 50 give 14 + (1080 − 400 − 28) × 0.5 = 340.
        /// </summary>
        RectangleF Place(Dictionary<string, object> item, float w, float h, float width, float height)
        {
            w = Math.Min(w, width - 28); h = Math.Min(h, height - 28);
            return new RectangleF(14 + (width - w - 28) * (float)OverlayDesign.Number(item, "x", 0) / 100,
                14 + (height - h - 28) * (float)OverlayDesign.Number(item, "y", 0) / 100, w, h);
        }
        /// <summary>
        /// Converts rect from logical canvas units into control pixels using the frame from the
        /// current paint, and stores it with its design dictionary.
        /// </summary>
        void Target(RectangleF rect, Dictionary<string, object> item)
        {
            float scale = canvas.Width / LogicalWidth;
            dragTargets.Add(Tuple.Create(new RectangleF(canvas.X + rect.X * scale, canvas.Y + rect.Y * scale,
                rect.Width * scale, rect.Height * scale), item));
        }
        int HitTest(Point point)
        {
            // Searches from the end so the element drawn last, which is on top, wins.
            for (int i = dragTargets.Count - 1; i >= 0; i--) if (dragTargets[i].Item1.Contains(point)) return i;
            return -1;
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Only a left press on an element starts a drag; the control then captures the mouse
            // and takes focus.
            int index = HitTest(e.Location); if (index < 0) return;
            var target = dragTargets[index]; dragging = target.Item2;
            offset = new PointF(e.X - target.Item1.X, e.Y - target.Item1.Y); draggedSize = target.Item1.Size; Capture = true; Focus(); Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging == null)
            {
                int index = HitTest(e.Location);
                // Shows a move cursor over draggable elements and repaints only when the hovered
                // element changes.
                Cursor = index >= 0 ? Cursors.SizeAll : Cursors.Default;
                if (index != hoverIndex) { hoverIndex = index; Invalidate(); }
                return;
            }
            // Inverse of Place in control pixels: the 14-unit margin is scaled to the frame, and
            // the element's left edge is taken relative to the free width. The divisor is at least
            // 1 pixel. Results are clamped to 0–100 and rounded to whole numbers before being
            // written into the dragged dictionary.
            float scale = canvas.Width / LogicalWidth, pad = 14 * scale;
            double x = (e.X - offset.X - canvas.X - pad) / Math.Max(1, canvas.Width - draggedSize.Width - pad * 2) * 100;
            double y = (e.Y - offset.Y - canvas.Y - pad) / Math.Max(1, canvas.Height - draggedSize.Height - pad * 2) * 100;
            dragging["x"] = (int)Math.Round(Math.Max(0, Math.Min(100, x)));
            dragging["y"] = (int)Math.Round(Math.Max(0, Math.Min(100, y)));
            Invalidate();
        }
        /// <summary>
        /// Clears the hover outline when the pointer leaves, but not during a drag, while the
        /// control holds the mouse capture.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        { base.OnMouseLeave(e); if (hoverIndex >= 0 && dragging == null) { hoverIndex = -1; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Ends the drag, releases capture and repaints, then raises Moved once.
            if (dragging == null) return; dragging = null; Capture = false; Invalidate();
            var handler = Moved; if (handler != null) handler(this, EventArgs.Empty);
        }
        protected override void Dispose(bool disposing)
        {
            // Advancing generation makes pending image callbacks dispose their bitmaps; the timer
            // and every cached gift image are released.
            if (disposing) { generation++; clock.Stop(); clock.Dispose(); foreach (var image in gifts.Values) image.Dispose(); gifts.Clear(); }
            base.Dispose(disposing);
        }
    }
}
