// Stand-in for NationalInstruments.Common.dll (National Instruments Measurement Studio common library).
// The project only imports the namespace `NationalInstruments` and loads the file by path
// (NationalInstrumentLoader), so this holds only the one type the NI-488.2 stand-in shares.
using System;

namespace NationalInstruments
{
    /// <summary>Thrown by the NI libraries for a driver-level failure (wrapped in InvalidOperationException by Device).</summary>
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message) { }
    }
}
