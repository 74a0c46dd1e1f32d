/*
 * Declares two internal enums for the device communication layer. StatusBit names device
 * conditions, each with a human-readable Description attribute, and TrayType maps tray and
 * reservoir kinds to integer codes. StatusBit values follow declaration order, while every
 * TrayType member has an explicit value.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TORSANO.PA800Plus.Comm.Enums
{
    /// <summary>
    /// Members take consecutive values from 0, so DeviceReady is 1 and each later member adds one;
    /// inserting, removing or reordering a member shifts the value of every member after it.
    /// </summary>
    internal enum StatusBit
    {
        /// <summary>
        /// The Description strings can be read at run time through
        /// System.ComponentModel.DescriptionAttribute, so editing one changes that text without
        /// touching the numeric value.
        /// </summary>
        [Description("Device is Available")]
        DeviceAvailable = 0,
        [Description("Device is Ready")]
        DeviceReady,
        [Description("Alarm is Set")]
        AlarmSet,
        [Description("Device is on Hold")]
        DeviceOnHold,
        [Description("Time Program is Running")]
        TimeProgramRunning,
        [Description("TCS is Ready (not yet defined)")]
        TCSReady,
        [Description("Service Message is Pending")]
        ServiceMessagePending,
        [Description("Item has Changed")]
        ItemHasChanged,
        [Description("Collecting Channels")]
        CollectingChannels,
        [Description("Collecting TP Channels")]
        CollectingTPChannels,
        [Description("Channel Data is Ready")]
        ChannelDataReady,
        [Description("Channel Data has Error")]
        ChannelDataError,
        [Description("Collecting Scans")]
        CollectingScans,
        [Description("Collecting TP Scans")]
        CollectingTPScans,
        [Description("ScanData is Ready")]
        ScanDataReady,
        [Description("ScanData has Error")]
        ScanDataError,
        [Description("Cartridge is Latched")]
        CartridgeLatched,
        [Description("Sample Cover is Closed")]
        CoverClosed,
        [Description("Coolant Level is Low")]
        CoolantLevelLow,
        [Description("HV Supply is Limiting")]
        HVSupplyLimiting,
        [Description("Cartridge Door is Closed")]
        CartridgeDoorClosed,
        [Description("Garage Door is Closed")]
        GarageDoorClosed,
        [Description("Sample Storage Control is Available")]
        SampleStorageControlAvailable,
        [Description("Fraction Collection is Active")]
        FractionCollectionActive,
        [Description("XYZ is Moving")]
        XYZMoving,
        [Description("Lamp is On")]
        LampOn,
        [Description("Time Program is Downloaded")]
        TimeProgramDownloaded,
        [Description("Garage is Installed")]
        GarageInstalled,
        /// <summary>
        /// CoolantLow is a separate member from CoolantLevelLow above; counting from 0, their
        /// values are 28 and 18.
        /// </summary>
        [Description("Coolant is Low")]
        CoolantLow,
        [Description("Filter Wheel has Failure")]
        FilterWheelFailure,
        [Description("Is Calibrating")]
        Calibrating,
        [Description("DAC Output Queue Underflow")]
        DACOutputQueueUnderflow,
        [Description("DAC Output Queue Overflow")]
        DACOutputQueueOverflow,
        [Description("DAC Input Queue Overflow")]
        DACInputQueueOverflow,
        [Description("Secondary Value Queue Overflow")]
        SecondaryValueQueueOverflow,
        [Description("Secondary Value Queue Underflow")]
        SecondaryValueQueueUnderflow,
        [Description("Inlet Tray is in Garage")]
        InletTrayInGarage,
        [Description("Outlet Tray is in Garage")]
        OutletTrayInGarage,
        [Description("PDA Output Overflow")]
        PDAOutputOverflow,
        [Description("LDM is Installed")]
        LDMInstalled,
        [Description("LEM is Installed")]
        LEMInstalled,
        [Description("Laser is On")]
        LaserOn,
        [Description("Probe is Connected")]
        ProbeConnected,
        [Description("LIF has Dual Channel")]
        LIFDualChannel,
        [Description("Error is Pending")]
        ErrorPending,
        /// <summary>
        /// As the last of 46 members, AutozeroStarted has the value 45.
        /// </summary>
        [Description("Autozero has Started")]
        AutozeroStarted,
    };

    /// <summary>
    /// Values are given explicitly rather than by order, so members can be reordered without
    /// changing their codes.
    /// </summary>
    internal enum TrayType
    {
        ReservoirP5 = 5,
        ReservoirP7 = 7,
        ReservoirP11 = 11,
        ReservoirP26 = 26,
        ReservoirP28 = 28,
        /// <summary>
        /// The value is the product of the grid in the name: 6 times 6 gives 36, and 6 times 8
        /// gives 48 below.
        /// </summary>
        TrayType6x6 = 36,
        TrayType6x8 = 48,
        TrayType96NoVial = 96,
        /// <summary>
        /// -1 is the only negative value, and no other member uses it.
        /// </summary>
        TrayTypeReservoir = -1,
    };
}
