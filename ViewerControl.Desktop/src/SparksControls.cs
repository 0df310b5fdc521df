using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    // The Sparks page's own controls: the amount readout, the round − and + steps, the preset
    // chips, the strip shown when the plan fixes the amount, and the refill dial.

    /// <summary>The Sparks per claim as a large number, with a caption and a detail line; a lock
    /// shows when the plan fixes the amount.</summary>
    internal sealed class SparksAmountDisplay : RalmevelSurface
    {
        private int value;
        private bool locked;
        private string detail = "";

        public SparksAmountDisplay()
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            Size = new Size(220, 84);
        }

        /// <summary>
        /// These properties are write-only. Each one repaints and refreshes the accessible text
        /// only when the value actually changes.
        /// </summary>
        public int Value { set { if (this.value != value) { this.value = value; Changed(); } } }
        public bool Locked { set { if (locked != value) { locked = value; Changed(); } } }
        /// <summary>
        /// Null is stored as an empty detail, so painting and the accessible description never see
        /// null.
        /// </summary>
        public string Detail { set { value = value ?? ""; if (detail != value) { detail = value; Changed(); } } }

        private void Changed()
        {
            AccessibleName = value + " Sparks per claim";
            AccessibleDescription = detail + (locked ? " (set by your plan)" : "");
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            Font number = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 44);
            // Invariant "N0" always groups with commas and drops decimals, so 1500 is drawn as
            // "1,500" whatever the PC's culture.
            string text = value.ToString("N0", CultureInfo.InvariantCulture);
            int width = Math.Min(Width, RalmevelUi.Width(text, number, 0.5f));
            RalmevelUi.DrawIcon(g, "sparks", new Rectangle(0, 16, 26, 26), RalmevelUi.Yellow);
            RalmevelUi.Line(g, text, number, locked ? RalmevelUi.Soft : RalmevelUi.Cream, new Rectangle(34, 0, Math.Max(10, Width - 34), 56), 0.5f);
            // The caption sits 10 px after the number. A 100 px wide number puts it at 34 + 100 +
            // 10 = 144 px, and it never starts past Width − 10.
            int after = Math.Min(Width - 10, 34 + width + 10);
            RalmevelUi.Line(g, "SPARKS", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12), RalmevelUi.Muted, new Rectangle(after, 24, Math.Max(10, Width - after), 24), 0.96f);
            int detailX = 0;
            if (locked)
            {
                RalmevelUi.DrawIcon(g, "lock", new Rectangle(0, 62, 14, 14), RalmevelUi.Muted);
                // With the lock shown, the detail line moves 20 px right to clear the 14 px icon.
                detailX = 20;
            }
            RalmevelUi.Line(g, detail, RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), RalmevelUi.Muted, new Rectangle(detailX, 58, Math.Max(10, Width - detailX), 22));
        }
    }

    /// <summary>A round − or + step.</summary>
    internal sealed class SparksStepButton : RalmevelPressable
    {
        private readonly bool plus;

        public SparksStepButton(bool plus)
        {
            this.plus = plus;
            AccessibleName = plus ? "Increase" : "Decrease";
            Margin = Padding.Empty;
            Size = new Size(36, 36);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            Color fill, line, ink;
            Colors(false, out fill, out line, out ink);
            // One pixel less than the smaller side keeps the 1 px outline inside the control, and
            // the disc is centred in a non-square control.
            float d = Math.Min(Width, Height) - 1;
            RectangleF disc = new RectangleF((Width - d) / 2, (Height - d) / 2, d, d);
            using (SolidBrush brush = new SolidBrush(fill)) g.FillEllipse(brush, disc);
            using (Pen pen = new Pen(Focused && ShowFocusCues ? RalmevelUi.Green : line, Focused && ShowFocusCues ? 2f : 1f)) g.DrawEllipse(pen, disc);
            // Each arm is a fifth of the diameter, so the 36 px button (d = 35) gets a 14 px bar.
            float cx = Width / 2f, cy = Height / 2f, arm = d * 0.2f;
            using (Pen pen = new Pen(ink, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(pen, cx - arm, cy, cx + arm, cy);
                if (plus) g.DrawLine(pen, cx, cy - arm, cx, cy + arm);
            }
        }
    }

    /// <summary>A preset chip for one amount (Sparks or minutes); green while selected.</summary>
    internal sealed class SparksChip : RalmevelPressable
    {
        private bool selected;

        public SparksChip(string text, int amount)
        {
            Text = text;
            Amount = amount;
            AccessibleName = text;
            Margin = Padding.Empty;
            // The chip sizes itself once, from its text at construction: text plus 24 px but at
            // least 44 px wide, and 34 px high.
            Size = GetPreferredSize(Size.Empty);
        }

        public int Amount { get; private set; }

        public bool Selected
        {
            get { return selected; }
            set { if (selected != value) { selected = value; AccessibleDescription = value ? "Selected" : null; Invalidate(); } }
        }

        private Font ChipFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13); } }

        public override Size GetPreferredSize(Size proposedSize)
        {
            return new Size(Math.Max(44, RalmevelUi.Width(Text ?? "", ChipFont) + 24), 34);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            Color fill, line, ink;
            Colors(selected, out fill, out line, out ink);
            RectangleF face = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            RalmevelUi.Fill(g, face, 10, fill);
            RalmevelUi.Stroke(g, face, 10, Focused && ShowFocusCues ? RalmevelUi.Green : line, Focused && ShowFocusCues || selected ? 1.5f : 1f);
            RalmevelUi.Line(g, Text, ChipFont, ink, new Rectangle(4, 0, Width - 8, Height), 0, false, true);
        }
    }

    /// <summary>Shown over the preset chips when the plan fixes the amount: a lock, the message
    /// pill and the Compare plans button.</summary>
    internal sealed class SparksLockStrip : RalmevelSurface
    {
        private readonly Pill message = new Pill { Dot = false, Tracking = 0.4f };
        private readonly RalmevelButton compare = new RalmevelButton("Compare plans", RalmevelButton.Kind.Outline, null)
        {
            TextPx = 13, Tracking = 0, FaceHeight = 34, AccessibleName = "Compare plans",
        };

        public SparksLockStrip()
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.Grouping;
            AccessibleName = "Sparks amount set by your plan";
            message.Set("SET BY YOUR PLAN", RalmevelUi.InsetAlt, RalmevelUi.Soft);
            compare.Surface = RalmevelUi.Inset;
            Controls.Add(message);
            Controls.Add(compare);
            Size = new Size(400, 46);
        }

        public RalmevelButton Compare { get { return compare; } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Everything is centred in the top 46 px band even if the strip is taller, so the 38
            // px button sits at y = 4. The button stays at least 40 px from the left, clear of the
            // lock icon.
            int width = compare.GetPreferredSize(Size.Empty).Width, band = Math.Min(Height, 46);
            compare.SetBounds(Math.Max(40, Width - 6 - width), (band - 38) / 2, width, 38);
            // A hidden button frees the strip's width for the message, less 8 px.
            int right = compare.Visible ? compare.Left - 8 : Width - 8;
            message.SetBounds(36, (band - 24) / 2, Math.Max(10, Math.Min(message.PreferredWidth, right - 36)), 24);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            RectangleF face = new RectangleF(0.5f, 0.5f, Width - 1, Math.Min(Height, 46) - 1);
            RalmevelUi.Fill(g, face, 12, RalmevelUi.Inset);
            RalmevelUi.Stroke(g, face, 12, RalmevelUi.Edge);
            RalmevelUi.DrawIcon(g, "lock", new Rectangle(12, (int)(face.Height - 16) / 2, 16, 16), RalmevelUi.Muted);
        }
    }

    /// <summary>The refill timer as a dial: the ring fills as the interval grows toward two hours,
    /// the minutes in the middle; off greys it, and a lock shows when the plan fixes it.</summary>
    internal sealed class SparksRefillDial : RalmevelSurface
    {
        private int minutes = 120;
        private bool on = true;
        private bool locked;

        public SparksRefillDial()
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.StaticText;
            Size = new Size(118, 118);
            Changed();
        }

        public int Minutes { set { if (minutes != value) { minutes = value; Changed(); } } }
        public bool On { set { if (on != value) { on = value; Changed(); } } }
        public bool Locked { set { if (locked != value) { locked = value; Changed(); } } }

        private void Changed()
        {
            AccessibleName = on ? "Refill every " + minutes + " minutes" : "Timed refills off";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            // The stroke is 8% of the diameter but at least 6 px, so 118 px gives 9.44. The ring
            // is inset by half the stroke so the stroke stays inside the control.
            float d = Math.Min(Width, Height), thick = Math.Max(6, d * 0.08f);
            RectangleF ring = new RectangleF((Width - d) / 2 + thick / 2, (Height - d) / 2 + thick / 2, d - thick, d - thick);
            using (Pen track = new Pen(RalmevelUi.Edge, thick)) g.DrawEllipse(track, ring);
            // 120 minutes is the longest interval, a full ring.
            float sweep = 360f * Math.Max(0, Math.Min(120, minutes)) / 120f;
            // A zero sweep draws only the track. Otherwise the arc runs clockwise from the top: 45
            // minutes sweeps 360 × 45 / 120 = 135°.
            if (sweep > 0)
                using (Pen arc = new Pen(on ? RalmevelUi.Green : RalmevelUi.Gray, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(arc, ring, -90, sweep);
            int cx = Width / 2, cy = Height / 2;
            // The number scales with the dial at 26% of the diameter, at least 14, so 118 px gives
            // about 30.7.
            Font number = RalmevelUi.FontOf(RalmevelFace.DisplayBold, Math.Max(14, d * 0.26f));
            RalmevelUi.Line(g, on ? minutes.ToString(CultureInfo.InvariantCulture) : "OFF", number, on ? RalmevelUi.Cream : RalmevelUi.Muted,
                new Rectangle(0, cy - (int)(d * 0.2f), Width, (int)(d * 0.3f)), 0, false, true);
            RalmevelUi.Line(g, on ? "MIN" : "REFILLS", RalmevelUi.FontOf(RalmevelFace.BodyExtra, Math.Max(9, d * 0.09f)), RalmevelUi.Muted,
                new Rectangle(0, cy + (int)(d * 0.1f), Width, (int)(d * 0.14f)), 0.8f, false, true);
            if (locked)
            {
                // The lock sits above the number, 34% of the diameter up from the centre, and is
                // at least 10 px square.
                int size = Math.Max(10, (int)(d * 0.12f));
                RalmevelUi.DrawIcon(g, "lock", new Rectangle(cx - size / 2, cy - (int)(d * 0.34f), size, size), RalmevelUi.Muted);
            }
        }
    }
}
