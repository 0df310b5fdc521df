/*
 * Holds the three plan offers as fixed data and draws each one as a self-painted card. The card
 * stacks a header, a price block, a wrapped feature list and an action button at the bottom, all
 * placed at fixed pixel offsets. The popup pushes each plan's state into its card through Apply,
 * which can replace the shown price and the current flag and rewrites the button's text, style,
 * enabled state and Tag. PreferredHeightFor and OnPaint walk the same vertical offsets and share
 * the cached feature wrapping, so a spacing change in one must be mirrored in the other or the
 * button will overlap the features or leave a gap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ViewerControl.Desktop
{
    // The three plan offers, in tier order.
    internal sealed class PlanOffer
    {
        public string Tier;
        public string Name;
        public string Tagline;
        public string Includes;
        public int Cents;
        public string[] Features;

        /// <summary>
        /// Builds new instances on every call, so a caller can change the returned offers without
        /// affecting later calls. Only the free offer leaves Includes null, which drops the
        /// "Everything in" line and its 24 pixels from both the height and the paint.
        /// </summary>
        public static PlanOffer[] All()
        {
            return new[]
            {
                new PlanOffer
                {
                    Tier = "free",
                    Name = "Free",
                    Cents = 0,
                    Tagline = "Everything you need to start",
                    Features = new[]
                    {
                        "5 active TikTok gift triggers, one effect each",
                        "Twilight Princess effects",
                        "Sparks: 50 per claim, refills every 2 hours"
                    }
                },
                new PlanOffer
                {
                    Tier = "pro",
                    Name = "Pro",
                    Cents = 500,
                    Tagline = "More gifts, plus like goals",
                    Includes = "Everything in Free, plus:",
                    Features = new[]
                    {
                        "10 active TikTok triggers: gifts and likes together",
                        "Like-count triggers with your own goals",
                        "Custom Sparks: 50–300 per claim",
                        "Refills every 15–120 minutes"
                    }
                },
                new PlanOffer
                {
                    Tier = "ultimate",
                    Name = "Ultimate",
                    Cents = 1000,
                    Tagline = "Every supported TikTok LIVE trigger",
                    Includes = "Everything in Pro, plus:",
                    Features = new[]
                    {
                        "Unlimited TikTok triggers",
                        "Up to 12 effects on one trigger",
                        "Follow, share, join and exact-comment triggers"
                    }
                }
            };
        }

        // Tier order: 2, 1 or 0.
        public static int Rank(string tier)
        {
            // The comparison is exact and case-sensitive, so any other string, including null,
            // ranks 0, the same as free.
            return tier == "ultimate" ? 2 : tier == "pro" ? 1 : 0;
        }

        public static string Price(int cents)
        {
            // Whole-dollar amounts print with no decimals and other amounts with two: 500 gives
            // "$5", 1050 gives "$10.50" and 0 gives "$0". Invariant culture keeps the dot
            // separator whatever the user's locale.
            return "$" + (cents % 100 == 0
                ? (cents / 100).ToString(CultureInfo.InvariantCulture)
                : ((decimal)cents / 100).ToString("0.00", CultureInfo.InvariantCulture));
        }
    }

    // One plan's display state, computed by the popup from its current state.
    internal sealed class PlanCardView
    {
        public string Tier;
        public string Text;
        /// <summary>
        /// The button's Tag receives this only when Enabled is true, so a disabled card's button
        /// carries no action.
        /// </summary>
        public string Action;
        public RalmevelButton.Kind Kind = RalmevelButton.Kind.Ghost;
        public bool Enabled;
        public bool Current;
        // The price to show; negative keeps the card's own.
        public int Cents = -1;
    }

    // One plan card: badge, name, price, features and its action button.
    internal sealed class PlanCard : Control
    {
        public readonly PlanOffer Offer;
        public readonly RalmevelButton Action;

        private bool current;
        private int cents;
        /// <summary>
        /// Wrapped lines for each feature, valid only while featureWidth equals the current text
        /// width. A featureWidth of -1 means nothing has been wrapped yet.
        /// </summary>
        private List<List<string>> featureLines;
        private int featureWidth = -1;

        public PlanCard(PlanOffer offer)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Offer = offer;
            // The price starts from the offer and changes only when Apply receives a non-negative
            // Cents.
            cents = offer.Cents;
            BackColor = PlanPopup.DialogFill;
            TabStop = false;
            AccessibleRole = AccessibleRole.Grouping;
            AccessibleName = offer.Name + " plan";
            // The button starts disabled with placeholder text until the first Apply supplies real
            // state.
            Action = new RalmevelButton("Checking...", RalmevelButton.Kind.Ghost) { TextPx = 14.5f, Tracking = 0f, FaceHeight = 44, Surface = RalmevelUi.Card, Enabled = false, AccessibleName = offer.Name + " plan action" };
            Controls.Add(Action);
            Theme.Lock(this);
            // Screen readers get the name, price and features before any state arrives.
            UpdateDescription();
        }

        public bool Current { get { return current; } }
        public int Cents { get { return cents; } }

        private Color Fill { get { return current ? Color.FromArgb(18, 36, 27) : RalmevelUi.Card; } }
        private Color Accent { get { return Offer.Tier == "ultimate" ? RalmevelUi.Pro : Offer.Tier == "pro" ? RalmevelUi.Green : RalmevelUi.Soft; } }

        public void Apply(PlanCardView view)
        {
            // The && binds tighter than ||. For example, a card showing 500 that receives Cents -1
            // keeps 500, and the price alone does not force a full redraw. Receiving 400 changes
            // the price and does force one.
            bool redraw = current != view.Current || view.Cents >= 0 && cents != view.Cents;
            current = view.Current;
            if (view.Cents >= 0)
            {
                cents = view.Cents;
            }
            Action.Text = view.Text ?? "";
            Action.Variant = view.Kind;
            Action.Enabled = view.Enabled;
            Action.Tag = view.Enabled ? view.Action : null;
            // Set to the same colour the card fills with, which changes when the card becomes
            // current.
            Action.Surface = Fill;
            // When Text is null the plan name stands in, giving "Pro (Pro plan)".
            Action.AccessibleName = (view.Text ?? Offer.Name) + " (" + Offer.Name + " plan)";
            UpdateDescription();
            // Only the current flag and the price change what the card itself paints. Every other
            // change is confined to the button, so repainting just the button is enough.
            if (redraw)
            {
                Invalidate(true);
            }
            else
            {
                Action.Invalidate();
            }
        }

        private void UpdateDescription()
        {
            // Uses the possibly overridden price rather than Offer.Cents, e.g. "Pro, $5 per month,
            // billed monthly. Your current plan. 10 active..." with one sentence per feature.
            AccessibleDescription = Offer.Name + ", " + (cents == 0 ? "free" : PlanOffer.Price(cents) + " per month, billed monthly")
                + (current ? ". Your current plan" : "") + ". " + string.Join(". ", Offer.Features) + ".";
        }

        private const int Pad = 22;
        private const int FeatureLine = 20;
        private const int ButtonHeight = 46;

        private static Font NameFont { get { return RalmevelUi.FontOf(RalmevelFace.DisplayBold, 21f); } }
        private static Font TagFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyBold, 13.5f); } }
        private static Font PriceFont { get { return RalmevelUi.FontOf(RalmevelFace.DisplayBold, 36f); } }
        private static Font UnitFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyExtra, 14f); } }
        private static Font SmallFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f); } }
        private static Font FeatureFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyBold, 14f); } }
        private static Font ChipFont { get { return RalmevelUi.FontOf(RalmevelFace.BodyExtra, 11.5f); } }

        private List<List<string>> FeatureLines(int width)
        {
            // Leaves room for two pads and the 28-pixel check column, with a 60-pixel floor: a
            // width of 300 gives 300 - 44 - 28 = 228. The cache is keyed on this derived value, so
            // widths that clamp to the same floor reuse one wrapping.
            int textWidth = Math.Max(60, width - Pad * 2 - 28);
            if (featureLines != null && featureWidth == textWidth)
            {
                return featureLines;
            }
            var lines = new List<List<string>>();
            foreach (string feature in Offer.Features)
            {
                lines.Add(RalmevelUi.Wrap(feature, FeatureFont, textWidth, 0f, 3));
            }
            featureWidth = textWidth;
            return featureLines = lines;
        }

        public int PreferredHeightFor(int width)
        {
            // Sums the fixed rows exactly as OnPaint advances y: 22 top pad, 32 name row, 30
            // tagline, 48 price, 27 billing note and 9 after the divider, plus 24 for the Includes
            // line.
            int height = Pad + 32 + 30 + 48 + 27 + 9 + (Offer.Includes != null ? 24 : 0);
            foreach (var lines in FeatureLines(width))
            {
                // Each feature takes 20 pixels per wrapped line, at least one line, plus an
                // 8-pixel gap, matching the paint loop.
                height += Math.Max(1, lines.Count) * FeatureLine + 8;
            }
            // Adds 10 pixels before the 46-pixel button and the bottom pad. For the free offer
            // with each feature on one line, 168 + 3 × 28 = 252, and 252 + 10 + 46 + 22 = 330.
            return height + 10 + ButtonHeight + Pad;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The button sits one pad above the bottom edge but never above the top pad, and it is
            // at least 40 pixels wide, so even a very small card still places it.
            Action.SetBounds(Pad, Math.Max(Pad, Height - Pad - ButtonHeight), Math.Max(40, Width - Pad * 2), ButtonHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var bg = new SolidBrush(BackColor))
            {
                // Clears the whole client area first, so the corners outside the rounded card show
                // the dialog fill.
                g.FillRectangle(bg, ClientRectangle);
            }
            // The graphics state is saved here and restored after the shapes, so whatever Smooth
            // sets does not carry into the text drawing below.
            var save = g.Save();
            RalmevelUi.Smooth(g);
            // Inset by one pixel so the border stroke, up to 2 pixels wide, stays inside the
            // client area.
            var rect = new RectangleF(1f, 1f, Width - 2f, Height - 2f);
            RalmevelUi.Fill(g, rect, 18f, Fill);
            RalmevelUi.Stroke(g, rect, 18f, current ? RalmevelUi.Green : RalmevelUi.Edge, current ? 2f : 1f);
            RalmevelUi.Fill(g, new RectangleF(Pad, 1f, 52f, 4f), 2f, Accent);
            g.Restore(save);

            int width = Math.Max(10, Width - Pad * 2);
            int y = Pad;
            string chip = current ? "YOUR PLAN" : null;
            // The chip's width is its text width plus 20 pixels of padding, and the name box
            // shrinks by that plus 8 so the name cannot run under the chip.
            int chipWidth = chip == null ? 0 : RalmevelUi.Width(chip, ChipFont, 0.6f) + FeatureLine;
            PlanBadge.Medallion(g, new RectangleF(Pad, y - 1, 30f, 30f), Offer.Tier);
            RalmevelUi.Line(g, Offer.Name, NameFont, Offer.Tier == "free" ? RalmevelUi.Cream : PlanBadge.Label(Offer.Tier), new Rectangle(Pad + 40, y, Math.Max(10, width - 40 - chipWidth - 8), 28));
            if (chip != null)
            {
                var chipBox = new Rectangle(Width - Pad - chipWidth, y + 3, chipWidth, 22);
                var chipSave = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Fill(g, chipBox, 11f, RalmevelUi.Green);
                g.Restore(chipSave);
                RalmevelUi.Line(g, chip, ChipFont, RalmevelUi.AccentText, chipBox, 0.6f, false, true);
            }
            y += 32;
            RalmevelUi.Line(g, Offer.Tagline, TagFont, RalmevelUi.Soft, new Rectangle(Pad, y, width, 18));
            y += 30;
            {
                string price = PlanOffer.Price(cents);
                int priceWidth = RalmevelUi.Width(price, PriceFont, 0f);
                RalmevelUi.Line(g, price, PriceFont, RalmevelUi.Cream, new Rectangle(Pad, y, priceWidth + 4, ButtonHeight));
                // The unit label starts 8 pixels past the measured price and 14 pixels lower, so
                // it sits beside the larger digits.
                RalmevelUi.Line(g, cents == 0 ? "forever" : "/ month", UnitFont, RalmevelUi.Muted, new Rectangle(Pad + priceWidth + 8, y + 14, Math.Max(10, width - priceWidth - 8), 24));
            }
            y += 48;
            RalmevelUi.Line(g, cents == 0 ? "No card needed" : "Billed monthly · cancel anytime", SmallFont, RalmevelUi.Muted, new Rectangle(Pad, y, width, 18));
            y += 27;
            using (var pen = new Pen(RalmevelUi.Edge))
            {
                g.DrawLine(pen, Pad, y, Width - Pad, y);
            }
            y += 9;
            if (Offer.Includes != null)
            {
                RalmevelUi.Line(g, Offer.Includes, SmallFont, RalmevelUi.Muted, new Rectangle(Pad, y, width, FeatureLine));
                y += 24;
            }
            {
                Color check = Offer.Tier == "ultimate" ? RalmevelUi.Pro : RalmevelUi.Green;
                // Passes the full Width, as PreferredHeightFor is given, because FeatureLines
                // subtracts the pads itself. Equal widths therefore hit the same cache.
                foreach (var lines in FeatureLines(Width))
                {
                    // One check icon per feature, beside its first wrapped line.
                    RalmevelUi.DrawIcon(g, "check", new Rectangle(Pad, y + 2, 16, 16), check);
                    for (int i = 0; i < lines.Count; i++)
                    {
                        RalmevelUi.Line(g, lines[i], FeatureFont, RalmevelUi.Body, new Rectangle(Pad + 28, y + i * FeatureLine, Math.Max(10, width - 28), FeatureLine));
                    }
                    y += Math.Max(1, lines.Count) * FeatureLine + 8;
                }
            }
        }
    }
}
