/*
 * Owner-drawn WinForms controls for the viewer's header and current-game panel: a text pill, a
 * pill-shaped tab strip backdrop, the mascot mark, the wordmark heading, and the game card. Each
 * one paints itself from fixed pixel offsets through RalmevelUi helpers rather than through child
 * labels. GameCard keeps the displayed game in fields that SetGame and SetCount update before
 * invalidating. AttachLaunchRow hands it the launch-row controls, and until that call
 * ArrangeChildren places only the switch chip. Mouse movement over the cover box toggles a
 * darkening overlay and a hand cursor, and a left click there raises CoverClicked.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    // A text pill: pill background, bold 12 px, wide tracking, optional
    // leading dot - the pattern of status and badge pills.
    internal sealed class Pill : RalmevelSurface
    {
        /// <summary>
        /// When true, OnPaint draws a 7 px dot and shifts the text 13 px right, and PreferredWidth
        /// adds the same 13 px. Setting it does not repaint by itself.
        /// </summary>
        public bool Dot;
        private string text = "";
        private Color fill = RalmevelUi.ButtonFill;
        private Color fore = RalmevelUi.Muted;

        /// <summary>
        /// Tracking and PadX are plain fields read by both PreferredWidth and OnPaint, so a change
        /// shows only after the next invalidate.
        /// </summary>
        public float Tracking = 0.96f;
        public int PadX = 10;

        public Pill()
        {
            TabStop = false;
            Size = new Size(60, 24);
        }

        private Font PillFont
        {
            get { return RalmevelUi.FontOf(RalmevelFace.DisplayBold, 12f); }
        }

        public void Set(string text, Color fill, Color fore)
        {
            // Rebinds the parameter, not the field, so a null caller value becomes "" before the
            // comparison and before AccessibleName is set.
            text = text ?? "";
            // Returns early when text and both colours are unchanged, which avoids a needless
            // repaint.
            if (this.text == text && this.fill == fill && this.fore == fore)
            {
                return;
            }

            this.text = text;
            this.fill = fill;
            this.fore = fore;
            AccessibleName = text;
            Invalidate();
        }

        public string Value
        {
            get { return text; }
        }

        /// <summary>
        /// Callers size the pill from this value, because the control never resizes itself. With
        /// PadX 10, Dot on and a 40 px text, the width is 20 + 13 + 40 = 73.
        /// </summary>
        public int PreferredWidth
        {
            get { return PadX * 2 + (Dot ? 13 : 0) + RalmevelUi.Width(text, PillFont, Tracking); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            // A radius of half the height rounds the ends fully, so the default 24 px height gives
            // a 12 px radius.
            RalmevelUi.Fill(g, new RectangleF(0, 0, Width, Height), Height / 2f, fill);

            int x = PadX;
            if (Dot)
            {
                using (SolidBrush brush = new SolidBrush(fore))
                {
                    // The dot is centred vertically: at 24 px height its top is (24 - 7) / 2 =
                    // 8.5.
                    g.FillEllipse(brush, x, (Height - 7) / 2f, 7f, 7f);
                }
                x += 13;
            }

            // The text box runs from x to Width - PadX + 3 and is at least 1 px wide. For Width 73
            // with x = 23 it is 43 px.
            RalmevelUi.Line(
                g,
                text,
                PillFont,
                fore,
                new Rectangle(x, 0, Math.Max(1, Width - x - PadX + 3), Height),
                Tracking,
                false,
                false);
        }
    }

    // A pill-shaped tab strip: paints the parent behind itself, then an inset
    // rounded field under its tab children.
    internal sealed class TabStrip : FlowLayoutPanel
    {
        public TabStrip()
        {
            // UserPaint with double buffering lets the overridden background painting take over,
            // and SupportsTransparentBackColor is required before BackColor can be Transparent.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer,
                true);
            BackColor = Color.Transparent;
            WrapContents = false;
            AutoSize = false;
            Padding = new Padding(3);
            Margin = Padding.Empty;
            Theme.Lock(this);
        }

        /// <summary>
        /// Imitates transparency by painting the parent's background and foreground into this
        /// control's Graphics. Only the parent's own painting is reproduced, not sibling controls.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Control parent = Parent;
            if (parent != null)
            {
                Graphics g = e.Graphics;
                GraphicsState state = g.Save();
                try
                {
                    // Shifting by -Left, -Top lines the parent's coordinates up with this control.
                    // The clip is moved the other way into parent space so the parent repaints
                    // only the matching area.
                    g.TranslateTransform(-Left, -Top);
                    Rectangle clip = e.ClipRectangle;
                    clip.Offset(Left, Top);
                    PaintEventArgs pe = new PaintEventArgs(g, clip);
                    InvokePaintBackground(parent, pe);
                    InvokePaint(parent, pe);
                }
                finally
                {
                    // Restoring in finally brings back the control's own transform even if the
                    // parent's painting throws, so the inset field below lands at 0,0.
                    g.Restore(state);
                }
            }

            RalmevelUi.Smooth(e.Graphics);
            // The inset field uses a radius one pixel under half the height and is drawn over
            // whatever the parent painted.
            RalmevelUi.Fill(e.Graphics, new RectangleF(0, 0, Width, Height), Height / 2f - 1f, RalmevelUi.Inset);
        }
    }

    // The mascot mark: drawn from its image, or as a shape when the image is missing.
    internal sealed class RalmevelMark : RalmevelSurface
    {
        public RalmevelMark()
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = "Ralmevel";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            // The image is requested on every paint, and when it comes back null the vector shape
            // is drawn instead.
            Image art = RalmevelUi.LoadImage("ralmevel/ralmevel-mark.png");
            if (art != null)
            {
                // The art is stretched to the whole client area, so a non-matching aspect ratio
                // distorts it.
                g.DrawImage(art, new Rectangle(0, 0, Width, Height));
                return;
            }

            RalmevelUi.DrawRalmevelShape(g, new RectangleF(0, 0, Width, Height), false);
        }
    }

    // The "Viewer Link 2.17.86" heading: Viewer medium cream, "Link" bold green,
    // then the version pill - a hairline button-style pill of 11.5 px
    // semibold text.
    internal sealed class Wordmark : RalmevelSurface
    {
        public Wordmark()
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            // The accessible name repeats the drawn text, and the version string also appears in
            // OnPaint, so both places have to change together.
            AccessibleName = "Viewer Link 2.17.86";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);

            Font viewer = RalmevelUi.FontOf(RalmevelFace.DisplayMedium, 24f);
            Font link = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 24f);
            // Both widths are measured with the same 0.48 tracking used for drawing, so "Link"
            // starts exactly where "Viewer " ends and the pill follows 12 px later.
            int viewerWidth = RalmevelUi.Width("Viewer ", viewer, 0.48f);
            int linkWidth = RalmevelUi.Width("Link", link, 0.48f);
            RalmevelUi.Text(g, "Viewer ", viewer, RalmevelUi.Cream, 0, RalmevelUi.CellTop(viewer, 0, Height), 0.48f);
            RalmevelUi.Text(g, "Link", link, RalmevelUi.Green, viewerWidth, RalmevelUi.CellTop(link, 0, Height), 0.48f);

            Font versionFont = RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 11.5f);
            string versionText = "2.17.86";
            int versionWidth = RalmevelUi.Width(versionText, versionFont, 0.69f);
            // The version pill is 22 px tall and centred vertically. It is 19 px wider than its
            // text, which is then drawn 10 px in from its left edge.
            RectangleF version = new RectangleF(
                viewerWidth + linkWidth + 12,
                (Height - 22) / 2f,
                versionWidth + 19,
                22);
            // Insetting by half the 1.5 px stroke width keeps the whole outline inside the pill
            // rectangle.
            RalmevelUi.Stroke(g, RectangleF.Inflate(version, -0.75f, -0.75f), 7.25f, RalmevelUi.ButtonLine, 1.5f);
            RalmevelUi.Line(
                g,
                versionText,
                versionFont,
                RalmevelUi.Muted,
                new Rectangle(
                    (int)version.X + 10,
                    (int)version.Y,
                    (int)version.Width - 10,
                    22),
                0.69f,
                false,
                false);
        }
    }

    // The current-game panel: cover on a slightly rotated cream card, title
    // and subtitle beside it, the switch chip in the top band, the launch row
    // below.
    internal sealed class GameCard : RoundCard
    {
        /// <summary>
        /// Raised only for a left click whose point lies inside CoverBox, after the base click
        /// handling.
        /// </summary>
        public event EventHandler CoverClicked;
        /// <summary>
        /// Public so owners can hook its Click. The constructor adds it as a child, and
        /// ArrangeChildren positions it on every layout.
        /// </summary>
        public readonly RalmevelButton SwitchButton = new RalmevelButton(
            "Switch game",
            RalmevelButton.Kind.Ghost,
            "swap") { FaceHeight = 34, IconSize = 14, TextPx = 13f, Tracking = 0f, AccessibleName = "Switch game" };

        private string title = "";
        private string subtitle = "";
        private Image cover;
        private Image backdrop;
        private string coverName = "";
        /// <summary>
        /// A null or empty count hides the count pill beside the heading.
        /// </summary>
        private string count;
        /// <summary>
        /// These four stay null until AttachLaunchRow, and ArrangeChildren tests only launchButton
        /// before using all of them.
        /// </summary>
        private Control pathField;
        private RalmevelButton chooseButton;
        private RalmevelButton launchButton;
        private Label message;
        private bool coverHover;

        public GameCard()
        {
            SwitchButton.Size = new Size(140, 38);
            Controls.Add(SwitchButton);
            AccessibleName = "Current game";
        }

        public void SetGame(string title, string subtitle, Image cover, Image backdrop, string coverName)
        {
            this.title = title ?? "";
            this.subtitle = subtitle ?? "";
            this.cover = cover;
            this.backdrop = backdrop;
            // When coverName is null the placeholder falls back to the title, but an empty string
            // is kept as given.
            this.coverName = coverName ?? this.title;
            AccessibleDescription = this.title;
            Invalidate();
        }

        /// <summary>
        /// Repaints only when the text actually changes.
        /// </summary>
        public void SetCount(string text)
        {
            if (count == text)
            {
                return;
            }

            count = text;
            Invalidate();
        }

        /// <summary>
        /// All four controls are expected. Both buttons get 14 px untracked text to match the row,
        /// and PerformLayout then runs ArrangeChildren at once so they are placed immediately.
        /// </summary>
        public void AttachLaunchRow(Control path, RalmevelButton choose, RalmevelButton launch, Label note)
        {
            pathField = path;
            chooseButton = choose;
            launchButton = launch;
            message = note;
            foreach (RalmevelButton button in new RalmevelButton[] { choose, launch })
            {
                button.TextPx = 14f;
                button.Tracking = 0f;
            }
            Controls.AddRange(new Control[] { path, choose, launch, note });
            PerformLayout();
        }

        /// <summary>
        /// The cover column is a fixed 148 px wide at 20,20 and fills the height minus 40, but
        /// never less than 60. At Height 260 it is 220 px tall.
        /// </summary>
        private Rectangle CoverBox
        {
            get { return new Rectangle(20, 20, 148, Math.Max(60, Height - 40)); }
        }

        protected override void ArrangeChildren()
        {
            // The text column starts at 20 + 148 + 20 = 188 and ends 20 px from the right edge.
            int left = CoverBox.Right + 20;
            int right = Width - 20;

            // The switch chip in the top band, right aligned.
            int switchWidth = SwitchButton.GetPreferredSize(Size.Empty).Width;
            // Math.Max stops the chip from crossing into the cover column when the card is narrow.
            SwitchButton.SetBounds(Math.Max(left, right - switchWidth), 14, switchWidth, 38);

            if (launchButton == null)
            {
                return;
            }

            // The launch row pinned to the bottom edge: path field on the
            // left, choose and launch buttons right aligned, note below.
            int bottom = Height - 20;
            int noteY = bottom - 18;
            // Worked through for Height 260: bottom 240, noteY 222, and controlTop 222 - 10 - 48 =
            // 164, so the 48 px buttons end 10 px above the note line.
            int controlTop = noteY - 10 - 48;
            int launchWidth = launchButton.GetPreferredSize(Size.Empty).Width;
            int chooseWidth = chooseButton.GetPreferredSize(Size.Empty).Width;
            // The row is laid out right to left: launch flush right, choose 10 px before it, then
            // the path field takes the rest of the space, at least 60 px. The field is 2 px lower
            // and 44 px high so it centres in the 48 px row.
            launchButton.SetBounds(right - launchWidth, controlTop, launchWidth, 48);
            chooseButton.SetBounds(launchButton.Left - 10 - chooseWidth, controlTop, chooseWidth, 48);
            pathField.SetBounds(left, controlTop + 2, Math.Max(60, chooseButton.Left - 10 - left), 44);
            message.SetBounds(left, noteY, Math.Max(20, right - left), 18);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Invalidates only when the hover state flips. The area is inflated by 10 and 12 px so
            // the rotated card, its shadow and the swap pin, which reach past CoverBox, repaint
            // too.
            bool hover = CoverBox.Contains(e.Location);
            if (hover != coverHover)
            {
                coverHover = hover;
                Invalidate(Rectangle.Inflate(CoverBox, 10, 12));
            }

            Cursor = hover ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (coverHover)
            {
                coverHover = false;
                Invalidate(Rectangle.Inflate(CoverBox, 10, 12));
            }

            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && CoverBox.Contains(e.Location) && CoverClicked != null)
            {
                CoverClicked(this, EventArgs.Empty);
            }
        }

        protected override void PaintSurface(Graphics g, GraphicsPath shape)
        {
            // The backdrop is filled through the card's shape, so it follows the rounded outline.
            if (backdrop != null)
            {
                RalmevelUi.FillImage(g, shape, new Rectangle(0, 0, Width, Height), backdrop);
            }

            Rectangle box = CoverBox;
            // Skips the cover when the clip excludes it, for example when only the text area was
            // invalidated. The inflation matches the one used for hover invalidation.
            if (g.IsVisible(Rectangle.Inflate(box, 8, 10)))
            {
                PaintCover(g, box);
            }

            int left = box.Right + 20;
            int right = Width - 20;
            Font heading = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f);
            RalmevelUi.Line(
                g,
                "CURRENT GAME",
                heading,
                RalmevelUi.Muted,
                new Rectangle(left, 20, Math.Max(10, right - left), 24),
                0.8f,
                false,
                false);
            if (!string.IsNullOrEmpty(count))
            {
                // The count pill beside the heading.
                Font pillFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f);
                // The count pill sits 10 px after the tracked width of the heading text.
                Rectangle pill = new Rectangle(
                    left + RalmevelUi.Width("CURRENT GAME", heading, 0.8f) + 10,
                    22,
                    RalmevelUi.Width(count, pillFont, 0f) + 16,
                    20);
                RalmevelUi.Fill(g, pill, 6f, RalmevelUi.SelectFill);
                RalmevelUi.Line(g, count, pillFont, RalmevelUi.SelectText, pill, 0f, false, true);
            }

            RalmevelUi.Line(
                g,
                title,
                RalmevelUi.FontOf(RalmevelFace.DisplayBold, 28f),
                RalmevelUi.Cream,
                new Rectangle(left, 56, Math.Max(10, right - left), 42),
                0f,
                false,
                false);
            RalmevelUi.Line(
                g,
                subtitle,
                RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14f),
                RalmevelUi.GreenHover,
                new Rectangle(left, 100, Math.Max(10, right - left), 20),
                0f,
                false,
                false);
        }

        private void PaintCover(Graphics g, Rectangle box)
        {
            // The card height is the box height minus 6, clamped to 60..204, with width two thirds
            // of that. A 220 px box gives 204 by 136.
            int height = Math.Max(60, Math.Min(box.Height - 6, 204));
            int width = height * 2 / 3;
            float cx = box.X + box.Width / 2f;
            float cy = box.Y + box.Height / 2f;

            // The card is rotated 3 degrees counter-clockwise about the box centre. The state is
            // restored before the pin so that the pin is drawn upright.
            GraphicsState state = g.Save();
            g.TranslateTransform(cx, cy);
            g.RotateTransform(-3f);

            RectangleF card = new RectangleF(-width / 2f, -height / 2f, width, height);
            // A black copy at alpha 102, offset 6 px down, forms the drop shadow under the cream
            // card.
            RalmevelUi.Fill(g, new RectangleF(card.X, card.Y + 6, card.Width, card.Height), 12f, Color.FromArgb(102, 0, 0, 0));
            RalmevelUi.Fill(g, card, 12f, RalmevelUi.Cream);

            // Insetting the image 4 px on each side leaves a cream border around it.
            Rectangle image = new Rectangle((int)card.X + 4, (int)card.Y + 4, width - 8, height - 8);
            using (GraphicsPath shape = RalmevelUi.Round(image, 8f))
            {
                if (cover != null)
                {
                    RalmevelUi.FillImage(g, shape, image, cover);
                }
                else
                {
                    RalmevelUi.DrawCoverPlaceholder(g, shape, image, coverName, 30f);
                }

                // While hovered, the cover is darkened with translucent black inside its rounded
                // shape.
                if (coverHover)
                {
                    using (SolidBrush shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                    {
                        g.FillPath(shadow, shape);
                    }
                }
            }

            g.Restore(state);

            // The green swap button in the cover's bottom-right corner.
            Rectangle pin = new Rectangle((int)(cx + width / 2f) - 24, (int)(cy + height / 2f) - 26, 32, 32);
            using (SolidBrush shadow = new SolidBrush(RalmevelUi.DeepGreen))
            {
                // A darker circle 3 px lower gives the green button a raised look.
                g.FillEllipse(shadow, pin.X, pin.Y + 3, 32, 32);
            }
            using (SolidBrush drop = new SolidBrush(RalmevelUi.Green))
            {
                g.FillEllipse(drop, pin);
            }
            RalmevelUi.DrawIcon(g, "swap", new Rectangle(pin.X + 8, pin.Y + 8, 16, 16), RalmevelUi.Ink);
        }
    }
}
