/*
 * Two self-painted WinForms controls: a combo-box-style field that shows the effect returned by a
 * delegate, and a page header with a title, subtitle, status pill and an optional tilted cover.
 * The picker draws no menu of its own. It turns clicks and keys into OnClick so the host's Click
 * handler can act, and it only flips its caret and ring when the host sets Open. The header raises
 * CoverClicked from a mouse click or Return/Space on the cover. Rendered cover bitmaps are cached
 * in a static dictionary that every header shares and that is filled during painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    // The effect being tested, rendered like every software control: a Ralmevel-
    // green focus ring, a label that follows the enabled state, and a caret.
    internal sealed class EffectPicker : Control
    {
        /// <summary>
        /// hover and pressed only affect painting; open backs the Open property, and nothing in
        /// this class sets it to true itself.
        /// </summary>
        private bool hover, pressed, open;
        /// <summary>
        /// Queried on every paint rather than stored, so the field shows whatever the delegate
        /// returns at that moment; a null delegate or a null result shows EmptyText instead.
        /// </summary>
        public Func<ViewerControl.Contracts.EffectDefinition> Current;
        /// <summary>
        /// Called on every paint with the current effect; the image is passed through
        /// EffectArt.Sized at the icon size, and a null delegate or null image draws an empty
        /// rounded well in its place.
        /// </summary>
        public Func<ViewerControl.Contracts.EffectDefinition, Image> Icon;
        // Shown when there is nothing to test yet.
        public string EmptyText = "No effects loaded";

        /// <summary>
        /// Height 50 is above the 46-pixel threshold at which OnPaint stacks the title over the
        /// category.
        /// </summary>
        public EffectPicker()
        {
            // The ring is drawn only when focused or open; ResizeRedraw makes
            // the rounded field repaint on resize instead of being stretched.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.ComboBox;
            AccessibleName = "Effect to test";
            // With standard double-click off, a quick second click arrives as another Click rather
            // than a DoubleClick, so rapid toggles all reach the host's handler.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            Height = 50;
            Theme.Lock(this);
        }

        /// <summary>
        /// Setting the value it already has does nothing; a real change repaints so the caret and
        /// ring follow.
        /// </summary>
        public bool Open
        {
            get { return open; }
            set { if (open != value) { open = value; Invalidate(); } }
        }

        // --- Interaction: the field's own hover/press -------------------------

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so a press dragged off the field does not stay drawn
        /// stepped-down.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button presses; taking focus here lets the keyboard handling in OnKeyDown
        /// work after a mouse click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        { if (e.Button == MouseButtons.Left) { pressed = true; Focus(); Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e)
        { if (pressed) { pressed = false; Invalidate(); } base.OnMouseUp(e); }
        /// <summary>
        /// Focus and enabled changes repaint because the ring, caret colour and text colour all
        /// depend on them.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        // Enter, Space and Down open the menu, as does Alt+Up.
        protected override bool IsInputKey(Keys keyData)
        {
            // Up and Down are claimed as input keys so they reach OnKeyDown instead of being used
            // for focus navigation.
            return keyData == Keys.Down || keyData == Keys.Up || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // All four keys go through OnClick, so keyboard and mouse take the same path to the
            // host; plain Up without Alt falls through unhandled.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space
                || e.KeyCode == Keys.Down || (e.KeyCode == Keys.Up && e.Alt))
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        // Transparent: the parent paints behind. The clip is rebased at our
        // origin first so the parent's background lines up with the field.
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // With no parent there is nothing to show through, so the background is left
            // unpainted.
            Control parent = Parent;
            if (parent == null) return;
            Graphics g = e.Graphics;
            var state = g.Save();
            try
            {
                // The transform maps parent coordinates onto ours while the clip moves into parent
                // space: for a field at (100,40), clip (0,0,20,10) becomes (100,40,20,10), and
                // parent pixel (100,40) lands at our (0,0).
                g.TranslateTransform(-Left, -Top);
                Rectangle clip = e.ClipRectangle;
                clip.Offset(Left, Top);
                var pe = new PaintEventArgs(g, clip);
                // Both the parent's background and its foreground paint run, so whatever the
                // parent draws under the field shows through; the finally block undoes the
                // transform even if the parent's paint throws.
                InvokePaintBackground(parent, pe);
                InvokePaint(parent, pe);
            }
            finally { g.Restore(state); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            bool enabled = Enabled;
            RectangleF r = new RectangleF(0, 0, Width, Height);
            var state = g.Save();
            // Smoothing is set inside the saved state, which is restored after the caret, so the
            // text drawn later uses the caller's settings; press wins over hover, and hover only
            // counts while enabled.
            RalmevelUi.Smooth(g);

            // The field: rounded, darker than the card so it reads as a cavity;
            // the press state steps it down again.
            RalmevelUi.Fill(g, r, 10,
                pressed ? RalmevelUi.ButtonPressed
                        : (hover && enabled ? RalmevelUi.NavHover : RalmevelUi.Inset));

            // Ralmevel-green ring: while the menu is open or the field is focused.
            // Otherwise the default gray rule, highlighted on hover.
            bool ring = open || (Focused && ShowFocusCues);
            // The 2px ring is inset by 1 so the whole stroke stays inside the bounds; the 1px rule
            // sits on half pixels to land on the pixel grid, and radii 9 and 9.5 keep both curves
            // close to the fill's radius of 10.
            if (ring)
            {
                RalmevelUi.Stroke(g, new RectangleF(1, 1, Width - 2, Height - 2), 9, RalmevelUi.Green, 2f);
            }
            else
            {
                Color border = hover && enabled ? RalmevelUi.Gray : RalmevelUi.ButtonLine;
                RalmevelUi.Stroke(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 9.5f, border, 1f);
            }

            // The caret, flipping with the menu state.
            float cx = Width - 22, cy = Height / 2f;
            var caret = new Pen(enabled ? RalmevelUi.Soft : RalmevelUi.Gray, 2f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            PointF[] pts = open
                ? new[] { new PointF(cx - 5, cy + 2.5f), new PointF(cx, cy - 2.5f), new PointF(cx + 5, cy + 2.5f) }
                : new[] { new PointF(cx - 5, cy - 2.5f), new PointF(cx, cy + 2.5f), new PointF(cx + 5, cy - 2.5f) };
            g.DrawLines(caret, pts);
            caret.Dispose();
            g.Restore(state);

            // The chosen effect: the title, with its category under it.
            var effect = Current == null ? null : Current();
            // The rightmost 40px are reserved for the caret; at Width 300, textW is 260 and the
            // empty-state text gets 246px starting at x 14.
            int textW = Width - 40;
            if (effect == null)
            {
                RalmevelUi.Line(g, EmptyText, RalmevelUi.FontOf(RalmevelFace.BodySemi, 14.0f),
                    RalmevelUi.Muted, new Rectangle(14, 0, Math.Max(10, textW - 14), Height));
                return;
            }
            // The effect's own icon leads the field.
            var art = Icon == null ? null : Icon(effect);
            // The icon is capped at 34 and shrinks to Height-12 on short fields, centred
            // vertically: Height 50 gives 34px at y 8, Height 40 gives 28px at y 6.
            int iconX = 8, iconSize = Math.Min(34, Height - 12);
            if (art != null) g.DrawImage(EffectArt.Sized(art, iconSize), new Rectangle(iconX, (Height - iconSize) / 2, iconSize, iconSize));
            else
            {
                // No icon: an empty rounded well in its place.
                var well = new RectangleF(iconX, (Height - iconSize) / 2f, iconSize, iconSize);
                var ws = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Fill(g, well, 8, RalmevelUi.InsetAlt);
                g.Restore(ws);
            }
            // Text starts 10px past the icon: with a 34px icon, textX is 52, and at Width 300 the
            // text width is 260-52 = 208; Math.Max keeps it at least 10 on very narrow fields.
            int textX = iconX + iconSize + 10;

            int tw = Math.Max(10, textW - textX);
            // Two lines only when there is a category and room for both; at Height 50 the title
            // box spans y 7 to 26 and the category y 26 to 42, otherwise the title is centred over
            // the full height.
            bool two = !String.IsNullOrEmpty(effect.Category) && Height >= 46;
            var title = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14.0f);
            if (two)
            {
                RalmevelUi.Line(g, effect.DisplayName, title,
                    enabled ? RalmevelUi.Cream : RalmevelUi.Muted,
                    new Rectangle(textX, Height / 2 - 18, tw, 19));
                RalmevelUi.Line(g, effect.Category, RalmevelUi.FontOf(RalmevelFace.BodySemi, 12.0f),
                    RalmevelUi.Muted, new Rectangle(textX, Height / 2 + 1, tw, 16));
            }
            else
            {
                RalmevelUi.Line(g, effect.DisplayName, title,
                    enabled ? RalmevelUi.Cream : RalmevelUi.Muted, new Rectangle(textX, 0, tw, Height));
            }
        }
    }

    // The page title, with an optional subtitle and status pill. With a game
    // set, the title gets a tilted 46x66 cover that can be clicked to switch
    // games.
    internal sealed class PageHeader : Control
    {
        /// <summary>
        /// CoverWidth and CoverHeight size the sleeve; Tilt is in degrees for RotateTransform, and
        /// with y pointing down a negative angle turns the sleeve counter-clockwise.
        /// </summary>
        public const int CoverWidth = 46;
        public const int CoverHeight = 66;
        public const int CoverGap = 20;
        private const float Tilt = -3f;

        private string title, subtitle;
        private string pill;
        private Color pillFill, pillInk;
        // The cover, when the host is showing one: the identity key, the
        // displayed name, whether there is a sleeve at all, and interaction state.
        private string coverKey, coverName;
        private bool showCover, coverHover, coverPressed;
        /// <summary>
        /// Static and shared by all headers; entries are only ever added and the same Bitmap is
        /// handed back on each hit, so callers draw it but do not dispose it.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> covers =
            new Dictionary<string, Bitmap>(StringComparer.Ordinal);

        /// <summary>
        /// Raised after a left press and release both inside the cover slot, or on Return or Space
        /// while the cover is shown.
        /// </summary>
        public event EventHandler CoverClicked;

        /// <summary>
        /// A null title becomes empty while a null subtitle is kept and simply not drawn; TabStop
        /// stays off until SetGame shows a cover.
        /// </summary>
        public PageHeader(string title, string subtitle)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.title = title ?? "";
            this.subtitle = subtitle;
            BackColor = RalmevelUi.Ink;
            TabStop = false;
            Height = 76;
            Margin = Padding.Empty;
            AccessibleRole = AccessibleRole.StaticText;
            AccessibleName = this.title;
            Theme.Lock(this);
        }

        public string Subtitle
        {
            get { return subtitle; }
            set { if (subtitle != value) { subtitle = value; Invalidate(); } }
        }

        // The cover by identity: gameId and displayName. Both null/empty
        // removes the sleeve.
        public void SetGame(string gameId, string displayName)
        {
            // The sleeve shows if either value is non-empty; the name is compared apart from the
            // key because it also feeds the placeholder label and the accessible name, and an
            // unchanged call returns without repainting.
            bool shown = !String.IsNullOrEmpty(gameId) || !String.IsNullOrEmpty(displayName);
            string key = shown ? RalmevelUi.CoverKey(gameId, displayName) : null;
            if (shown == showCover && key == coverKey && displayName == coverName) return;
            showCover = shown; coverKey = key; coverName = displayName;
            TabStop = shown; // a Selectable control needs an explicit flag
            AccessibleRole = shown ? AccessibleRole.PushButton : AccessibleRole.StaticText;
            AccessibleName = shown ? title + " — " + displayName : title;
            AccessibleDescription = shown ? "Switch game" : null;
            Invalidate();
        }

        // Cached per key, label and size. No image: its placeholder.
        // The covers cache is touched only on the UI thread (Paint).
        private static Bitmap CoverArt(string key, string name, int width, int height)
        {
            // Key, name and size all go into the cache key, so the same cover at another size gets
            // its own bitmap: a null key, name "Foo" and 40x60 give "|Foo|40x60".
            string cacheKey = (key ?? "") + "|" + (name ?? "") + "|" + width + "x" + height;
            Bitmap cached;
            if (covers.TryGetValue(cacheKey, out cached)) return cached;
            // Premultiplied ARGB cleared to transparent, so the corners outside the rounded clip
            // stay see-through when the bitmap is drawn onto the sleeve.
            var bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                RalmevelUi.Smooth(g);
                g.CompositingQuality = CompositingQuality.HighQuality;
                RectangleF box = new RectangleF(0, 0, width, height);
                using (GraphicsPath clip = RalmevelUi.Round(box, 5))
                {
                    Image source = RalmevelUi.Cover(key);
                    if (source != null)
                    {
                        // Cover-fit: z is the larger ratio, so the image fills the box and the
                        // excess is cropped evenly; a 200x200 source into 40x60 gives z 0.3, a
                        // 133.3x200 source window starting at x 33.3. TileFlipXY makes bicubic
                        // sampling at the window edges read mirrored pixels rather than
                        // transparent ones.
                        float z = Math.Max(width / (float)source.Width, height / (float)source.Height);
                        float cw = width / z, ch = height / z;
                        var state = g.Save();
                        g.SetClip(clip);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        using (var attrs = new System.Drawing.Imaging.ImageAttributes())
                        {
                            attrs.SetWrapMode(WrapMode.TileFlipXY);
                            g.DrawImage(source, new Rectangle(0, 0, width, height),
                                (source.Width - cw) / 2f, (source.Height - ch) / 2f, cw, ch,
                                GraphicsUnit.Pixel, attrs);
                        }
                        g.Restore(state);
                    }
                    else RalmevelUi.DrawCoverPlaceholder(g, clip, box, name, 14);
                }
            }
            covers[cacheKey] = bmp;
            return bmp;
        }

        // The announced state next to the title. Null or empty hides it.
        public void SetPill(string text, Color fill, Color ink)
        {
            // An unchanged pill returns without repainting; null or empty text hides the pill in
            // OnPaint whatever the colours are.
            if (pill == text && pillFill == fill && pillInk == ink) return;
            pill = text; pillFill = fill; pillInk = ink;
            Invalidate();
        }

        // --- The cover: click to switch games --------------------------------------

        // The interactive slot: across the tilted sleeve, slightly past its
        // width so the cursor does not slip off the tilt's edge.
        private Rectangle CoverHit { get { return new Rectangle(0, 0, CoverWidth + 12, Height); } }

        /// <summary>
        /// Only a real change updates the cursor and repaints, and only the cover slot is
        /// invalidated.
        /// </summary>
        private void SetHover(bool over)
        {
            if (over == coverHover) return;
            coverHover = over;
            Cursor = over ? Cursors.Hand : Cursors.Default;
            Invalidate(CoverHit);
        }

        /// <summary>
        /// Hover is only possible while a cover is shown, which in turn gates pressing and
        /// clicking.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { SetHover(showCover && CoverHit.Contains(e.Location)); base.OnMouseMove(e); }
        protected override void OnMouseLeave(EventArgs e)
        {
            coverPressed = false;
            SetHover(false);
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A press starts only over the slot, since coverHover is false elsewhere.
            if (e.Button == MouseButtons.Left && coverHover) { coverPressed = true; Invalidate(CoverHit); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The click is decided before pressed is cleared; a release outside the slot cancels
            // it, and the event fires after base.OnMouseUp so base handlers run first.
            bool click = coverPressed && e.Button == MouseButtons.Left && CoverHit.Contains(e.Location);
            if (coverPressed) { coverPressed = false; Invalidate(CoverHit); }
            base.OnMouseUp(e);
            if (click) RaiseCoverClicked();
        }
        protected override bool IsInputKey(Keys keyData)
        {
            // Return and Space are claimed only while a cover is shown; otherwise the header has
            // no key handling of its own.
            if (showCover && (keyData == Keys.Return || keyData == Keys.Space)) return true;
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (showCover && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space))
            {
                e.Handled = true;
                RaiseCoverClicked();
                return;
            }
            base.OnKeyDown(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(CoverHit); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(CoverHit); base.OnLostFocus(e); }

        private void RaiseCoverClicked()
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot leave a null to invoke.
            EventHandler h = CoverClicked;
            if (h != null) h(this, EventArgs.Empty);
        }

        private void PaintCover(Graphics g)
        {
            // The sleeve rotates about its own centre at x 25 and one pixel above the vertical
            // middle; at Height 76 that is y 37.
            float anchorX = 25f, anchorY = Height / 2f - 1;
            var state = g.Save();
            RalmevelUi.Smooth(g);
            g.TranslateTransform(anchorX, anchorY);
            g.RotateTransform(Tilt);
            // Centred on the rotated origin, the sleeve spans (-23,-33) to (23,33); the shadow is
            // the same shape moved 3px down in the tilted frame.
            RectangleF outer = new RectangleF(-CoverWidth / 2f, -CoverHeight / 2f, CoverWidth, CoverHeight);
            RalmevelUi.Fill(g, new RectangleF(outer.X, outer.Y + 3, outer.Width, outer.Height), 7,
                Color.FromArgb(110, 0, 0, 0));                 // the lifted-card shadow
            RalmevelUi.Fill(g, outer, 7, RalmevelUi.Cream);          // the cardboard sleeve edge
            // The art sits 3px inside the cream edge, 40x60, and CoverArt is asked for exactly
            // that size, so each cover is cached at 40x60.
            int inset = 3;
            int iw = CoverWidth - inset * 2, ih = CoverHeight - inset * 2;
            Bitmap art = CoverArt(coverKey, coverName, iw, ih);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(art, new RectangleF(outer.X + inset, outer.Y + inset, iw, ih));
            // Hover darkens the art at alpha 55 and a press at 90, clipped to the art's rounded
            // corners.
            if (coverHover || coverPressed)
            {
                using (var hover = new SolidBrush(Color.FromArgb(coverPressed ? 90 : 55, 0, 0, 0)))
                using (GraphicsPath clip = RalmevelUi.Round(new RectangleF(outer.X + inset, outer.Y + inset, iw, ih), 5))
                    g.FillPath(hover, clip);
            }
            g.Restore(state);
            // The "switch game" affordance on the sleeve's bottom-right corner,
            // fixed to the page (not the tilt): the green badge.
            float rightX = anchorX - CoverWidth / 2f + CoverWidth;
            float bottomY = anchorY + CoverHeight / 2f;
            var badge = new Rectangle((int)rightX - 14, (int)bottomY - 19, 22, 22);
            var bstate = g.Save();
            RalmevelUi.Smooth(g);
            using (var cutout = new SolidBrush(RalmevelUi.DeepGreen))
                g.FillEllipse(cutout, badge.X, badge.Y + 2, 22, 22); // a lifted shadow ring
            using (var disc = new SolidBrush(coverHover ? RalmevelUi.GreenHover : RalmevelUi.Green))
                g.FillEllipse(disc, badge);                          // the green disc
            g.Restore(bstate);
            RalmevelUi.DrawIcon(g, "swap", new Rectangle(badge.X + 5, badge.Y + 5, 12, 12), RalmevelUi.Ink);
            // The focus ring frames the cover slot rather than the whole header, and shows only
            // when focus cues are on.
            if (Focused && ShowFocusCues)
            {
                var fstate = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Stroke(g, new RectangleF(1, 2, CoverWidth + 10, Height - 4), 9, RalmevelUi.Green, 2f);
                g.Restore(fstate);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The whole client area is filled with BackColor before anything else is drawn on it.
            using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);
            int right = Width;
            if (!String.IsNullOrEmpty(pill))
            {
                var pillFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f);
                // The pill is the text width plus 38px of padding for the dot and margins; text 60
                // wide gives 98, and at Width 800 the pill starts at x 702 and the title must stop
                // at 686.
                int pillWidth = RalmevelUi.Width(pill, pillFont, 0) + 38;
                var pillRect = new Rectangle(Width - pillWidth, 8, pillWidth, 30);
                var state = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Fill(g, pillRect, 15, pillFill);
                using (var dot = new SolidBrush(pillInk))
                    g.FillEllipse(dot, pillRect.X + 13, pillRect.Y + 11, 8, 8);
                g.Restore(state);
                RalmevelUi.Line(g, pill, pillFont, pillInk, new Rectangle(pillRect.X + 27, pillRect.Y, pillRect.Width - 33, pillRect.Height));
                right = pillRect.X - 16;
            }
            int textLeft = 0;
            if (showCover)
            {
                PaintCover(g);
                // 66 also clears the green badge, whose right edge falls at 56.
                textLeft = CoverHeight; // the bounding box of the rotated cover sets the indent
            }
            // The title takes the top 44px and the subtitle the band from y 46 to 68; both are
            // clipped at the pill's left edge minus 16, and never narrower than 10px.
            RalmevelUi.Line(g, title, RalmevelUi.FontOf(RalmevelFace.DisplayBold, 30), RalmevelUi.Cream,
                new Rectangle(textLeft, 0, Math.Max(10, right - textLeft), 44));
            if (!String.IsNullOrEmpty(subtitle))
                RalmevelUi.Line(g, subtitle, RalmevelUi.FontOf(RalmevelFace.BodyBold, 14), RalmevelUi.Muted,
                    new Rectangle(textLeft, CoverWidth, Math.Max(10, right - textLeft), 22));
        }
    }
}
