/*
 * Paints the TikTok trigger cards and the numbered Effects picker rows in the panel's theme, using
 * the shared helpers for rounded fills, strokes, fonts and text. PaintTikTrigger lays out a card
 * from left to right. It draws a kind tile (effect art, or a vector glyph from TikEventGlyph), the
 * times figure, the title and comment, an optional trail column, an On/Off pill at the top right,
 * and a row of reward chips that ends in a "+N more" chip once space runs out. TikStateBounds
 * recomputes the pill rectangle from the same cell numbers so clicks land where the pill is
 * painted. Each painter brackets its anti-aliased drawing in Save and Restore, so the caller's
 * Graphics comes back with the settings it had.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;
using ViewerControl.Contracts;

namespace ViewerControl.Desktop
{
    /// <summary>
    /// The TikTok trigger cards and effect rows, painted in the panel's own theme.
    /// </summary>
    internal sealed partial class MainWindow
    {
        /// <summary>An instant event's own vector, drawn at the icon's scale in the kind's
        /// colour.</summary>
        private static void TikEventGlyph(Graphics g, string kind, RectangleF r, Color color)
        {
            // Saving the state before smoothing lets the Restore at the end return the caller's
            // settings, whichever case below draws.
            GraphicsState previous = g.Save();
            RalmevelUi.Smooth(g);
            // All geometry is a fraction of the smaller side, so the glyph stays square and
            // centred in a rectangle that is not square. For example, a 40×30 box gives size 30
            // and a stroke of max(1.6, 2.7) = 2.7 px.
            float size = Math.Min(r.Width, r.Height);
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            // The stroke scales with the icon but never drops below 1.6 px, and that floor applies
            // below a size of about 17.8. Round caps and joins keep the short strokes of the small
            // icons from looking clipped.
            using (Pen stroke = new Pen(color, Math.Max(1.6f, size * 0.09f))
            {
                StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
            })
            using (SolidBrush fill = new SolidBrush(color))
            {
                // The kind is matched exactly and case-sensitively. Any other value, null
                // included, falls through to the gift box.
                switch (kind)
                {
                    case "likes":
                        // A heart for likes.
                        float lobe = size * 0.23f;
                        // The lobe centres sit 0.1·size above the middle, so the heart's point can
                        // reach lower while the whole shape stays inside the box.
                        float dip = cy - size * 0.1f;
                        // Two circles of radius lobe, centred 0.2·size left and right of the
                        // middle, form the top of the heart.
                        g.FillEllipse(fill, cx - size * 0.2f - lobe, dip - lobe, lobe * 2f, lobe * 2f);
                        g.FillEllipse(fill, cx + size * 0.2f - lobe, dip - lobe, lobe * 2f, lobe * 2f);
                        // The triangle runs from just inside each lobe's outer edge, a little
                        // below the lobe centres, down to a point 0.4·size under the middle. This
                        // fills the gap between the lobes and forms the tip.
                        g.FillPolygon(fill, new[]
                        {
                            new PointF(cx - size * 0.2f - lobe * 0.97f, dip + lobe * 0.28f),
                            new PointF(cx + size * 0.2f + lobe * 0.97f, dip + lobe * 0.28f),
                            new PointF(cx, cy + size * 0.4f)
                        });
                        break;
                    case "follow":
                        // The follow icon is an outlined head set left of centre, with an upper
                        // arc below it for shoulders. The arc runs from 195° through 150° of
                        // sweep, which is the top of its ellipse.
                        float headSize = size * 0.15f;
                        float headX = cx - size * 0.12f;
                        g.DrawEllipse(stroke, headX - headSize, cy - size * 0.28f, headSize * 2f, headSize * 2f);
                        g.DrawArc(stroke, headX - size * 0.27f, cy + size * 0.06f, size * 0.54f, size * 0.56f, 195f, 150f);
                        // The plus sign to the right is two strokes of half-length 0.12·size
                        // crossing at (cx + 0.28·size, cy − 0.06·size).
                        float plusX = cx + size * 0.28f;
                        float plusY = cy - size * 0.06f;
                        float plusHalf = size * 0.12f;
                        g.DrawLine(stroke, plusX - plusHalf, plusY, plusX + plusHalf, plusY);
                        g.DrawLine(stroke, plusX, plusY - plusHalf, plusX, plusY + plusHalf);
                        break;
                    case "share":
                        // The share icon has one node on the left and two on the right, half a box
                        // apart vertically, joined by two lines.
                        PointF nodeOne = new PointF(cx + size * 0.24f, cy - size * 0.26f);
                        PointF nodeTwo = new PointF(cx - size * 0.24f, cy);
                        PointF nodeThree = new PointF(cx + size * 0.24f, cy + size * 0.26f);
                        float nodeHalf = size * 0.11f;
                        // The lines are drawn before the filled dots, so each dot covers the round
                        // line ends where they meet.
                        g.DrawLine(stroke, nodeOne, nodeTwo);
                        g.DrawLine(stroke, nodeTwo, nodeThree);
                        PointF[] nodes = { nodeOne, nodeTwo, nodeThree };
                        foreach (PointF node in nodes)
                        {
                            g.FillEllipse(fill, node.X - nodeHalf, node.Y - nodeHalf, nodeHalf * 2f, nodeHalf * 2f);
                        }
                        break;
                    case "join":
                        // The join icon is an open bracket on the right, made of three sides with
                        // the left side missing, and an arrow entering it from the left.
                        g.DrawLines(stroke, new[]
                        {
                            new PointF(cx - size * 0.02f, cy - size * 0.34f),
                            new PointF(cx + size * 0.32f, cy - size * 0.34f),
                            new PointF(cx + size * 0.32f, cy + size * 0.34f),
                            new PointF(cx - size * 0.02f, cy + size * 0.34f)
                        });
                        // The shaft ends at cx + 0.12·size, the same point the arrowhead below
                        // uses as its tip, so the two meet cleanly.
                        g.DrawLine(stroke, cx - size * 0.38f, cy, cx + size * 0.12f, cy);
                        g.DrawLines(stroke, new[]
                        {
                            new PointF(cx - size * 0.03f, cy - size * 0.15f),
                            new PointF(cx + size * 0.12f, cy),
                            new PointF(cx - size * 0.03f, cy + size * 0.15f)
                        });
                        break;
                    case "comment":
                        // The bubble spans from cy − 0.32·size to cy + 0.18·size. The tail below
                        // starts on its bottom edge, and the using block disposes the path once it
                        // is stroked.
                        using (GraphicsPath bubble = RalmevelUi.Round(new RectangleF(cx - size * 0.38f, cy - size * 0.32f, size * 0.76f, size * 0.5f), size * 0.14f))
                        {
                            g.DrawPath(stroke, bubble);
                        }
                        g.DrawLines(stroke, new[]
                        {
                            new PointF(cx - size * 0.16f, cy + size * 0.18f),
                            new PointF(cx - size * 0.22f, cy + size * 0.36f),
                            new PointF(cx + size * 0.02f, cy + size * 0.18f)
                        });
                        float dotHalf = size * 0.055f;
                        // The loop from −1 to 1 places three dots 0.17·size apart around cx, at cy
                        // − 0.07·size, which is the bubble's vertical middle.
                        for (int dot = -1; dot <= 1; dot++)
                        {
                            g.FillEllipse(fill, cx + dot * size * 0.17f - dotHalf, cy - size * 0.07f - dotHalf, dotHalf * 2f, dotHalf * 2f);
                        }
                        break;
                    default:
                        // A gift (or any other kind) is a box with ribbons.
                        using (GraphicsPath bodyPath = RalmevelUi.Round(new RectangleF(cx - size * 0.3f, cy - size * 0.06f, size * 0.6f, size * 0.38f), size * 0.05f))
                        {
                            g.DrawPath(stroke, bodyPath);
                        }
                        using (GraphicsPath lidPath = RalmevelUi.Round(new RectangleF(cx - size * 0.36f, cy - size * 0.22f, size * 0.72f, size * 0.16f), size * 0.04f))
                        {
                            g.DrawPath(stroke, lidPath);
                        }
                        // The ribbon runs from the lid's top to the body's bottom. Each Bezier
                        // starts and ends at the lid's top centre, closing a loop that forms one
                        // half of the bow.
                        g.DrawLine(stroke, cx, cy - size * 0.22f, cx, cy + size * 0.32f);
                        g.DrawBezier(stroke, cx, cy - size * 0.22f, cx - size * 0.08f, cy - size * 0.42f, cx - size * 0.3f, cy - size * 0.38f, cx, cy - size * 0.22f);
                        g.DrawBezier(stroke, cx, cy - size * 0.22f, cx + size * 0.08f, cy - size * 0.42f, cx + size * 0.3f, cy - size * 0.38f, cx, cy - size * 0.22f);
                        break;
                }
            }
            g.Restore(previous);
        }

        /// <summary>One rounded square of the card's left column — art fitted into a fill.</summary>
        private static void PaintTikTile(Graphics g, RectangleF tile, string kind, Image art, bool dim)
        {
            // The corner radius is 24% of the tile width; the 62 px tiles that PaintTikTrigger
            // passes get a radius of about 14.9.
            float radius = tile.Width * 0.24f;
            GraphicsState previous = g.Save();
            RalmevelUi.Smooth(g);
            // Every tile gets the inset base first. When there is no art, a translucent tint of
            // the kind colour (alpha 12 when dimmed, 24 otherwise) goes on 1 px inside it, so the
            // border stays visible.
            RalmevelUi.Fill(g, tile, radius, RalmevelUi.Inset);
            if (art == null)
            {
                RalmevelUi.Fill(g, RectangleF.Inflate(tile, -1f, -1f), radius, Color.FromArgb(dim ? 12 : 24, TikKindColor(kind)));
            }
            // The 1 px border is stroked half a pixel inside the tile so the line lands on whole
            // pixels.
            RalmevelUi.Stroke(g, RectangleF.Inflate(tile, -0.5f, -0.5f), radius, RalmevelUi.Edge, 1f);
            if (art != null)
            {
                // The art is drawn square at its own smaller side but never wider than 80% of the
                // tile, so it is never enlarged. For example, 100×80 art in a 62 px tile gets
                // min(80, 49.6) = 49.6.
                float side = Math.Min(Math.Min(art.Width, art.Height), tile.Width * 0.8f);
                RectangleF art2D = new RectangleF(tile.X + (tile.Width - side) / 2f, tile.Y + (tile.Height - side) / 2f, side, side);
                if (dim)
                {
                    using (ImageAttributes faded = new ImageAttributes())
                    {
                        // A new ColorMatrix starts as the identity, and Matrix33 scales alpha, so
                        // dimmed art draws at 40% opacity. This DrawImage overload takes an
                        // integer Rectangle, hence the Rectangle.Round.
                        faded.SetColorMatrix(new ColorMatrix { Matrix33 = 0.4f });
                        g.DrawImage(art, Rectangle.Round(art2D), 0, 0, art.Width, art.Height, GraphicsUnit.Pixel, faded);
                    }
                }
                else
                {
                    g.DrawImage(art, art2D);
                }
            }
            else
            {
                // Without art, the glyph box is the tile shrunk by 23% on each side, leaving 54%:
                // a 62 px tile gives a 33.48 px glyph. The glyph is grey when dimmed and in the
                // kind colour otherwise.
                TikEventGlyph(g, kind, RectangleF.Inflate(tile, -tile.Width * 0.23f, -tile.Height * 0.23f), dim ? RalmevelUi.Gray : TikKindColor(kind));
            }
            g.Restore(previous);
        }

        private static string TikChipText(TikGiftEffect effect)
        {
            // The amount uses group separators from the invariant culture, so 1500 reads "Rose ×
            // 1,500" whatever the machine's locale. With no amount, the name stands alone.
            return effect.Name + (effect.Amount.HasValue ? " × " + effect.Amount.Value.ToString("N0", CultureInfo.InvariantCulture) : "");
        }

        /// <summary>
        /// The width must measure the same text and font that PaintTikChip draws, or the layout in
        /// PaintTikTrigger places chips at widths their text does not match.
        /// </summary>
        private static int TikChipWidth(TikGiftEffect effect)
        {
            // The chip width is the 31 px icon gutter plus the text width plus
            // 12 px, capped at 210 px so one long name cannot take the whole line.
            return Math.Min(210, 31 + RalmevelUi.Width(TikChipText(effect), RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), 0f) + 12);
        }

        /// <summary>One reward icon + its name — a chip that fits as many as the card's width holds
        /// with a "+N more" after.</summary>
        private static void PaintTikChip(Graphics g, int x, int y, int width, TikGiftEffect effect, bool dim)
        {
            // The half-pixel offset and width − 1 keep the 1 px outline inside the chip's integer
            // bounds. A height of 27 with radius 13.5 makes both ends semicircular.
            RectangleF chip = new RectangleF(x + 0.5f, y + 0.5f, width - 1, 27f);
            GraphicsState chipState = g.Save();
            RalmevelUi.Smooth(g);
            RalmevelUi.Fill(g, chip, 27f / 2f, RalmevelUi.ButtonFill);
            RalmevelUi.Stroke(g, chip, 27f / 2f, RalmevelUi.ButtonLine, 1f);
            // The state is restored before the icon and text, so only the chip body is drawn
            // smoothed.
            g.Restore(chipState);
            // The art is requested at 20 px. When none comes back, no icon is drawn, but the text
            // still starts after the 31 px gutter.
            Image art = EffectArt.Get(effect.Name, effect.Id, "", 20);
            if (art != null)
            {
                if (dim)
                {
                    using (ImageAttributes faded = new ImageAttributes())
                    {
                        // Dimmed icons draw at 45% alpha through the same colour-matrix approach
                        // as the tile art.
                        faded.SetColorMatrix(new ColorMatrix { Matrix33 = 0.45f });
                        g.DrawImage(art, new Rectangle(x + 5, y + 4, 20, 20), 0, 0, art.Width, art.Height, GraphicsUnit.Pixel, faded);
                    }
                }
                else
                {
                    g.DrawImage(art, new Rectangle(x + 5, y + 4, 20, 20));
                }
            }
            // The text box starts after the 31 px gutter and leaves 10 px of right padding. It
            // never narrows below 4 px, so a squeezed chip still gets a positive rectangle.
            RalmevelUi.Line(g, TikChipText(effect), RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), dim ? RalmevelUi.Soft : RalmevelUi.Body, new Rectangle(x + 31, y, Math.Max(4, width - 31 - 10), 28));
        }

        /// <summary>The "+N more" chip that closes the effect line. Returns its width.</summary>
        private static int PaintTikMore(Graphics g, int x, int y, string text)
        {
            Font font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f);
            // The width is the text plus 22 px of padding. The chip is outlined only, with no
            // fill, which sets it apart from the reward chips before it.
            int width = RalmevelUi.Width(text, font, 0f) + 22;
            RectangleF chip = new RectangleF(x + 0.5f, y + 0.5f, width - 1, 27f);
            GraphicsState chipState = g.Save();
            RalmevelUi.Smooth(g);
            RalmevelUi.Stroke(g, chip, 27f / 2f, RalmevelUi.SelectBorder, 1f);
            g.Restore(chipState);
            RalmevelUi.Line(g, text, font, RalmevelUi.SelectText, new Rectangle(x, y, width, 28), 0f, false, true);
            return width;
        }

        private static int TikStateWidth(bool on)
        {
            // "On" and "Off" measure differently, so the pill width, and with it the click bounds,
            // change with the state. The extra 32 px leaves a 23 px left inset for the dot plus
            // room on the right.
            return RalmevelUi.Width(on ? "On" : "Off", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f), 0f) + 32;
        }

        /// <summary>The On/Off pill's bounds on the card — shared with its click target.</summary>
        private static Rectangle TikStateBounds(Rectangle cell, bool on)
        {
            // This must reproduce the pill position that PaintTikTrigger paints: panel X = cell X
            // + 2.5, width = cell width − 5, a 14 px right inset, and 12 px below
            // the panel top. If the two drift apart, clicks miss the pill.
            int right = (int)(cell.X + 2.5f + cell.Width - 5f) - 14;
            // The pill's top is (int)panel.Y + 12, matching what PaintTikTrigger passes. For a
            // cell at X 0 with width 400 and Y 100, right = 397 − 14 = 383, top = 116, and the
            // pill spans [383 − width, 383].
            int top = (int)(cell.Y + 4.5f) + 12;
            int width = TikStateWidth(on);
            // A height of 24 covers the 23 px pill, which is drawn from y + 0.5.
            return new Rectangle(right - width, top, width, 24);
        }

        /// <summary>An On/Off pill — right-anchored on the card's top line, green and filled when on,
        /// grey and recessed when off.</summary>
        private static int PaintTikState(Graphics g, int right, int y, bool on, bool hot)
        {
            Font font = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12f);
            string word = on ? "On" : "Off";
            int width = TikStateWidth(on);
            // A height of 23 with radius 11.5 gives fully round ends, and the pill grows leftward
            // from the given right edge.
            RectangleF pill = new RectangleF(right - width + 0.5f, y + 0.5f, width - 1, 23f);
            GraphicsState pillState = g.Save();
            RalmevelUi.Smooth(g);
            // The fill is DeepGreen when on and hot, SelectFill when on, Inset when off and hot,
            // and ButtonFill when off. The border switches to a 1.5 px GreenHover whenever the
            // pill is hot, whatever its state.
            RalmevelUi.Fill(g, pill, 11.5f, on ? (hot ? RalmevelUi.DeepGreen : RalmevelUi.SelectFill) : (hot ? RalmevelUi.Inset : RalmevelUi.ButtonFill));
            RalmevelUi.Stroke(g, pill, 11.5f, hot ? RalmevelUi.GreenHover : (on ? RalmevelUi.SelectBorder : RalmevelUi.ButtonLine), hot ? 1.5f : 1f);
            using (SolidBrush dot = new SolidBrush(on ? RalmevelUi.Green : RalmevelUi.Gray))
            {
                // The 7 px dot sits 11 px from the pill's left and 8 px down, which centres it in
                // the 23 px height (8 + 3.5 = 11.5).
                g.FillEllipse(dot, pill.X + 11f, pill.Y + 8f, 7f, 7f);
            }
            g.Restore(pillState);
            // The word starts 23 px into the pill, after the dot and a gap, and its box ends 4 px
            // short of the pill's right edge.
            RalmevelUi.Line(g, word, font, on ? RalmevelUi.SelectText : RalmevelUi.Muted, new Rectangle((int)pill.X + 11 + 12, y, width - 27, 24));
            return width;
        }

        /// <summary>One trigger card — name atop a compact reward preview; a selected card turns
        /// green.</summary>
        private static void PaintTikTrigger(Graphics g, Rectangle cell, TikTriggerView view, bool selected, bool hover, bool focus, bool showGame, bool pillHot)
        {
            // Filling the whole cell first clears the margins around the rounded panel, which
            // would otherwise keep whatever was painted there before.
            using (SolidBrush cardFill = new SolidBrush(RalmevelUi.Card))
            {
                g.FillRectangle(cardFill, cell);
            }
            float cardWidth = cell.Width - 5f;
            float cardHeight = cell.Height - 9f;
            // The panel is inset 2.5 px at the sides and 4.5 px top and bottom, leaving a gap
            // between stacked cards.
            RectangleF panel = new RectangleF(cell.X + 2.5f, cell.Y + 4.5f, cardWidth, cardHeight);
            GraphicsState panelState = g.Save();
            RalmevelUi.Smooth(g);
            // Selection wins over hover for both the fill and the border.
            RalmevelUi.Fill(g, panel, 14f, selected ? TikRowSelected : (hover ? TikRowHover : TikRowFill));
            RalmevelUi.Stroke(g, panel, 14f, selected ? RalmevelUi.SelectBorder : (hover ? RalmevelUi.ButtonLine : RalmevelUi.Edge), selected ? 1.5f : 1f);
            if (focus)
            {
                // The focus ring sits 3.5 px inside the panel with radius 10.5 (14 − 3.5), so it
                // runs parallel to the outer corner.
                RalmevelUi.Stroke(g, RectangleF.Inflate(panel, -3.5f, -3.5f), 10.5f, RalmevelUi.GreenHover, 1.5f);
            }
            g.Restore(panelState);
            // A disabled trigger draws its tile, text and chips in muted colours.
            bool muted = !view.Enabled;
            float tileSide = 62f;
            int tileLeft = (int)panel.X + 14;
            // The 62 px tile is centred vertically; a panel 100 px tall puts its top 19 px down.
            PaintTikTile(g, new RectangleF(tileLeft, (int)panel.Y + ((int)panel.Height - 62) / 2f, tileSide, tileSide), view.Kind, view.Art, muted);

            Font timesFont = RalmevelUi.FontOf(RalmevelFace.DisplayBold, 24f);
            int timesWidth = RalmevelUi.Width(view.Times, timesFont, 0f);
            int rightEdge = (int)panel.Right - 14;
            int textLeft = tileLeft + (int)tileSide + 12;
            // The pill is painted before the text because its width sets metaRight, the limit 14
            // px to its left that the title and comment must stop at.
            int statesWidth = PaintTikState(g, rightEdge, (int)panel.Y + 12, view.Enabled, pillHot);
            int metaRight = rightEdge - statesWidth - 14;

            int midTop = (int)panel.Y;
            int midHeight = (int)panel.Height;
            // The 30 px times figure is centred on its own, or together with the 16 px "each
            // viewer" caption when that shows. A 100 px panel puts it 35 px down alone, or 27 px
            // down with the caption.
            int timesTop = view.EachViewer ? midTop + (midHeight - 30 - 16) / 2 : midTop + (midHeight - 30) / 2;
            // The column is at least 76 px wide, so titles line up across cards with short counts,
            // while a wider figure pushes the title right.
            int timesColumn = Math.Max(timesWidth, 76);
            RalmevelUi.Line(g, view.Times, timesFont, muted ? RalmevelUi.Soft : RalmevelUi.Yellow, new Rectangle(textLeft, timesTop, timesWidth + 4, 30));
            if (view.EachViewer)
            {
                RalmevelUi.Line(g, "each viewer", RalmevelUi.FontOf(RalmevelFace.BodyBold, 11f), RalmevelUi.Muted, new Rectangle(textLeft, timesTop + 30, timesColumn, 16));
            }
            int textX = textLeft + timesColumn + 14;
            int nameRight = metaRight;

            // The chip row is 28 px tall, with its bottom 11 px above the panel's bottom edge.
            int rewardsY = (int)panel.Y + (int)panel.Height - 11 - 28;
            int chipX = textX;

            // With a comment, the title moves up to 9 px below the panel top so the comment fits
            // at 35 px. Without one, it sits at 13 px.
            RalmevelUi.Line(g, view.Title, RalmevelUi.FontOf(RalmevelFace.DisplaySemi, 15.5f), muted ? RalmevelUi.Soft : RalmevelUi.Cream, new Rectangle(textX, view.Comment.Length > 0 ? midTop + 9 : midTop + 13, Math.Max(10, nameRight - textX), 26));

            // The trigger's comment — when the gift must arrive with one.
            if (view.Comment.Length > 0)
            {
                RalmevelUi.Line(g, view.Comment, RalmevelUi.FontOf(RalmevelFace.BodyBold, 13f), muted ? RalmevelUi.Muted : RalmevelUi.Body, new Rectangle(textX, midTop + 35, Math.Max(10, nameRight - textX), 20));
            }

            // The card's trails under the name: the gift description wrapped to two lines in a fixed
            // slot, then the game line — the two end against the card's right edge, the rule made
            // room for.
            bool showTrails = !string.IsNullOrEmpty(view.Note) || view.OtherGame || (showGame && !string.IsNullOrEmpty(view.Game));
            // The trail column takes a third of the space right of the text, clamped to 110–190
            // px; 420 px gives 140 and 700 gives 190. The chips then stop 12 px before it.
            int trailWidth = showTrails ? Math.Min(190, Math.Max(110, (rightEdge - textX) / 3)) : 0;
            int rightTrailLeft = rightEdge - trailWidth;
            int chipsRight = rightEdge - (showTrails ? trailWidth + 12 : 0);
            int trailTop = midTop + 42;
            Font trailFont = RalmevelUi.FontOf(RalmevelFace.BodyBold, 12f);
            if (!string.IsNullOrEmpty(view.Note))
            {
                // Each wrapped note line is 17 px tall, and trailTop advances past each one so the
                // game line lands below the note.
                foreach (string noteLine in RalmevelUi.Wrap(view.Note, trailFont, trailWidth, 0f, 2))
                {
                    RalmevelUi.Line(g, noteLine, trailFont, RalmevelUi.CoralText, new Rectangle(rightTrailLeft, trailTop, trailWidth, 17), 0f, true);
                    trailTop += 17;
                }
            }
            if (showTrails && (view.OtherGame || showGame))
            {
                // showTrails is known to be true here. The game line gets an "Other game · "
                // prefix when the trigger belongs to another game.
                string gameLine = view.OtherGame ? "Other game · " + view.Game : view.Game;
                // The game line sits 30 px above the panel bottom, unless the note lines already
                // reach further down.
                RalmevelUi.Line(g, gameLine, trailFont, RalmevelUi.Gray, new Rectangle(rightTrailLeft, Math.Max(trailTop, (int)panel.Y + (int)panel.Height - 30), trailWidth, 17), 0f, true);
            }

            List<TikGiftEffect> rewards = view.Effects;
            // With no rewards, a muted placeholder fills the chip row and the method returns
            // early.
            if (rewards.Count == 0)
            {
                RalmevelUi.Line(g, "No effects yet", RalmevelUi.FontOf(RalmevelFace.BodyBold, 12.5f), RalmevelUi.Muted, new Rectangle(chipX, rewardsY, Math.Max(10, chipsRight - chipX), 28));
                return;
            }
            for (int index = 0; index < rewards.Count; index++)
            {
                // keep reserves room for a "+remaining more" chip: its text width plus
                // PaintTikMore's 22 px padding plus a 6 px gap. The last reward reserves nothing.
                int remaining = rewards.Count - index - 1;
                int keep = remaining > 0
                    ? RalmevelUi.Width("+" + remaining + " more", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f), 0f) + 22 + 6
                    : 0;
                int chipWidth = TikChipWidth(rewards[index]);
                // Take chipsRight 500, chipX 300, a 150 px chip and keep 80: 530 > 500. A first
                // chip is squeezed to max(72, 120) = 120, while a later one is replaced by the "+N
                // more" chip instead.
                if (chipX + chipWidth + keep > chipsRight)
                {
                    if (index == 0)
                    {
                        // The 72 px floor keeps the first chip readable even if it then runs past
                        // chipsRight.
                        chipWidth = Math.Max(72, chipsRight - chipX - keep);
                    }
                    else
                    {
                        // N counts this chip and all after it, so 5 rewards that stop fitting at
                        // index 2 give "+3 more".
                        PaintTikMore(g, chipX, rewardsY, "+" + (rewards.Count - index) + " more");
                        break;
                    }
                }
                PaintTikChip(g, chipX, rewardsY, chipWidth, rewards[index], muted);
                // Chips are separated by a 6 px gap, the same gap that keep allows for.
                chipX += chipWidth + 6;
            }
        }

        /// <summary>One numbered cell of the Effects picker — the run order, an icon tile
        /// (+ until one is chosen; manual entries show N/A), and the effect's name or
        /// the picker prompt.</summary>
        private static void PaintTikEffectRow(Graphics g, Rectangle cell, int number, TikGiftEffect action, bool selected, bool focus, bool unavailable)
        {
            // As on the trigger cards, the whole cell is filled first so the rounded row's margins
            // are cleared.
            using (SolidBrush cardFill = new SolidBrush(RalmevelUi.Card))
            {
                g.FillRectangle(cardFill, cell);
            }
            float rowWidth = cell.Width - 5f;
            float rowHeight = cell.Height - 7f;
            // The row is inset 2.5 px at the sides and 3.5 px top and bottom, with an 11 px corner
            // radius.
            RectangleF row = new RectangleF(cell.X + 2.5f, cell.Y + 3.5f, rowWidth, rowHeight);
            GraphicsState rowState = g.Save();
            RalmevelUi.Smooth(g);
            RalmevelUi.Fill(g, row, 11f, selected ? TikRowSelected : TikRowFill);
            RalmevelUi.Stroke(g, row, 11f, selected ? RalmevelUi.SelectBorder : RalmevelUi.Edge, selected ? 1.5f : 1f);
            if (focus)
            {
                // The focus ring is inset 3.5 px with radius 8, following the row's 11 px corner.
                RalmevelUi.Stroke(g, RectangleF.Inflate(row, -3.5f, -3.5f), 8f, RalmevelUi.GreenHover, 1.5f);
            }

            // The run-order number.
            RectangleF badge = new RectangleF(row.X + 12f, row.Y + (row.Height - 24f) / 2f, 24f, 24f);
            // The badge is a 24 px circle placed 12 px into the row and centred vertically; it
            // turns deep green when selected.
            using (SolidBrush badgeFill = new SolidBrush(selected ? RalmevelUi.DeepGreen : RalmevelUi.ButtonFill))
            {
                g.FillEllipse(badgeFill, badge);
            }
            using (Pen badgeLine = new Pen(selected ? RalmevelUi.SelectBorder : RalmevelUi.ButtonLine))
            {
                g.DrawEllipse(badgeLine, badge);
            }

            // The icon cell — the picked effect's own art, or a dashed + slot while none has one.
            bool unpicked = string.IsNullOrEmpty(action.Id);
            // The 34 px icon tile sits 12 px right of the badge and is centred vertically.
            RectangleF pick = new RectangleF(badge.Right + 12f, row.Y + (row.Height - 34f) / 2f, 34f, 34f);
            RalmevelUi.Fill(g, pick, 9f, RalmevelUi.Inset);
            // A row counts as unpicked only by its Id being null or empty, whatever its Name
            // holds.
            if (unpicked)
            {
                // An effect that isn't named yet reads as a dashed slot ready to be filled.
                using (Pen dash = new Pen(RalmevelUi.Gray, 1.2f) { DashStyle = DashStyle.Dash })
                using (GraphicsPath dashPath = RalmevelUi.Round(RectangleF.Inflate(pick, -0.5f, -0.5f), 9f))
                {
                    g.DrawPath(dash, dashPath);
                }
            }
            else
            {
                RalmevelUi.Stroke(g, RectangleF.Inflate(pick, -0.5f, -0.5f), 9f, RalmevelUi.Edge, 1f);
            }
            // Restoring here keeps the badge and tile smoothed while the text and art below draw
            // with the caller's settings.
            g.Restore(rowState);
            RalmevelUi.Line(g, number.ToString(CultureInfo.InvariantCulture), RalmevelUi.FontOf(RalmevelFace.BodyExtra, 11.5f), selected ? RalmevelUi.SelectText : RalmevelUi.Muted, Rectangle.Round(badge), 0f, false, true);
            if (unpicked)
            {
                RalmevelUi.Line(g, "+", RalmevelUi.FontOf(RalmevelFace.BodyExtra, 18f), RalmevelUi.Gray, Rectangle.Round(pick), 0f, false, true);
            }
            else
            {
                // The art is 26 px with a 4 px margin inside the 34 px tile. When none is found,
                // the tile stays empty inside its border.
                Image art = EffectArt.Get(action.Name, action.Id, "", 26);
                if (art != null)
                {
                    g.DrawImage(art, new Rectangle((int)pick.X + 4, (int)pick.Y + 4, 26, 26));
                }
            }

            // The × amount chip on the right — only catalog effects carry a cost — and the name.
            Font metaFont = RalmevelUi.FontOf(RalmevelFace.BodyExtra, 12.5f);
            int cellRight = (int)row.Right - 14;
            int chipWidth = 0;
            if (action.Amount.HasValue)
            {
                // The cost chip reads like "× 1,500" in the invariant culture. It is 24 px wider
                // than its text, 25 px tall, centred vertically, and fully rounded.
                string cost = "× " + action.Amount.Value.ToString("N0", CultureInfo.InvariantCulture);
                chipWidth = RalmevelUi.Width(cost, metaFont, 0f) + 24;
                RectangleF chip = new RectangleF(cellRight - chipWidth + 0.5f, row.Y + (row.Height - 26f) / 2f + 0.5f, chipWidth - 1, 25f);
                GraphicsState chipState = g.Save();
                RalmevelUi.Smooth(g);
                RalmevelUi.Fill(g, chip, 12.5f, RalmevelUi.YellowChip);
                RalmevelUi.Stroke(g, chip, 12.5f, TikAmountLine, 1f);
                g.Restore(chipState);
                RalmevelUi.Line(g, cost, metaFont, RalmevelUi.Yellow, Rectangle.Round(chip), 0f, false, true);
            }
            else if (!unpicked)
            {
                // A picked effect with no amount gets a grey "N/A" tag instead. chipWidth is set
                // to the tag's width so the name stops before it; an unpicked row reserves
                // nothing.
                int tagWidth = RalmevelUi.Width("N/A", metaFont, 0f) + 8;
                chipWidth = tagWidth;
                RalmevelUi.Line(g, "N/A", metaFont, Color.FromArgb(96, 102, 118), new Rectangle(cellRight - tagWidth, (int)row.Y, tagWidth, (int)row.Height), 0f, true);
            }
            int nameX = (int)pick.Right + 14;
            // The name spans from 14 px past the icon tile to 14 px before the chip or tag.
            int nameRight = cellRight - chipWidth - 14;
            string label = unpicked ? "Choose an effect…" : action.Name;
            Font nameFont = RalmevelUi.FontOf(unpicked ? RalmevelFace.BodyBold : RalmevelFace.DisplaySemi, 14f);
            // An unavailable row draws two lines: the name at 6 px in the soft colour, and the
            // coral reason at 28 px. The return skips the single-line name below.
            if (unavailable)
            {
                // An unavailable effect keeps its name legible above the reason.
                RalmevelUi.Line(g, label, nameFont, RalmevelUi.Soft, new Rectangle(nameX, (int)row.Y + 6, Math.Max(10, nameRight - nameX), 24));
                RalmevelUi.Line(g, "Not available in this game", RalmevelUi.FontOf(RalmevelFace.BodyBold, 12f), RalmevelUi.CoralText, new Rectangle(nameX, (int)row.Y + 28, Math.Max(10, nameRight - nameX), 18));
                return;
            }
            // The normal name uses the full row height; it is muted while unpicked and uses the
            // selection colour when selected.
            RalmevelUi.Line(g, label, nameFont, unpicked ? RalmevelUi.Muted : (selected ? RalmevelUi.SelectText : RalmevelUi.Cream), new Rectangle(nameX, (int)row.Y, Math.Max(10, nameRight - nameX), (int)row.Height));
        }

        /// <summary>The key a Sparks policy is compared by — its numbers, the refill switch and
        /// the mode.</summary>
        private static string SparksPolicyKey(SparksPreferences value)
        {
            // The five values are joined with colons. Two preferences yield the same key exactly
            // when these fields format alike, so starting 100, refill 10, interval 5 and refill on
            // begin with "100:10:5:True:".
            return value.StartingSparks + ":" + value.RefillAmount + ":" + value.IntervalMinutes + ":" + value.RefillEnabled + ":" + value.Mode;
        }

        private static decimal Fit(NumericUpDown field, int value)
        {
            // The value is clamped into the field's range, so assigning the result to Value stays
            // within Minimum and Maximum. With a range of 0–60, 90 becomes 60.
            return Math.Max(field.Minimum, Math.Min(field.Maximum, value));
        }
    }
}
