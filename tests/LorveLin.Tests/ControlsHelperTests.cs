/*
 * Checks ControlsHelper: how a ticker height string maps to pixels, font size and top offset, and
 * that colours get a leading hash only when missing.
 */
using LorveLin.Controls;
using Xunit;

namespace LorveLin.Tests
{
    public class ControlsHelperTests
    {
        /// <summary>
        /// Numeric strings with or without "px" give their number. "SMALL" and null give the same
        /// values as 36, and "huge" gives 64, 36 and 14.
        /// </summary>
        [Theory]
        [InlineData("36px", 36, 11, 12)]
        [InlineData("128", 128, 62, 33)]
        [InlineData("SMALL", 36, 11, 12)]
        [InlineData(null, 36, 11, 12)]
        [InlineData("huge", 64, 36, 14)]
        public void TickerHeightGivesHeightFontSizeAndTop(string height, int pixels, int fontSize, int top)
        {
            Assert.Equal(pixels, ControlsHelper.GetHeightValue(height));
            Assert.Equal(fontSize, ControlsHelper.GetFontSize(height));
            Assert.Equal(top, ControlsHelper.GetTopPos(height));
        }

        [Fact]
        public void ColoursGetAHashOnlyWhenTheyLackOne()
        {
            Assert.Equal("#1a2b3c", ControlsHelper.CorrectColorFormat("1a2b3c"));
            Assert.Equal("#1a2b3c", ControlsHelper.CorrectColorFormat("#1a2b3c"));
        }
    }
}
