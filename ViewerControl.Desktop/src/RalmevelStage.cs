/*
 * Paints a readiness panel: the mascot in the current mood, a speech bubble holding a title and
 * wrapped detail lines, a "ready" count with a progress bar, and up to four check chips in a
 * two-column grid. SetState compares the incoming values with the stored ones element by element
 * and repaints only on a difference. OnPaint lays out from the bottom edge upward, so the chip
 * grid and bar keep fixed heights and the bubble gets whatever is left. A check counts as ready
 * when its State is 2. State 1 draws a yellow dashed ring, and any other value draws a coral one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    // The mascot stage: Ralmevel in the mood of the setup, a speech bubble with
    // the current message, a readiness bar and a grid of readiness chips,
    // each with a status icon and a note.
    internal sealed class RalmevelStage : RalmevelSurface
    {
        /// <summary>
        /// These defaults show until the first SetState call.
        /// </summary>
        private string mood = "napping";
        private string title = "Not live yet";
        private string detail = "";
        private RalmevelCheck[] checks = new RalmevelCheck[0];
        private bool good;

        public RalmevelStage()
        {
            TabStop = false;
            AccessibleRole = AccessibleRole.StatusBar;
            AccessibleName = "Readiness";
        }

        public string Mood
        {
            get { return mood; }
        }

        public void SetState(string mood, string title, bool good, string detail, RalmevelCheck[] checks)
        {
            // A null checks array becomes empty, so the length comparison and the loop below never
            // see null.
            checks = checks ?? new RalmevelCheck[0];
            bool same = this.mood == mood &&
                this.title == title &&
                this.good == good &&
                this.detail == detail &&
                this.checks.Length == checks.Length;
            if (same)
            {
                for (int i = 0; i < checks.Length; i++)
                {
                    // Any difference in Label, State or Note in any position marks the state as
                    // changed.
                    if (this.checks[i].Label != checks[i].Label ||
                        this.checks[i].State != checks[i].State ||
                        this.checks[i].Note != checks[i].Note)
                    {
                        same = false;
                    }
                }
            }

            if (same)
            {
                return;
            }

            this.mood = mood;
            this.title = title ?? "";
            this.good = good;
            this.detail = detail ?? "";
            // The array is stored by reference, as given.
            this.checks = checks;
            int ready = checks.Count(delegate(RalmevelCheck c) { return c.State == 2; });
            // For example "Not live yet. Missing key. Ready to go live: 1 of 4." is the text
            // assistive tools read.
            AccessibleDescription = this.title + ". " + this.detail + " Ready to go live: " +
                ready + " of " + checks.Length + ".";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RalmevelUi.Smooth(g);
            int w = Width;

            const int chipHeight = 32;
            const int chipGap = 8;
            // Worked through for Height 200: the chip rows take 72 px, so rowTop is 128, barTop
            // 110, labelY 88, speakH 78 and the mascot is 78 px.
            int rows = chipHeight * 2 + chipGap;
            int rowTop = Height - rows;
            int barTop = rowTop - 12 - 6;
            int labelY = barTop - 6 - 16;
            int speakH = Math.Max(40, labelY - 10);
            int logomarkSize = Math.Min(92, speakH);
            // The mascot sits at x -4 and is centred vertically in the space above the label.
            RalmevelUi.DrawRalmevel(g, mood, new Rectangle(-4, Math.Max(0, (speakH - logomarkSize) / 2), logomarkSize, logomarkSize));

            int leftEdge = logomarkSize + 4;
            int titleWidth = Math.Max(60, w - leftEdge);
            Font titleFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14f);
            Font detailFont = RalmevelUi.FontOf(RalmevelFace.BodySemi, 12f);
            // The line budget is (speakH - 40) / 16, clamped to 1..4, so speakH 78 allows 2 detail
            // lines.
            int maxLines = Math.Max(1, Math.Min(4, (speakH - 10 - 20 - 10) / 16));
            List<string> lines = RalmevelUi.Wrap(detail, detailFont, titleWidth - 26, 0f, maxLines);
            // The bubble holds 30 px for the title, 2 px plus 16 px per detail line, and 10 px of
            // bottom padding, capped at speakH. Two lines give 30 + 34 + 10 = 74.
            int speakInnerH = Math.Min(speakH, 30 + (lines.Count > 0 ? 2 + 16 * lines.Count : 0) + 10);
            Rectangle speakBubble = new Rectangle(leftEdge, Math.Max(0, (speakH - speakInnerH) / 2), titleWidth, speakInnerH);
            Color speakFill = good ? RalmevelUi.SelectFill : RalmevelUi.DangerFill;
            Color speakLine = good ? RalmevelUi.SelectBorder : RalmevelUi.CoralDeep;
            Color speakTitle = good ? RalmevelUi.SelectText : RalmevelUi.CoralText;
            Color speakDetail = good ? Color.FromArgb(205, 240, 220) : Color.FromArgb(242, 210, 196);
            RalmevelUi.Fill(g, speakBubble, 12f, speakFill);
            RalmevelUi.Stroke(
                g,
                RectangleF.Inflate(speakBubble, -0.5f, -0.5f),
                11.5f,
                speakLine,
                1f);
            RalmevelUi.Line(
                g,
                title,
                titleFont,
                speakTitle,
                new Rectangle(speakBubble.X + 13, speakBubble.Y + 10, speakBubble.Width - 26, 20),
                0.3f,
                false,
                false);
            for (int i = 0; i < lines.Count; i++)
            {
                RalmevelUi.Line(
                    g,
                    lines[i],
                    detailFont,
                    speakDetail,
                    new Rectangle(speakBubble.X + 13, speakBubble.Y + 32 + 16 * i, speakBubble.Width - 26, 16),
                    0f,
                    false,
                    false);
            }

            int ready = 0;
            foreach (RalmevelCheck check in checks)
            {
                if (check.State == 2)
                {
                    ready++;
                }
            }

            Font labelFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f);
            RalmevelUi.Line(g, "Ready to go live", labelFont, RalmevelUi.Muted, new Rectangle(0, labelY, w, 16), 0f, false, false);
            // The denominator is at least 1, so an empty check list reads "0 of 1".
            RalmevelUi.Line(
                g,
                ready + " of " + Math.Max(1, checks.Length),
                labelFont,
                RalmevelUi.Muted,
                new Rectangle(0, labelY, w, 16),
                0f,
                true,
                false);

            RalmevelUi.Fill(g, new RectangleF(0, barTop, w, 6), 3f, RalmevelUi.Edge);
            if (ready > 0 && checks.Length > 0)
            {
                // The bar width is proportional to the ready share and at least 6 px, so one ready
                // check shows as a rounded dot. At w 300 with 1 of 4 ready it is 75 px.
                RalmevelUi.Fill(g, new RectangleF(0, barTop, Math.Max(6f, w * ready / (float)checks.Length), 6f), 3f, RalmevelUi.Green);
            }

            // The right column takes w - cellWidth - chipGap, so an odd pixel goes to it. At w 301
            // the columns are 146 and 147 px wide.
            int cellWidth = (w - chipGap) / 2;
            // Only the first four checks get chips, filling two rows of two.
            for (int i = 0; i < checks.Length && i < 4; i++)
            {
                DrawCheck(
                    g,
                    new Rectangle(i % 2 * (cellWidth + chipGap), rowTop + i / 2 * (chipHeight + chipGap), i % 2 == 0 ? cellWidth : w - cellWidth - chipGap, chipHeight),
                    checks[i]);
            }
        }

        /// <summary>
        /// Within a chip, the 16 px status icon sits 10 px from the left, the note is right-aligned
        /// 10 px from the right, and the label fills the space between them.
        /// </summary>
        private static void DrawCheck(Graphics g, Rectangle chip, RalmevelCheck check)
        {
            RalmevelUi.Fill(g, chip, 9f, Color.FromArgb(27, 31, 42));

            RectangleF status = new RectangleF(chip.X + 10, chip.Y + (chip.Height - 16) / 2f, 16f, 16f);
            // Ready checks get a filled green disc with a drawn tick. Any other state gets a
            // dashed ring, inset 1 px.
            if (check.State == 2)
            {
                using (SolidBrush green = new SolidBrush(RalmevelUi.Green))
                {
                    g.FillEllipse(green, status);
                }

                using (Pen mark = new Pen(RalmevelUi.AccentText, 1.8f))
                {
                    mark.StartCap = LineCap.Round;
                    mark.EndCap = LineCap.Round;
                    mark.LineJoin = LineJoin.Round;
                    g.DrawLines(
                        mark,
                        new PointF[]
                        {
                            new PointF(status.X + 4.6f, status.Y + 8.2f),
                            new PointF(status.X + 7f, status.Y + 10.6f),
                            new PointF(status.X + 11.6f, status.Y + 5.8f)
                        });
                }
            }
            else
            {
                Color color = check.State == 1 ? RalmevelUi.Yellow : RalmevelUi.Coral;
                using (Pen ring = new Pen(color, 1.8f))
                {
                    ring.DashStyle = DashStyle.Dash;
                    g.DrawEllipse(ring, RectangleF.Inflate(status, -1f, -1f));
                }
            }

            Font noteFont = RalmevelUi.FontOf(RalmevelFace.BodyBold, 11f);
            // The note width is its measured text capped at half the chip, or 0 when the note is
            // empty, in which case the label gets the full width.
            int noteWidth = string.IsNullOrEmpty(check.Note) ? 0 : Math.Min(chip.Width / 2, RalmevelUi.Width(check.Note, noteFont, 0f));
            if (noteWidth > 0)
            {
                RalmevelUi.Line(
                    g,
                    check.Note,
                    noteFont,
                    RalmevelUi.Muted,
                    new Rectangle(chip.Right - 10 - noteWidth, chip.Y, noteWidth, chip.Height),
                    0f,
                    true,
                    false);
            }

            // The label starts at 34 px, after the icon. Its width is the chip width minus 44,
            // minus the note width and a 6 px gap, and never less than 10.
            RalmevelUi.Line(
                g,
                check.Label,
                RalmevelUi.FontOf(RalmevelFace.BodyExtra, 13f),
                RalmevelUi.Cream,
                new Rectangle(chip.X + 34, chip.Y, Math.Max(10, chip.Width - 44 - noteWidth - 6), chip.Height),
                0f,
                false,
                false);
        }
    }
}
