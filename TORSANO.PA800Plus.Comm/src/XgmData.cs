/*
 * One XGM data record in sequential layout: seven ints for tick, info and channels, then five
 * floats for voltage, current, temperatures and pressure, 48 bytes marshaled.
 */
namespace TORSANO.PA800Plus.Comm
{
    using System;
    using System.Runtime.InteropServices;


    [StructLayout(LayoutKind.Sequential)]
    internal struct XgmData
    {
        public int timeTick;
        public int info;
        public int channel1;
        public int channel2;
        public int channel3;
        public int channelPeak;
        public int channelReference;
        public Single voltage;
        public Single current;
        public Single capillaryTemperature;
        public Single garageTemperature;
        public Single pressure;
    }
}
