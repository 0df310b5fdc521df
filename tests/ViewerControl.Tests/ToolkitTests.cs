/*
 * Tests RalmevelUi's text helpers (word wrapping, measured width and ellipsizing) and the height
 * SideStatusCard asks for as its detail text grows from one line to a capped two. Each wrap check
 * measures every returned line with Width at the same font and float argument, so the limit is
 * checked the same way the helper measures it.
 */
using System.Drawing;
using System.Linq;
using ViewerControl.Desktop;
using Xunit;

namespace ViewerControl.Tests
{
    public class ToolkitTests
    {
        private const string Long = "Viewer Link could not reach the web service. Check your connection, then start the session again from the dashboard.";

        [Fact]
        public void WrappedLinesFitTheirWidthAndTheLastAllowedLineEndsTheText()
        {
            Font font = RalmevelUi.FontOf(RalmevelFace.BodySemi, 12f);
            // With no line cap, joining the lines with single spaces must give back the exact
            // text, so wrapping breaks only at spaces and drops no word.
            var all = RalmevelUi.Wrap(Long, font, 150);
            Assert.True(all.Count > 3);
            Assert.All(all, line => Assert.True(RalmevelUi.Width(line, font) <= 150, line));
            Assert.Equal(Long, string.Join(" ", all));

            // Capped at two lines with the extra float argument set to 0.5, the second line must
            // end in an ellipsis.
            var capped = RalmevelUi.Wrap(Long, font, 150, 0.5f, 2);
            Assert.Equal(2, capped.Count);
            // With the float at 0 and the same cap, the first line matches the uncapped first
            // line, so the cap changes only the last allowed line.
            Assert.Equal(all[0], RalmevelUi.Wrap(Long, font, 150, 0f, 2)[0]);
            Assert.EndsWith("…", capped[1]);
            Assert.All(capped, line => Assert.True(RalmevelUi.Width(line, font, 0.5f) <= 150, line));
            // A word wider than the line is split between letters rather than overflowing.
            Assert.All(RalmevelUi.Wrap(new string('W', 60), font, 80), line => Assert.True(RalmevelUi.Width(line, font) <= 80));
            // Empty text gives no lines, not one empty line.
            Assert.Empty(RalmevelUi.Wrap("", font, 150));

            Assert.Equal("Viewer", RalmevelUi.Ellipsize("Viewer", font, 200, 0f));
            string cut = RalmevelUi.Ellipsize(Long, font, 120, 0.5f);
            Assert.EndsWith("…", cut);
            // The ellipsis and then any trailing space are trimmed so that a cut just after a
            // space still matches as a prefix of the text.
            Assert.StartsWith(cut.TrimEnd('…').TrimEnd(), Long);
            Assert.True(RalmevelUi.Width(cut, font, 0.5f) <= 120);
            // A 2-pixel width is too narrow even for the ellipsis alone, so the result is empty.
            Assert.Equal("", RalmevelUi.Ellipsize(Long, font, 2, 0f));
        }

        [Fact]
        public void StatusCardGrowsWithItsDetailUpToTwoLines()
        {
            using (var card = new SideStatusCard())
            {
                card.Detail = "Ready";
                // One-line baseline at a 203-pixel width.
                int oneLine = card.PreferredHeightFor(203);
                card.Detail = Long;
                // 14 padding + 16 caption row + 4 + two 16px detail lines + 14 padding.
                Assert.Equal(80, card.PreferredHeightFor(203));
                // The second detail line adds exactly one 16-pixel line to the baseline.
                Assert.Equal(oneLine + 16, card.PreferredHeightFor(203));
                // At 4000 pixels the long detail fits on one line, so the height falls back to the
                // baseline.
                Assert.Equal(oneLine, card.PreferredHeightFor(4000));
            }
        }
    }
}
