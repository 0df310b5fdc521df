/*
 * Own-painted Windows Forms controls for the overlay design panel, plus a loader for the app-local
 * fonts. Every control turns on user painting with double buffering, fills its whole client area
 * itself, draws rounded shapes through RalmevelUi helpers, and calls Theme.Lock at the end of its
 * constructor. The interactive controls track hover through mouse enter and leave and repaint on
 * each change. Segments and preset tiles also take a Selected flag set by the caller, and focused
 * controls draw a ring only when focus cues are shown. OverlaySegmentBar lays out its child
 * controls as equal-width segments. OverlayFonts loads embedded TTF files once and hands out
 * cached Font objects keyed by face and rounded pixel size, falling back to Segoe UI.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ViewerControl.Desktop {
    // The overlay design studio controls: the bordered segmented control, page title with
    // inline helper text, keybind labels, count chip, pill switch, the layout preset tiles
    // with their miniature preview, and the color-swatch tile. Own-painted on the shared
    // RalmevelUi tokens and locked by Theme.Lock like every other control.

    // The segmented header: one inset pill with a hairline frame holding equal-width segments.
    internal sealed class OverlaySegmentBar : Panel {
        internal OverlaySegmentBar() {
            // User painting with AllPaintingInWmPaint and double buffering lets the paint
            // overrides draw the whole frame in one pass, and ResizeRedraw repaints the rounded
            // pill whenever the bar changes size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = RalmevelUi.Inset;
            // 4px inset so the segments sit inside the pill frame
            Padding = new Padding(4);
            Theme.Lock(this);
        }
        // equal segments fill the pill exactly; integer rounding is spread so the segments
        // never leave a seam.
        protected override void OnLayout(LayoutEventArgs levent) {
            // Children are placed in Controls order, so the order in which segments are added is
            // their left-to-right order; this layout uses its own fixed 4px inset rather than
            // reading Padding.
            Control[] segments = Controls.Cast<Control>().ToArray();
            if (segments.Length == 0) {
                return;
            }
            // Width - 8 removes the 4px inset on both sides, and the floor of one pixel per
            // segment keeps every width positive on a very narrow bar.
            int contentWidth = Math.Max(segments.Length, Width - 8);
            int left = 4;
            for (int i = 0; i < segments.Length; i++) {
                // Each segment spans the gap between two cumulative boundaries, so rounding never
                // accumulates: at Width 309 with three segments, contentWidth is 301, the
                // boundaries are 0, 100, 200 and 301, and the widths come out 100, 100 and 101.
                int next = contentWidth * (i + 1) / segments.Length;
                int previous = contentWidth * i / segments.Length;
                // Segments sit 4px from the top and take Height - 8, but are never shorter than
                // 10px.
                segments[i].SetBounds(left, 4, next - previous,
                    Math.Max(10, Height - 8));
                left += next - previous;
            }
        }
        // the card tone fills all client space first, so the rounded pill composites over an
        // opaque background.
        protected override void OnPaintBackground(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush canvas = new SolidBrush(RalmevelUi.Card)) {
                g.FillRectangle(canvas, ClientRectangle);
            }
            // Save and Restore bracket the smoothing, so the changed rendering mode does not carry
            // over to later drawing on this Graphics.
            GraphicsState state = g.Save();
            RalmevelUi.Smooth(g);
            // The half-pixel offset and the 1.5px shrink keep the 1px hairline inside the client
            // area on all four sides.
            RectangleF pill = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            RalmevelUi.Fill(g, pill, 11f, RalmevelUi.Inset);
            RalmevelUi.Stroke(g, pill, 11f, RalmevelUi.Edge);
            g.Restore(state);
        }
    }

    // one segment. The whole rounded item is deep-green when selected, with the select border.
    internal sealed class OverlaySegment : Button {
        /// <summary>
        /// Key is kept apart from the caption in Text and is never read inside this class.
        /// </summary>
        internal readonly string Key;
        private bool selected;
        private bool hover;
        internal OverlaySegment(string text, string key) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Key = key;
            Text = text;
            AccessibleRole = AccessibleRole.PageTab;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = RalmevelUi.Inset;
            // With UseMnemonic off, an ampersand in the caption is drawn literally instead of
            // becoming an access-key underline.
            UseMnemonic = false;
            Cursor = Cursors.Hand;
            Margin = Padding.Empty;
            Theme.Lock(this);
        }
        internal bool Selected {
            get { return selected; }
            set {
                // Assigning the same value returns early, so a caller can reassign Selected on
                // every segment without repainting the unchanged ones.
                if (selected == value) {
                    return;
                }
                selected = value;
                // Only the selected segment carries an accessible description, and clearing it to
                // null removes the hint when selection moves away.
                AccessibleDescription = value ? "Selected section" : null;
                Invalidate();
            }
        }
        protected override void OnMouseEnter(EventArgs e) {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }
        /// <summary>
        /// Left empty because OnPaint fills the whole client rectangle itself, so a separate
        /// background erase would only be overdrawn.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
        }
        protected override void OnPaint(PaintEventArgs e) {
            // paint the pill tone first so the rounded tile composites over opaque.
            Graphics canvas = e.Graphics;
            using (SolidBrush pill = new SolidBrush(RalmevelUi.Inset)) {
                canvas.FillRectangle(pill, ClientRectangle);
            }
            // The tile is inset 1px on each side, so two neighbouring highlighted segments keep a
            // 2px strip of pill tone between them.
            RectangleF tile = new RectangleF(1, 0, Width - 2, Height);
            // Selection wins over hover: a hovered segment that is selected still paints deep
            // green.
            if (selected || hover) {
                GraphicsState state = canvas.Save();
                RalmevelUi.Smooth(canvas);
                RalmevelUi.Fill(canvas, tile, 8f, selected ? RalmevelUi.DeepGreen : RalmevelUi.NavHover);
                if (selected) {
                    // Shrinking by half a pixel keeps the 1px select border inside the filled
                    // tile.
                    RalmevelUi.Stroke(canvas, RectangleF.Inflate(tile, -0.5f, -0.5f), 8f, RalmevelUi.SelectBorder);
                }
                canvas.Restore(state);
            }
            // Text colour precedence is selected, then enabled, then disabled gray; the text box
            // is inset 2px from each side.
            RalmevelUi.Line(canvas, Text, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f),
                selected ? RalmevelUi.SelectText : Enabled ? RalmevelUi.Soft : RalmevelUi.Gray,
                new Rectangle(2, 0, Width - 4, Height), 0f, false, true);
            // The ring is drawn 2px inside the tile, only while the control has focus and Windows
            // Forms reports that focus cues should show.
            if (Focused && ShowFocusCues) {
                GraphicsState state = canvas.Save();
                RalmevelUi.Smooth(canvas);
                RalmevelUi.Stroke(canvas, RectangleF.Inflate(tile, -2, -2), 7f, RalmevelUi.Green, 1.5f);
                canvas.Restore(state);
            }
        }
    }

    // the studio header: the title with the muted helper line below it. Non-interactive, so
    // it never takes keyboard focus.
    internal sealed class OverlayTitle : Control {
        /// <summary>
        /// Both strings start empty, so OnPaint can draw before Set is first called.
        /// </summary>
        private string title = "";
        private string detail = "";
        internal OverlayTitle() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = RalmevelUi.Card;
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            Theme.Lock(this);
        }
        /// <summary>
        /// Null arguments become empty strings, and the same values go into the accessible name and
        /// description so assistive tools read what is painted.
        /// </summary>
        internal void Set(string title, string detail) {
            this.title = title ?? "";
            this.detail = detail ?? "";
            AccessibleName = this.title;
            AccessibleDescription = this.detail;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush canvas = new SolidBrush(BackColor)) {
                g.FillRectangle(canvas, ClientRectangle);
            }
            // The title band covers y 2 to 28 and the detail band y 29 to 49, so about 50px of
            // height shows both lines.
            RalmevelUi.Line(g, title, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 17f), RalmevelUi.Cream,
                new Rectangle(0, 2, Width, 26), 0f, false, false);
            // the detail is simply cut at the panel edge when it does not fit.
            RalmevelUi.Line(g, detail, RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), RalmevelUi.Muted,
                new Rectangle(0, 29, Width, 20), 0f, false, false);
        }
    }

    // a keybind entry: a small 18x10 color pill followed by the label text.
    internal sealed class OverlayKeyLabel : Control {
        /// <summary>
        /// The pill colour is fixed at construction; nothing in this class changes it afterwards.
        /// </summary>
        private readonly Color key;
        internal OverlayKeyLabel(string text, Color key) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text;
            this.key = key;
            BackColor = RalmevelUi.Card;
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            AccessibleName = text;
            Theme.Lock(this);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush canvas = new SolidBrush(BackColor)) {
                g.FillRectangle(canvas, ClientRectangle);
            }
            GraphicsState state = g.Save();
            RalmevelUi.Smooth(g);
            // The pill is vertically centred, so at Height 24 it spans y 7 to 17, and the 5px
            // radius on a 10px height makes both ends fully round.
            RalmevelUi.Fill(g, new RectangleF(0, (Height - 10) / 2f, 18, 10), 5f, key);
            g.Restore(state);
            // The label starts at x 26, leaving 8px between the 18px pill and the text.
            RalmevelUi.Line(g, Text, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13.5f), RalmevelUi.Body,
                new Rectangle(26, 0, Width - 26, Height), 0f, false, false);
        }
    }

    // a status chip: a deep-green pill with the select border and a green dot, sized to its
    // own text width.
    internal sealed class OverlayChip : Control {
        internal OverlayChip(string text) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text;
            AccessibleName = text;
            AccessibleRole = AccessibleRole.StaticText;
            TabStop = false;
            BackColor = RalmevelUi.Card;
            // The width is measured once from the constructor text: the extra 40px cover the 26px
            // lead-in for the dot plus a 14px right margin, so a 60px caption gives a 100px chip;
            // later changes to Text do not resize it.
            Size = new Size(RalmevelUi.Width(text, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f)) + 40, 28);
            Theme.Lock(this);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush canvas = new SolidBrush(BackColor)) {
                g.FillRectangle(canvas, ClientRectangle);
            }
            GraphicsState state = g.Save();
            RalmevelUi.Smooth(g);
            RectangleF pill = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // A radius of Height / 2 makes both ends semicircular at any height.
            RalmevelUi.Fill(g, pill, Height / 2f, RalmevelUi.DeepGreen);
            RalmevelUi.Stroke(g, pill, Height / 2f, RalmevelUi.SelectBorder);
            using (SolidBrush dot = new SolidBrush(RalmevelUi.Green)) {
                // The 8px dot runs from x 12 to x 20, leaving a 6px gap before the text at x 26.
                g.FillEllipse(dot, 12, (Height - 8) / 2f, 8, 8);
            }
            g.Restore(state);
            RalmevelUi.Line(g, Text, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f), RalmevelUi.SelectText,
                new Rectangle(26, 0, Width - 30, Height), 0f, false, false);
        }
    }

    // the show-overlay switch: a 36x20 track with a 14px thumb at x+3 (off) / right-17 (on),
    // green when on, the switch-off tone when off, the label to its right.
    internal sealed class OverlaySwitch : CheckBox {
        private bool hover;
        internal OverlaySwitch() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With AutoSize off, the caller sets the bounds and the painted layout follows Width
            // and Height.
            AutoSize = false;
            BackColor = RalmevelUi.Card;
            ForeColor = RalmevelUi.Cream;
            Cursor = Cursors.Hand;
            UseMnemonic = false;
            Theme.Lock(this);
        }
        protected override void OnMouseEnter(EventArgs e) {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }
        /// <summary>
        /// Invalidating on every Checked change, including one made from code, redraws the thumb in
        /// its new position.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) {
            Invalidate();
            base.OnCheckedChanged(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush canvas = new SolidBrush(BackColor)) {
                g.FillRectangle(canvas, ClientRectangle);
            }
            // The track is vertically centred, so at Height 28 its top is at y 4; integer division
            // rounds an odd leftover down.
            Rectangle track = new Rectangle(0, (Height - 20) / 2, 36, 20);
            GraphicsState state = g.Save();
            RalmevelUi.Smooth(g);
            // Disabled overrides both states; otherwise hover swaps the on track to the hover
            // green and the off track to gray.
            RalmevelUi.Fill(g, track, 10f,
                !Enabled ? RalmevelUi.InsetAlt
                : Checked ? (hover ? RalmevelUi.GreenHover : RalmevelUi.Green)
                : (hover ? RalmevelUi.Gray : RalmevelUi.SwitchOff));
            using (SolidBrush thumb = new SolidBrush(Checked ? RalmevelUi.AccentText : RalmevelUi.Cream)) {
                // When on, the thumb x is track.Right - 17 = 19, so the 14px thumb ends 3px before
                // the 36px track's edge; when off it sits at x 3, and vertically it stays 3px
                // inside the 20px track.
                g.FillEllipse(thumb, Checked ? track.Right - 17 : track.X + 3, track.Y + 3, 14, 14);
            }
            // the focus ring outsets the track by 2px
            if (Focused && ShowFocusCues) {
                // The 12px radius is the track's 10px radius plus the 2px outset, so the ring
                // stays parallel to the track.
                RalmevelUi.Stroke(g, Rectangle.Inflate(track, 2, 2), 12f, RalmevelUi.GreenHover, 1.5f);
            }
            g.Restore(state);
            // The label starts at x 46, 10px after the end of the track.
            RalmevelUi.Line(g, Text, RalmevelUi.FontOf(RalmevelFace.BodyBold, 13f),
                Enabled ? RalmevelUi.Body : RalmevelUi.Gray,
                new Rectangle(46, 0, Width - 46, Height), 0f, false, false);
        }
    }

    // one of the visual layout presets: a rounded inset tile holding a miniature card that
    // shows the preset's arrangement as colored blocks (green, yellow, cyan, gray), with the
    // label below. Selected is the deep-green filled tile with a green border.
    internal sealed class OverlayPresetTile : Button {
        internal readonly string Key;
        /// <summary>
        /// Fixed at construction, this flag chooses the card width and the block arrangement that
        /// OnPaint draws.
        /// </summary>
        private readonly bool portrait;
        private bool selected;
        private bool hover;
        internal OverlayPresetTile(string key, string label, bool portrait) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Key = key;
            Text = label;
            this.portrait = portrait;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = RalmevelUi.Card;
            UseMnemonic = false;
            Cursor = Cursors.Hand;
            Theme.Lock(this);
        }
        internal bool Selected {
            get { return selected; }
            set {
                if (selected == value) {
                    return;
                }
                selected = value;
                AccessibleDescription = value ? "Current layout" : null;
                Invalidate();
            }
        }
        protected override void OnMouseEnter(EventArgs e) {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
        }
        // one block of the miniature, positioned in fractions of the card. A ghost block is a
        // dashed outline with a short bar inside instead of a solid fill.
        private void Block(Graphics g, RectangleF screen, float x, float y, float w, float h,
                Color color, bool pill, bool ghost) {
            // Fractions map into the card: on the 34x58 portrait card, x 0.07 and w 0.6 give a
            // block 2.38px in from the card's left and 20.4px wide; heights are floored at 3px so
            // thin blocks stay visible.
            RectangleF block = new RectangleF(screen.X + screen.Width * x, screen.Y + screen.Height * y,
                screen.Width * w, Math.Max(3, screen.Height * h));
            // Pill blocks use half their height as the radius to get round ends; other blocks keep
            // a small 2.5px corner.
            float radius = pill ? block.Height / 2 : 2.5f;
            if (ghost) {
                using (GraphicsPath path = RalmevelUi.Round(block, radius))
                using (Pen dash = new Pen(color, 1.3f) { DashStyle = DashStyle.Dash }) {
                    g.DrawPath(dash, path);
                }
                using (SolidBrush bar = new SolidBrush(color)) {
                    // The inner bar starts 3px in, is 2px tall around the vertical middle, and
                    // spans 55% of the block width but at least 2px.
                    g.FillRectangle(bar, block.X + 3, block.Y + block.Height / 2 - 1,
                        Math.Max(2, block.Width * 0.55f), 2);
                }
            } else {
                RalmevelUi.Fill(g, block, radius, color);
            }
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush canvas = new SolidBrush(RalmevelUi.Card)) {
                g.FillRectangle(canvas, ClientRectangle);
            }
            GraphicsState state = g.Save();
            RalmevelUi.Smooth(g);
            RectangleF tile = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Fill precedence is selected, then hover only while enabled, then the inset tone.
            RalmevelUi.Fill(g, tile, 12f, selected ? RalmevelUi.DeepGreen : (hover && Enabled) ? RalmevelUi.NavHover : RalmevelUi.Inset);
            // The selected border is 1.5px green; every other state uses a 1px line.
            RalmevelUi.Stroke(g, tile, 12f, selected ? RalmevelUi.Green : hover ? RalmevelUi.ButtonLine : RalmevelUi.Edge,
                selected ? 1.5f : 1);
            // portrait miniature card: 34x58; landscape: 104x58
            float tileWidth = portrait ? 34 : 104;
            float tileHeight = 58;
            RectangleF card = new RectangleF((Width - tileWidth) / 2, 10, tileWidth, tileHeight);
            RalmevelUi.Fill(g, card, portrait ? 6 : 5, Color.FromArgb(31, 38, 50));
            RalmevelUi.Stroke(g, card, portrait ? 6 : 5, Color.FromArgb(52, 61, 78));
            // Only the key "minimal" turns every block into the ghost style; any other key draws
            // solid blocks.
            bool minimal = Key == "minimal";
            Color green = RalmevelUi.Green;
            Color yellow = RalmevelUi.Yellow;
            Color cyan = Color.FromArgb(37, 244, 238);
            Color gray = Color.FromArgb(120, 154, 163, 181);
            if (portrait) {
                // green, yellow and cyan blocks stacked in one column; gray bar along the bottom.
                float left = Key == "left" ? 0.07f : Key == "right" ? 0.33f : 0.12f;
                float narrow = Key == "left" || Key == "right" ? 0.6f : 0.76f;
                Block(g, card, left, 0.07f, narrow, 0.12f, green, false, minimal);
                Block(g, card, left, 0.25f, narrow, 0.10f, yellow, true, minimal);
                Block(g, card, left, 0.42f, narrow, 0.12f, cyan, false, minimal);
                Block(g, card, 0.07f, 0.72f, 0.86f, 0.20f, gray, false, minimal);
            } else {
                // a green block and a yellow pill, placed on the left or right half by preset.
                float greenX = Key == "right" ? 0.58f : 0.05f;
                float positiveX = Key == "left" ? 0.05f : 0.58f;
                float passive = Key == "left" || Key == "right" ? 0.38f : 0.09f;
                Block(g, card, greenX, 0.09f, 0.37f, 0.20f, green, false, minimal);
                Block(g, card, positiveX, passive, 0.37f, 0.16f, yellow, true, minimal);
            }
            g.Restore(state);
            // The label fills a 24px band that starts 30px above the bottom, inset 6px on each
            // side.
            RalmevelUi.Line(g, Text, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f),
                selected ? RalmevelUi.SelectText : Enabled ? RalmevelUi.Body : RalmevelUi.Gray,
                new Rectangle(6, Height - 30, Width - 12, 24),
                0f, false, true);
            if (Focused && ShowFocusCues) {
                // The same state variable is reused for a second Save because the first saved
                // state has already been restored.
                state = g.Save();
                RalmevelUi.Smooth(g);
                // The 3px inset and 9px radius keep the ring parallel to the tile's 12px-radius
                // corners.
                RalmevelUi.Stroke(g, RectangleF.Inflate(tile, -3, -3), 9f, RalmevelUi.GreenHover, 2f);
                g.Restore(state);
            }
        }
    }

    // a color control: a rounded tile with a 22px tall rounded swatch, the muted label and the
    // color HEX readout below it.
    internal sealed class OverlaySwatch : Button {
        private bool hover;
        /// <summary>
        /// The swatch starts black and the readout empty until the caller sets them, and the two
        /// are independent: the readout text is never derived from the colour here.
        /// </summary>
        private Color swatch = Color.Black;
        private string hex = "";
        internal OverlaySwatch(string label) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = label;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = RalmevelUi.Card;
            UseMnemonic = false;
            Cursor = Cursors.Hand;
            Theme.Lock(this);
        }
        internal Color Swatch {
            get { return swatch; }
            set {
                // This setter repaints on every assignment, even when the colour does not change.
                swatch = value;
                Invalidate();
            }
        }
        internal string Hex {
            get { return hex; }
            set {
                // Null becomes an empty string, and the readout also serves as the accessible
                // description.
                hex = value ?? "";
                AccessibleDescription = hex;
                Invalidate();
            }
        }
        protected override void OnMouseEnter(EventArgs e) {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush canvas = new SolidBrush(RalmevelUi.Card)) {
                g.FillRectangle(canvas, ClientRectangle);
            }
            GraphicsState state = g.Save();
            RalmevelUi.Smooth(g);
            // the swatch keeps its own 9px inset so it does not butt the frame.
            RectangleF tile = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            RalmevelUi.Fill(g, tile, 10f, (hover && Enabled) ? RalmevelUi.NavHover : RalmevelUi.Inset);
            RalmevelUi.Stroke(g, tile, 10f, hover ? RalmevelUi.ButtonLine : RalmevelUi.Edge);
            // The swatch is 22px tall from y 9, with a 9px margin on the left and right as well,
            // and has a translucent white outline over whatever colour is set.
            RectangleF chip = new RectangleF(9, 9, Width - 18, 22);
            RalmevelUi.Fill(g, chip, 6f, swatch);
            RalmevelUi.Stroke(g, chip, 6f, Color.FromArgb(70, 255, 255, 255));
            if (Focused && ShowFocusCues) {
                RalmevelUi.Stroke(g, RectangleF.Inflate(tile, -2, -2), 8f, RalmevelUi.GreenHover,
                    2f);
            }
            g.Restore(state);
            // The label and readout rows sit at y 33 and y 48, below the swatch, which ends at y
            // 31.
            RalmevelUi.Line(g, Text, RalmevelUi.FontOf(RalmevelFace.BodyBold, 11.5f), RalmevelUi.Muted,
                new Rectangle(9, 33, Width - 18, 15), 0f, false, false);
            RalmevelUi.Line(g, hex, RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f), RalmevelUi.Cream,
                new Rectangle(9, 48, Width - 18, 16), 0f, false, false);
        }
    }

    /// <summary>The studio faces: app-local Chakra Petch / Nunito TTF outlines loaded into a
    /// private font collection, cached per face and pixel size. Chakra Petch is the display
    /// face, Nunito the body face; Segoe UI is the fallback when they cannot load.</summary>
    internal static class OverlayFonts {
        /// <summary>
        /// The collection is null both before loading and after a failed load, and Try treats null
        /// as having no embedded fonts.
        /// </summary>
        private static PrivateFontCollection collection;
        private static bool loaded;
        private static void Load() {
            if (loaded) {
                return;
            }
            // The flag is set before the work starts, so loading is attempted only once and a
            // failure is not retried.
            loaded = true;
            try {
                collection = new PrivateFontCollection();
                string[] faces = { "ChakraPetch-Bold.ttf", "ChakraPetch-SemiBold.ttf",
                    "Nunito-Bold.ttf", "Nunito-ExtraBold.ttf" };
                foreach (string face in faces) {
                    byte[] bytes = RalmevelUi.Bytes("fonts/" + face);
                    // A missing resource is skipped, so the collection can end up holding only
                    // some of the families; Get then falls back for each face separately.
                    if (bytes == null) {
                        continue;
                    }
                    // The bytes are copied into unmanaged memory that is not freed here, so the
                    // buffer stays allocated while the collection reads the font from it.
                    IntPtr handle = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, handle, bytes.Length);
                    collection.AddMemoryFont(handle, bytes.Length);
                }
            } catch (Exception) {
                collection = null;
            }
        }
        private static Font Try(string name, FontStyle style, float px) {
            Load();
            if (collection == null) {
                return null;
            }
            // Family names are matched case-insensitively and must offer the requested style; if
            // creating the font throws ArgumentException, that family is skipped and the search
            // goes on.
            foreach (FontFamily family in collection.Families) {
                if (string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase)
                        && family.IsStyleAvailable(style)) {
                    try {
                        return new Font(family, px, style, GraphicsUnit.Pixel);
                    } catch (ArgumentException) {
                        continue;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// The cache is shared by all callers: every request for the same key returns the same Font
        /// instance, fallbacks included.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Font> cache =
            new System.Collections.Generic.Dictionary<string, Font>();
        internal static Font Get(string face, float px) {
            // Sizes are rounded to one decimal and floored at 4px before they form the key, so
            // 12.46 and 12.5 share "strong|12.5" and 3 becomes 4; the invariant culture keeps the
            // decimal point the same under any locale.
            px = (float)Math.Max(4, Math.Round(px, 1));
            string key = face + "|" + px.ToString(CultureInfo.InvariantCulture);
            Font cached;
            if (cache.TryGetValue(key, out cached)) {
                return cached;
            }
            Font font;
            // "display" tries bold Chakra Petch and then a separate SemiBold family in its regular
            // style, and "strong" prefers Nunito ExtraBold; any other face string, not only
            // "body", gets the bold Nunito chain.
            if (face == "display") {
                font = Try("Chakra Petch", FontStyle.Bold, px)
                    ?? Try("Chakra Petch SemiBold", FontStyle.Regular, px);
            } else if (face == "strong") {
                font = Try("Nunito ExtraBold", FontStyle.Regular, px)
                    ?? Try("Nunito", FontStyle.Bold, px);
            } else {
                font = Try("Nunito", FontStyle.Bold, px) ?? Try("Nunito SemiBold", FontStyle.Regular, px);
            }
            // last resort: the platform UI face, only if the app-local family cannot load.
            if (font == null) {
                // The fallback is regular only for face "body"; "display", "strong" and any other
                // face get bold Segoe UI.
                font = new Font("Segoe UI", px, face == "body" ? FontStyle.Regular : FontStyle.Bold, GraphicsUnit.Pixel);
            }
            // Fallback fonts are cached too, so the family search runs only once for each face and
            // size.
            cache[key] = font;
            return font;
        }
    }
}
