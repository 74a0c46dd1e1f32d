/*
 * Checks Signal's name validation through its string indexer, which returns an empty string for a
 * valid property and the resource message otherwise.
 */
using TORSANO.PA800PlusConfig;
using TORSANO.PA800PlusResources.Properties;
using Xunit;

namespace PA800Plus.Tests.Shared
{
    public class SignalTests
    {
        /// <summary>
        /// Names must start with a letter and hold only letters, digits and underscores. The
        /// 25-character name is refused.
        /// </summary>
        [Theory]
        [InlineData("Absorbance_1", true)]
        [InlineData("", false)]
        [InlineData("1Channel", false)]
        [InlineData("Channel-A", false)]
        [InlineData("A_name_of_25_characters_x", false)]
        public void NameIsValidated(string name, bool valid)
        {
            var signal = new Signal { Name = name };

            Assert.Equal(valid ? string.Empty : Resources.Signal_ValidateName_Signal_name_can_only_contain_letters__digits_or_underscore, signal["Name"]);
            // Type is never set here, yet its check must still return an empty string.
            Assert.Equal(string.Empty, signal["Type"]);
        }
    }
}
