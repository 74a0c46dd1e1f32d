/*
 * Checks Error.GetErrorDescription: a service message code gives its level, short text and a
 * non-empty long text. Code 101 gives Unknown with a generic text, and code 60's long text speaks
 * of failing to open.
 */
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Xunit;

namespace PA800Plus.Tests.Shared
{
    public class ErrorTableTests
    {
        /// <summary>
        /// The cases include codes at both ends of the table and one, 101, that falls back to
        /// Unknown with "Unknown error code".
        /// </summary>
        [Theory]
        [InlineData(3, (int)ServiceMessageLevel.Information, "Lamp Weak")]
        [InlineData(60, (int)ServiceMessageLevel.TimeProgramFatal, "Time out - Wait filter wheel open")]
        [InlineData(97, (int)ServiceMessageLevel.InstrumentFatal, "LIF PMT Background too high")]
        [InlineData(1000, (int)ServiceMessageLevel.Information, "Filter Changed")]
        [InlineData(101, (int)ServiceMessageLevel.Unknown, "Unknown error code")]
        public void CodeGivesLevelAndTexts(int code, int level, string shortText)
        {
            // All three results come back as out parameters. The level is compared after casting
            // the test's int back to the enum.
            Error.GetErrorDescription(code, out var actualLevel, out var longText, out var actualShort);

            Assert.Equal((ServiceMessageLevel)level, actualLevel);
            Assert.Equal(shortText, actualShort);
            Assert.NotEmpty(longText);
        }

        [Fact]
        public void FilterWheelOpenTimeoutTellsOfOpening()
        {
            Error.GetErrorDescription(60, out _, out var longText, out _);
            Assert.Contains("failed to open", longText);
        }
    }
}
