// The example's start-up for the real link (Simulation=False). There is no GPIB board here: the
// NI-488.2 stand-in's folder is registered where the driver's loader looks, and the stand-in
// instrument is attached at the configured address; it is what answers there.
using NationalInstruments.NI4882;
using TORSANO.PA800PlusResources;

namespace PA800Plus.Example
{
    internal static class RealLink
    {
        /// <summary>For a configuration that is not simulated: the instrument at its address, else null.</summary>
        internal static Instrument Attach(ConfigurationParser parser)
        {
            if (parser.GetSimulationMode()) return null;
            Installation.Register();
            var instrument = Instrument.Attach(parser.GetAddress());
            // The instrument is the one configured: its detector and type (banner), its serial number.
            instrument.DetectorType = (byte)parser.GetDetectorType();
            instrument.InstrumentType = (byte)parser.GetInstrumentType();
            if (parser.GetSerialNumber().Length > 0) instrument.SerialNumber = parser.GetSerialNumber();
            instrument.MajorVersion = 3;
            instrument.MinorVersion = 1;
            instrument.SetValue(90, "3.1");                      // firmware version text
            // Filter wheel: 214 and 254 nm in positions 2 and 3, the others empty (items 98..104).
            instrument.SetValue(98, "214");
            instrument.SetValue(99, "254");
            // Spectrum range and step of the PDA (items 129, 130, 131).
            instrument.SetValue(129, "190");
            instrument.SetValue(130, "600");
            instrument.SetValue(131, "2");
            // Trays in place: 6x6 buffer trays (items 155, 157), 6x8 sample trays (156, 158).
            foreach (var item in new[] { 155, 157 }) instrument.SetValue(item, "6x6");
            foreach (var item in new[] { 156, 158 }) instrument.SetValue(item, "6x8");
            // Inject, separation and set positions (vial, tray items 17..20, 29..32, 65..68) at
            // vial 1 of the inlet (1) and outlet (3) buffer trays.
            foreach (var item in new[] { 17, 18, 29, 30, 65, 66, 19, 31, 67 }) instrument.SetValue(item, "1");
            foreach (var item in new[] { 20, 32, 68 }) instrument.SetValue(item, "3");
            return instrument;
        }
    }
}
