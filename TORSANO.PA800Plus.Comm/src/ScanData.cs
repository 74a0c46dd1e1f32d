/*
 * One scan-data record laid out for marshaling: six int header fields then 256 inline diode ints,
 * 1048 bytes unmanaged in all.
 */
namespace TORSANO.PA800Plus.Comm
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;


    [StructLayout(LayoutKind.Sequential)]
    internal struct ScanData
    {
        public int scanType;
        public int timeTick;
        public int info;
        public int scanFrom;
        public int scanTo;
        public int scanInterval;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public int[] diode;
    }
}
