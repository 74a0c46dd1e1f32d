/*
 * Checks the item table from Constants.ItemDefinitions against what other code relies on. Every
 * listed id must be present, unique and described, and several items must carry exact symbol names
 * after Util.ChromeleonizedString. Channel item names must reduce to editor property paths, tray
 * and rate lists must have the shape and values that parsing code expects, and pressure items must
 * use PSI with a maximum of 100. Each lookup goes through Find, which calls
 * Constants.ItemDefinitions() again, so no state is kept between tests.
 */
using System;
using System.Linq;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Xunit;

namespace PA800Plus.Tests.PA800PlusResources
{
    public class ItemDefinitionsTests
    {
        // Ids the driver, the link and the editor look up in the item table.
        private static readonly long[] UsedIds =
        {
            1, 4, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 28, 29, 30, 31, 32,
            33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 54, 56, 65, 66, 67, 68,
            69, 70, 71, 75, 76, 77, 78, 79, 80, 81, 83, 84, 87, 88, 90, 95, 97, 98, 99, 100, 101, 102, 103, 104,
            105, 106, 107, 108, 109, 110, 111, 112, 113, 114, 115, 116, 117, 118, 119, 120, 121, 122, 123, 124,
            125, 126, 127, 128, 129, 130, 131, 132, 133, 135, 136, 137, 139, 143, 144, 151, 152, 153, 154, 155,
            156, 157, 158, 172, 173, 174, 175, 176, 177, 178, 179, 182, 183, 184, 190, 201, 202, 205, 206, 207,
            209, 210, 212, 213, 218, 219, 220, 221, 222, 223, 235, 236, 237, 244, 245, 246, 247, 255, 256, 257,
            258, 259, 260, 261, 262, 264, 265, 266, 267, 269, 270, 271, 272, 1002, 2001, 2002, 2004, 2005, 4000,
            5000, 5001, 5002, 5003, 5004, 6000, 7000, 7001, 7002, 10000, 10001
        };

        /// <summary>
        /// Returns the first item whose ID matches. List.Find gives the default value when nothing
        /// matches, which the first test checks for before it reads Name or Description.
        /// </summary>
        private static Item Find(long id) => Constants.ItemDefinitions().ItemCollection.Find(it => it.ID == id);

        /// <summary>
        /// Reads Name straight from Find's result, so a missing id throws here instead of comparing
        /// against null.
        /// </summary>
        private static string Symbol(long id) => Util.ChromeleonizedString(Find(id).Name);

        [Fact]
        public void EveryUsedIdIsDefinedOnceWithANameAndDescription()
        {
            var items = Constants.ItemDefinitions().ItemCollection;
            // Comparing the item count with the count of distinct IDs catches any duplicated ID.
            // For example, with 200 items and one ID used twice, Distinct gives 199 and the
            // assertion fails.
            Assert.Equal(items.Count, items.Select(it => it.ID).Distinct().Count());
            // The || chain stops at the null check for a missing item, so Name and Description are
            // only read on items that exist.
            var missing = UsedIds.Where(id => Find(id) == null || string.IsNullOrEmpty(Find(id).Name) || string.IsNullOrEmpty(Find(id).Description));
            Assert.Empty(missing);
            // The command parameter lists all resolve (PA800PlusDevice.Commands.cs builds commands from them).
            Assert.All(Constants.RinseItemCollection.Concat(Constants.InjectionItemCollection)
                .Concat(Constants.SeparateItemCollection).Concat(Constants.WaitItemCollection), id => Assert.NotNull(Find(id)));
        }

        /// <summary>
        /// Each case pins a symbol that other code looks up by string, so renaming the item in the
        /// table breaks those lookups and this test together.
        /// </summary>
        [Theory]
        [InlineData(4, "Set_D2_Lamp")]
        [InlineData(121, "Relay_1")]
        [InlineData(122, "Relay_2")]
        [InlineData(264, "Set_Laser")]
        [InlineData(118, "Cartridge_Temperature")]
        [InlineData(120, "Sample_Storage_Temperature")]
        [InlineData(69, "Spectral_Rate")]
        [InlineData(70, "Channel_Rate")]
        [InlineData(43, "Voltage_Limit")]
        [InlineData(44, "Current_Limit")]
        [InlineData(45, "Power_Limit")]
        [InlineData(87, "Capillary_Total_Length")]
        [InlineData(88, "Capillary_Length_to_Detector")]
        [InlineData(115, "Peak_Filter_Width")]
        [InlineData(116, "Peak_Noise_Multiplier")]
        [InlineData(132, "Wait_For_External_Trigger")]
        [InlineData(133, "Wait_For_Temperature")]
        [InlineData(151, "Inlet_Buffer_Tray_Type_Method")]
        [InlineData(152, "Inlet_Sample_Tray_Type_Method")]
        [InlineData(153, "Outlet_Buffer_Tray_Type_Method")]
        [InlineData(154, "Outlet_Sample_Tray_Type_Method")]
        [InlineData(202, "Absorbance_Mode")]
        [InlineData(21, "Inject_Duration")]
        [InlineData(33, "Separation_Time")]
        [InlineData(34, "Separation_Type")]
        [InlineData(38, "Separation_Voltage")]
        [InlineData(41, "Separation_Voltage_Ramp_Time")]
        public void NamesOtherCodeFixes(long id, string symbolName)
        {
            // The expected value is the text after Util.ChromeleonizedString, not the raw Name
            // stored in the table.
            Assert.Equal(symbolName, Symbol(id));
        }

        [Fact]
        public void TimeProgramNamesMatchItemNames()
        {
            // Item 4 must be listed among the time program commands, while 121, 122 and 264 must
            // be listed as properties.
            Assert.Contains(Symbol(4), Constants.TimeProgramCommands);
            foreach (var id in new long[] { 121, 122, 264 })
                Assert.Contains(Symbol(id), Constants.TimeProgramProperties);
            // For these items the property path is the symbol plus ".Nominal", so
            // Cartridge_Temperature must appear as Cartridge_Temperature.Nominal.
            foreach (var id in new long[] { 118, 120 })
                Assert.Contains(Symbol(id) + ".Nominal", Constants.TimeProgramProperties);
        }

        [Theory]
        // Channels.cs strips the channel suffix; the editor binds "<signal>.Filter" etc.
        [InlineData(97, "Filter")]
        [InlineData(175, "Filter")]
        [InlineData(176, "Filter")]
        [InlineData(261, "Filter")]
        [InlineData(257, "Dynamic_Range")]
        [InlineData(260, "Fluorescence_Mode")]
        [InlineData(269, "Excitation_Wavelength")]
        [InlineData(272, "Emission_Wavelength")]
        public void ChannelItemNamesStripToTheEditorPaths(long id, string property)
        {
            // The replacements run in the order written. "_Channel_1" is removed before
            // "_Peak_Channel" is tried, so a name ending in "_Peak_Channel_1" would keep "_Peak".
            var name = Symbol(id).Replace("_Channel_1", "").Replace("_Channel_2", "").Replace("_Channel_3", "")
                .Replace("_Peak_Channel", "").Replace("_Channel_Peak", "").Replace("_Channel_Reference", "");
            Assert.Equal(property, name);
        }

        /// <summary>
        /// Each (int)tray is used below as an index into a list of Trays.Length entries, so the
        /// enum values of these four must fall inside that list.
        /// </summary>
        private static readonly TrayType[] Trays = { TrayType.Tray6x6, TrayType.Tray8x6, TrayType.Tray96PositionOrNoTray, TrayType.LargeReservoir };

        [Fact]
        public void TrayItemsListTheirValuesInTrayTypeOrder()
        {
            // All eight tray items must list exactly one value per tray type.
            foreach (var id in new long[] { 151, 152, 153, 154, 155, 156, 157, 158 })
            {
                var item = Find(id);
                Assert.Equal(Trays.Length, item.List.Count);
            }

            // The link stores the tray text; the driver turns it back into the TrayType index.
            foreach (var tray in Trays)
            {
                // Builds a status entry for item 156 holding the list text found at the tray's
                // index, the form in which the link reports it.
                var status = new typeItem { ID = 156, Value = Find(156).List[(int)tray].Value };
                // GetIntItemValueOrIndex must map that text back to the same index. For
                // TrayType.Tray8x6 the result must equal (int)TrayType.Tray8x6.
                Assert.Equal((int)tray, Util.GetIntItemValueOrIndex(status));
            }
        }

        [Fact]
        public void PressureItemsAreInPsi()
        {
            // Each of items 15, 25 and 37 must use the PRESSURE convention, mention PSI in its
            // description and have a maximum of 100.
            foreach (var id in new long[] { 15, 25, 37 })
            {
                var item = Find(id);
                Assert.Equal(ConventionType.PRESSURE, item.ConventionType);
                Assert.Contains("PSI", item.Description);
                // MaxValue is a string, parsed with the invariant culture so that "100" or "100.0"
                // gives 100 under any machine locale.
                Assert.Equal(100.0, double.Parse(item.MaxValue, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        [Fact]
        public void RateAndGainListsHoldTheValuesTheDriverParses()
        {
            // Channels.cs reads the default rate as List[DefaultValue], PA800PlusDevice.Create.cs item 48
            // as ints, and index 0 of the rates is "Off" (QaWorker.CommandsAndConversions.cs).
            foreach (var id in new long[] { 69, 70 })
            {
                var item = Find(id);
                // Index 0 holds "Off", which isn't numeric, so the default index checked next
                // can't be 0 or the parse fails.
                Assert.Equal("Off", item.List[0].Value);
                // The parsed value is discarded. The line passes only if DefaultValue is an
                // integer index inside the list and the entry there parses as a double; otherwise
                // it throws.
                double.Parse(item.List[int.Parse(item.DefaultValue)].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            // Every entry of item 48 must parse as an int. Only a throw matters here, not the
            // value.
            Assert.All(Find(48).List.ListItemCollection, li => int.Parse(li.Value));
            int.Parse(Find(48).List[int.Parse(Find(48).DefaultValue)].Value);
            // Item 257's default must be an integer from 0 to 3 inclusive.
            Assert.InRange(int.Parse(Find(257).DefaultValue), 0, 3);
        }
    }
}
