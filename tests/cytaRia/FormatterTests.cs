using System;
using System.Globalization;
using System.Threading;
using cytaRia;
using Xunit;

namespace cymeRo.Tests.cytaRia
{
    public class FormatterTests
    {
        [Theory]
        [InlineData(0L, true, "0 B")]
        [InlineData(1023L, true, "1023 B")]
        [InlineData(1536L, true, "1.5 KB")]
        [InlineData(1536L, false, "2 KB")]
        [InlineData(5L * 1024 * 1024 * 1024, true, "5 GB")]
        [InlineData(3L << 50, false, "3072 TB")]
        public void RoundByteLengthTakesTheLargestFittingUnit(long length, bool withFraction, string expected)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal(expected, Formatter.RoundByteLength(length, withFraction));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TextsOfTimesCountsAndNames()
        {
            Assert.Equal("2:05", Formatter.RoundTimeSpan(TimeSpan.FromSeconds(124.6)));
            Assert.Equal("1:00:01", Formatter.RoundTimeSpan(TimeSpan.FromSeconds(3601)));
            Assert.Equal("camera", Formatter.ToPluralIfNeeded(1, "camera", null));
            Assert.Equal("cameras", Formatter.ToPluralIfNeeded(2, "camera", null));
            Assert.Equal("mice", Formatter.ToPluralIfNeeded(0, "mouse", "mice"));
            Assert.Equal(new[] { "Enable", "HDR", "Mode", "2" }, Formatter.SplitPascalCase("EnableHDRMode2"));
        }
    }
}
