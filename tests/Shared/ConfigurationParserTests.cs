/*
 * Checks ConfigurationParser on configuration XML built from Parameter elements inside one Device
 * element. It covers the typed getters for address, detector, instrument type, pressure unit,
 * simulation flag, UV filters and signal names. It also covers their defaults when a parameter is
 * absent, and that a parameter given twice is treated as absent.
 */
using System.Linq;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Xunit;

namespace PA800Plus.Tests.Shared
{
    public class ConfigurationParserTests
    {
        private static ConfigurationParser Parse(string parameters) =>
            new ConfigurationParser("<Configuration><Driver><Device name=\"PA 800 Plus\">" + parameters + "</Device></Driver></Configuration>");

        /// <summary>
        /// Values are inserted into the XML unescaped.
        /// </summary>
        private static string P(string name, string value) => $"<Parameter name=\"{name}\">{value}</Parameter>";

        [Fact]
        public void ReadsTheDeviceParameters()
        {
            var parser = Parse(P("Address", "7") + P("DetectorType", "LIF") + P("InstrumentType", "2") + P("PressureUnit", "PSI")
                               + P("Simulation", "True") + P("FilterPosition2", "214") + P("FilterPosition8", "488") + P("Channel3Name", "Extra"));

            Assert.Equal(7, parser.GetAddress());
            Assert.Equal(DetectorType.LIF, parser.GetDetectorType());
            // The numeric text "2" must map to InstrumentType.PA800Plus.
            Assert.Equal(InstrumentType.PA800Plus, parser.GetInstrumentType());
            Assert.Equal(PressureUnit.PSI, parser.GetPressureUnit());
            Assert.True(parser.GetSimulationMode());
            // Only positions 2 and 8 are set. GetUVFilters returns seven values, one for each of
            // positions 2 through 8, with 0 where nothing is configured.
            Assert.Equal(new[] { 214, 0, 0, 0, 0, 0, 488 }, parser.GetUVFilters().ToArray());
            // A configured Channel3Name replaces the default signal name.
            Assert.Equal("Extra", parser.GetSignalName(DetectorType.LIF, ChannelType.Channel3));
        }

        [Theory]
        [InlineData((int)DetectorType.LIF, (int)ChannelType.Channel1, "Relative_Fluorescence_1")]
        [InlineData((int)DetectorType.LIF, (int)ChannelType.Channel2, "Relative_Fluorescence_2")]
        [InlineData((int)DetectorType.PDA, (int)ChannelType.Channel1, "Absorbance_1")]
        [InlineData((int)DetectorType.UV, (int)ChannelType.Channel2, "Absorbance_2")]
        [InlineData((int)DetectorType.PDA, (int)ChannelType.Spectrum, "Spectrum")]
        public void SignalNamesDefaultByDetector(int detector, int channel, string expected)
        {
            // With no parameters, names come from the detector: LIF gives Relative_Fluorescence_n,
            // PDA and UV give Absorbance_n, and Spectrum stays Spectrum.
            Assert.Equal(expected, Parse("").GetSignalName((DetectorType)detector, (ChannelType)channel));
        }

        [Fact]
        public void MissingOrDoubledParameterGivesTheDefault()
        {
            // Address appears twice, so neither 3 nor 4 is used and the default 1 is returned.
            var parser = Parse(P("Address", "3") + P("Address", "4"));

            Assert.Equal(1, parser.GetAddress());
            Assert.Equal(DetectorType.None, parser.GetDetectorType());
            Assert.Equal(InstrumentType.Unsupported, parser.GetInstrumentType());
            Assert.Equal(PressureUnit.MBAR, parser.GetPressureUnit());
            Assert.False(parser.GetSimulationMode());
            // No Device Name parameter is set here. The expected value equals the Device element's
            // name attribute.
            Assert.Equal("PA 800 Plus", parser.GetDeviceName());
        }
    }
}
