using System.Runtime.InteropServices;

namespace TORSANO.PA800Plus.Comm.structs
{
    /// <summary>
    /// Struct holding specific information established at the beginning of a connection.
    /// We need this in binary format in order to create the command in binary format and
    /// send it over NI HS488 Bus.
    /// </summary>
    internal struct BannerStructure
    {
        internal byte optionBits;
        internal byte currentDetector;
        /// <summary>
        /// Marshals as exactly 12 inline bytes, so the array must hold 12 elements when the struct
        /// is converted.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        internal byte[] serialNumber;
        internal byte majorVersionNumber;
        internal byte minorVersionNumber;
    };
}
