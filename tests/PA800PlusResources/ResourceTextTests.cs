/*
 * Checks the resource strings through reflection and formatting. No string resource may be empty,
 * and composite format texts must use exactly the placeholder count their callers pass. Range
 * texts must carry a "$" marker, a set of named values must be distinct identifiers, and the
 * InitialStatus text must parse into item values with the expected items and status bits.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TORSANO.PA800PlusResources;
using Xunit;
using Resources = TORSANO.PA800PlusResources.Properties.Resources;

namespace PA800Plus.Tests.PA800PlusResources
{
    public class ResourceTextTests
    {
        /// <summary>
        /// Reads a static non-public resource property by name. A wrong name makes GetProperty
        /// return null, and the GetValue call then throws.
        /// </summary>
        private static string Text(string property) =>
            (string)typeof(Resources).GetProperty(property, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        [Fact]
        public void EveryResourcePropertyReturnsAText()
        {
            // Only string-typed properties are checked, so non-string members of the resource
            // class are skipped.
            var empty = typeof(Resources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(p => p.PropertyType == typeof(string))
                .Where(p => string.IsNullOrEmpty((string)p.GetValue(null)))
                .Select(p => p.Name);
            Assert.Empty(empty);
        }

        [Theory]
        [InlineData(nameof(Resources.AuditMessage_Invalid_inlet_outlet_combination_for_sample_x_command_y), 5)]
        [InlineData(nameof(Resources.AuditMessage_Invalid_Duration_Pressure_Combination), 4)]
        [InlineData(nameof(Resources.AuditMessage_InvalidPressure), 4)]
        [InlineData(nameof(Resources.AuditMessage_Invalid_inlet_vial_for_sample_x_command_y), 4)]
        [InlineData(nameof(Resources.AuditMessage_InvalidDuration), 3)]
        [InlineData(nameof(Resources.MethodValidationError__Invalid_rate_combination), 3)]
        [InlineData(nameof(Resources.AuditMessage_Cannot_Execute_Command_when_in_this_State), 2)]
        [InlineData(nameof(Resources.MethodValidationError_Time_Program_has_Property_of_Disabled_Channel), 2)]
        [InlineData(nameof(Resources.AuditMessage_Failed_to_Execute_Command), 1)]
        [InlineData(nameof(Resources.AuditMessage_Command_Sample_Number_Insert), 1)]
        [InlineData(nameof(Resources.AuditMessage_CoverOpen), 0)]
        public void FormatTextsUseExactlyTheCallersArguments(string property, int argumentCount)
        {
            var text = Text(property);
            // Finds the highest n of every "{n" in the text, or -1 when there is none. For "Value
            // {0} at {2}" it gives 2, which passes only for an argument count of 3.
            var highest = Regex.Matches(text, @"\{(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(-1).Max();
            // Only the top index is compared, so a text that skips a lower index would still pass
            // this line.
            Assert.Equal(argumentCount - 1, highest);
            // Formatting with exactly argumentCount arguments throws FormatException on a
            // malformed placeholder, such as an unclosed brace.
            string.Format(text, Enumerable.Range(0, argumentCount).Cast<object>().ToArray());
        }

        [Fact]
        public void RangeTextsAreFilledByDollarAndNamedValuesAreIdentifiers()
        {
            // These two texts are filled by replacing "$" rather than by string.Format, so the
            // marker must be present.
            Assert.Contains("$", Resources.Error_PropertyStepValueIsOutOfRange);
            Assert.Contains("$", Resources.Error_TimeStepIsExceededMethodRunTime);
            var named = new[] { Resources.Yes, Resources.No, Resources.Ready, Resources.NotReady, Resources.Off, Resources.Channel_1, Resources.Channel_2 };
            // Each name must start with a letter or underscore and hold only letters, digits and
            // underscores.
            Assert.All(named, n => Assert.Matches("^[A-Za-z_][A-Za-z0-9_]*$", n));
            Assert.Equal(named.Length, named.Distinct().Count());
        }

        [Fact]
        public void InitialStatusGivesTheSimulatorAnIdleInstrumentReadyToRun()
        {
            // The result must be non-null before its Items and BitsStatus collections are searched
            // below.
            var values = Util.GetItemValues(Resources.InitialStatus);
            Assert.NotNull(values);
            foreach (var id in new long[] { 71, 5000, 5001, 75, 76, 77, 78, 155, 156, 157, 158 })
                Assert.NotNull(values.Items.ItemCollection.Find(it => it.ID == id));
            // The device state item 71 must start as "Idle".
            Assert.Equal("Idle", values.Items.ItemCollection.Find(it => it.ID == 71).Value);
            // Cartridge latched (16) and sample cover closed (17), as the link writes them.
            foreach (var bit in new long[] { 16, 17 })
                Assert.Equal("1", values.BitsStatus.BitCollection.Find(b => b.Index == bit).Value);
        }
    }
}
