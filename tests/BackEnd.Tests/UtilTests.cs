using System;
using Xunit;

namespace CleanChat_AutoClearChannel.Tests
{
    /// <summary>
    /// Checks conversion between millisecond counts and compact unit strings in both directions.
    /// </summary>
    public class UtilTests
    {
        [Theory]
        [InlineData("1h30m", 5400000)]
        [InlineData("1h 30m", 5400000)]
        [InlineData("500", 500)]
        [InlineData("2Days1w", 777600000)]
        [InlineData("5x", 0)]
        public void FromFormattedTimeStringReadsUnitsAndBareNumbers(string time, long ms)
        {
            Assert.Equal(ms, Util.fromFormattedTimeString(time));
        }

        [Fact]
        public void FromFormattedTimeStringRejectsUnequalClusters()
        {
            // "1h30" ends in a number with no unit; Assert.Throws requires the exact type
            // Exception.
            Assert.Throws<Exception>(() => Util.fromFormattedTimeString("1h30"));
        }

        [Theory]
        [InlineData(5400000, "1h30m")]
        [InlineData(0, "0ms")]
        [InlineData(777600000, "9d")]
        [InlineData(90061001, "1d1h1m1s1ms")]
        public void GetFormattedTimeStringLeavesOutZeroParts(long ms, string time)
        {
            Assert.Equal(time, Util.getFormattedTimeString(ms));
        }
    }
}
