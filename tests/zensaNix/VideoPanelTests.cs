using System.Windows;
using zensaNix.VideoPanel;
using Xunit;

namespace cymeRo.Tests.zensaNix
{
    public class VideoPanelTests
    {
        [Theory]
        [InlineData(VideoPanelScreenLayout.SideBySide, false, false, VideoPanelScreenLayout.Empty)]
        [InlineData(VideoPanelScreenLayout.SideBySide, false, true, VideoPanelScreenLayout.Empty)]
        [InlineData(VideoPanelScreenLayout.WeightedSideBySide, true, false, VideoPanelScreenLayout.Merged)]
        [InlineData(VideoPanelScreenLayout.WeightedSideBySide, true, true, VideoPanelScreenLayout.WeightedSideBySide)]
        [InlineData(VideoPanelScreenLayout.Empty, true, true, VideoPanelScreenLayout.Empty)]
        public void EffectiveLayoutFollowsTheChannelsTheScreenHas(VideoPanelScreenLayout layout, bool hasPrimary, bool hasSecondary, VideoPanelScreenLayout expected)
        {
            Assert.Equal(expected, VideoPanelScreen.GetEffectiveLayout(layout, hasPrimary, hasSecondary));
        }

        [Theory]
        // Five screens, three in a row, on 300 x 200: rows of 100 x 100 cells.
        [InlineData(50, 50, 0)]
        [InlineData(250, 50, 2)]
        [InlineData(150, 150, 4)]
        [InlineData(250, 150, -1)]
        [InlineData(350, 50, -1)]
        public void ScreenIndexIsFoundFromTheRowsOfScreens(double x, double y, int expected)
        {
            Assert.Equal(expected, VideoPanelLayout.GetScreenIndex(new Point(x, y), 5, 3, new Size(300, 200)));
        }

        [Fact]
        public void FewerScreensThanARowHoldShareTheWholeWidth()
        {
            Assert.Equal(new Rect(150, 0, 150, 200), VideoPanelLayout.GetScreenBounds(1, 2, int.MaxValue, new Size(300, 200)));
        }
    }
}
