/*
 * Declares the value sets the rest of the code shares. Public enums carry XmlEnum names that fix
 * the text XmlSerializer reads and writes, and internal enums carry Description text. A logging
 * enum folds dozens of names onto three values, and a few string constants follow. Nothing here
 * holds state or runs logic; the only link between types is aliases reusing earlier members.
 * Warning 1591, about missing XML doc comments, is switched off here and restored after the last
 * namespace.
 */
#pragma warning disable 1591

namespace TORSANO.PA800PlusResources
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Xml.Serialization;

    /// <summary>
    /// With no explicit values, Normal through Service are 0 to 3 in declaration order, so
    /// inserting or reordering a member changes the integer behind every later name.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum AuditLevel
    {
        [XmlEnum(Name = "Normal")]
        Normal,
        [XmlEnum(Name = "Advanced")]
        Advanced,
        [XmlEnum(Name = "Expert")]
        Expert,
        [XmlEnum(Name = "Service")]
        Service
    }

    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum CategoryType
    {
        /// <summary>
        /// NONE comes first and is therefore the zero value, which a field of this type holds until
        /// something sets it.
        /// </summary>
        [XmlEnum(Name = "NONE")]
        NONE,
        [XmlEnum(Name = "GENERAL")]
        GENERAL,
        [XmlEnum(Name = "PDADETECTOR")]
        PDADETECTOR,
        [XmlEnum(Name = "LIFDETECTOR")]
        LIFDETECTOR,
        [XmlEnum(Name = "UVDETECTOR")]
        UVDETECTOR,
        [XmlEnum(Name = "DETECTOR")]
        DETECTOR
    }

    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum ConventionType
    {
        /// <summary>
        /// XmlSerializer matches the XmlEnum Name, not the identifier, so a member can be renamed
        /// without breaking stored XML as long as this text is kept.
        /// </summary>
        [XmlEnum(Name = "NONE")]
        NONE,
        [XmlEnum(Name = "PRESSURE")]
        PRESSURE,
        [XmlEnum(Name = "PRESSUREDURATION")]
        PRESSUREDURATION,
        [XmlEnum(Name = "VACUUMDURATION")]
        VACUUMDURATION,
        [XmlEnum(Name = "INLET_VIAL")]
        INLET_VIAL,
        [XmlEnum(Name = "INLET_TRAY")]
        INLET_TRAY,
        [XmlEnum(Name = "OUTLET_VIAL")]
        OUTLET_VIAL,
        [XmlEnum(Name = "OUTLET_TRAY")]
        OUTLET_TRAY,
        [XmlEnum(Name = "INCREMENT_KEY")]
        INCREMENT_KEY,
        [XmlEnum(Name = "INCREMENT_KEY_VALUE")]
        INCREMENT_KEY_VALUE,
        [XmlEnum(Name = "INCREMENT_INLET")]
        INCREMENT_INLET,
        [XmlEnum(Name = "INCREMENT_OUTLET")]
        INCREMENT_OUTLET,
        [XmlEnum(Name = "TIME")]
        TIME
    }

    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum DataType
    {
        [XmlEnum(Name = "NONE")]
        NONE,
        [XmlEnum(Name = "EXECUTE")]
        EXECUTE,
        [XmlEnum(Name = "INTEGER")]
        INTEGER,
        [XmlEnum(Name = "FLOAT")]
        FLOAT,
        [XmlEnum(Name = "STRING")]
        STRING,
        [XmlEnum(Name = "READONLY")]
        READONLY,
        [XmlEnum(Name = "INTERNAL")]
        INTERNAL,
        [XmlEnum(Name = "LIST")]
        LIST,
        // Kinds the driver tells apart that the table above has no name for: LISTITEM is what a
        // LIST item with entries becomes (an int with named values), never read from XML.
        [XmlEnum(Name = "LISTITEM")]
        LISTITEM,
        /// <summary>
        /// The members after LISTITEM are numbered by position: BOOLEAN is 9, FLAGS 10, INTARRAY 11
        /// and COMMENT 12, so adding a member above them shifts all four.
        /// </summary>
        [XmlEnum(Name = "BOOLEAN")]
        BOOLEAN,
        [XmlEnum(Name = "FLAGS")]
        FLAGS,
        [XmlEnum(Name = "INTARRAY")]
        INTARRAY,
        [XmlEnum(Name = "COMMENT")]
        COMMENT
    }

    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public enum SeparationType
    {
        [XmlEnum(Name = "NONE")]
        NONE,
        [XmlEnum(Name = "PRESSURE")]
        PRESSURE,
        [XmlEnum(Name = "VACUUM")]
        VACUUM,
        [XmlEnum(Name = "BUFFER")]
        BUFFER,
        [XmlEnum(Name = "SAMPLE")]
        SAMPLE
    }

    /// <summary>
    /// Only three distinct values exist: Info 1, Detailed 3 and Trace 5, which leaves 2 and 4
    /// unnamed. Because the values are ordered, a test like level &gt;= Detailed holds for Trace
    /// and every Trace alias. Since several names share a value, Enum.ToString may print any of
    /// them, not the name written in code.
    /// </summary>
    internal enum DebugLevel
    {
        Info = 1,
        Detailed = 3,
        Trace = 5,

        // The parts name the same three levels in their own words.
        Debug = Info, Minimum = Info, Normal = Info, Method = Info, Min = Info, INFO = Info, Comm = Info, Low = Info, GENERAL = Info, Produlog = Info, Information = Info, High = Info, Errors = Info, Level1 = Info, Entry = Info, Minimal = Info, MethodName = Info, Error = Info, Log = Info, Debug_Lvl1 = Info, STAGE = Info, SILENT = Info, Metric = Info, LogInTraceFile = Info, Comms = Info, BatchStartEnd = Info, APP = Info, Informational = Info, General = Info,
        /// <summary>
        /// Each alias takes its target's value when compiled, so Detail_1 and MethodEventXml are
        /// both 3 and compare equal to Verbose.
        /// </summary>
        Verbose = Detailed, Detail = Detailed, DetailedFlow = Detailed, FUNCTION_END = Detailed, Data = Detailed, MethodEventXml = Detailed, Properties = Detailed, Detail_1 = Detailed,
        Gory = Trace, VeryVerbose = Trace, ALL = Trace, Full = Trace, DebugInternal = Trace
    }

    /// <summary>
    /// A const is copied into calling code at compile time, so changing SchemaVersion means
    /// rebuilding its callers.
    /// </summary>
    [ComVisible(false)]
    public struct Declarations
    {
        public const string SchemaVersion = "";
    }

    /// <summary>
    /// nameof yields the identifier text, so each constant's value is its own name, for example
    /// StartRun is "StartRun", and renaming a constant changes its value.
    /// </summary>
    internal static class MethodStage
    {
        public const string InstrumentSetup = nameof(InstrumentSetup);
        public const string StartRun = nameof(StartRun);
        public const string Run = nameof(Run);
        public const string StopRun = nameof(StopRun);
        public const string InjectPreparation = nameof(InjectPreparation);
    }
}

namespace TORSANO.PA800PlusResources.Enums
{
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <summary>
    /// The Description text repeats each member name, and Channel1 through Spectrum take 0 to 10 in
    /// order.
    /// </summary>
    internal enum ChannelType
    {
        [Description("Channel1")]
        Channel1,
        [Description("Channel2")]
        Channel2,
        [Description("Channel3")]
        Channel3,
        [Description("Peak")]
        Peak,
        [Description("Reference")]
        Reference,
        [Description("Voltage")]
        Voltage,
        [Description("Current")]
        Current,
        [Description("CartridgeTemperature")]
        CartridgeTemperature,
        [Description("StorageTemperature")]
        StorageTemperature,
        [Description("Pressure")]
        Pressure,
        [Description("Spectrum")]
        Spectrum,

        // The driver's channel code names the signal channels Signal1..3, SignalPeak, SignalReference.
        Signal1 = Channel1, Signal2 = Channel2, Signal3 = Channel3, SignalPeak = Peak, SignalReference = Reference,
    }

    /// <summary>
    /// Every member has an explicit, non-sequential number, so declaration order has no effect, but
    /// changing a number changes what a cast to or from int yields.
    /// </summary>
    internal enum CommandType
    {
        MoveTrayToLoadPosition = 182,
        HomeXYZ = 2,
        LogicalHomeXYZ = 232,
        ExecuteVialPositioning = 245,
        StartLifCalibration = 246,
        StopLifCalibration = 247,
        SetChannelParams = 123,
        DADWavelengthCalibration = 172,
    }

    /// <summary>
    /// These values are fixed by hand, not by position, so adding a member never alters them.
    /// </summary>
    internal enum CompositeCommand
    {
        Rinse = 16,
        Inject = 28,
        Separate = 42,
        Pause = 139
    }

    /// <summary>
    /// The XML name and the Description text are the same for each member, so either can be mapped
    /// back to the member. None is 4 and Unknown is 5, and the two stay separate.
    /// </summary>
    internal enum DetectorType
    {
        [XmlEnum(Name = "PDA")]
        [Description("PDA")]
        PDA,

        [XmlEnum(Name ="UV")]
        [Description("UV")]
        UV,

        [XmlEnum(Name = "LIF")]
        [Description("LIF")]
        LIF,

        [XmlEnum(Name = "MS")]
        [Description("MS")]
        MS,

        [XmlEnum(Name = "None")]
        [Description("None")]
        None,

        [XmlEnum(Name = "Unknown")]
        [Description("Unknown")]
        Unknown
    }

    /// <summary>
    /// Unknown is pinned to 0, so an unset DeviceState reads as Unknown; the rest count up from
    /// Idle at 1 in declaration order.
    /// </summary>
    public enum DeviceState
    {
        [Description("Unknown")]
        Unknown = 0,
        [Description("Idle")]
        Idle,
        [Description("WaitTrigger")]
        WaitTrigger,
        [Description("WaitTemperature")]
        WaitTemperature,
        [Description("PreRun")]
        PreRun,
        [Description("Run")]
        Run,
        [Description("AutoZero")]
        AutoZero,
        [Description("WavelengthCalibrate")]
        WavelengthCalibrate,
        [Description("Pause")]
        Pause,
        [Description("Hold")]
        Hold,
        [Description("Rinse")]
        Rinse,
        [Description("RinsePressure")]
        RinsePressure,
        [Description("RinseVacuum")]
        RinseVacuum,
        [Description("Inject")]
        Inject,
        [Description("InjectPressure")]
        InjectPressure,
        [Description("InjectVacuum")]
        InjectVacuum,
        [Description("InjectVoltage")]
        InjectVoltage,
        [Description("Separate")]
        Separate,
        [Description("SeparatePressure")]
        SeparatePressure,
        [Description("SeparateVacuum")]
        SeparateVacuum,
        [Description("SeparateVoltage")]
        SeparateVoltage,
        [Description("SeparateCurrent")]
        SeparateCurrent,
        [Description("SeparatePower")]
        SeparatePower,
        [Description("SeparateVoltageAndPressure")]
        SeparateVoltageAndPressure,
        [Description("SeparateCurrentAndPressure")]
        SeparateCurrentAndPressure,
        [Description("SeparatePowerAndPressure")]
        SeparatePowerAndPressure,
        [Description("SeparateVoltageAndVacuum")]
        SeparateVoltageAndVacuum,
        [Description("SeparateCurrentAndVacuum")]
        SeparateCurrentAndVacuum,
        [Description("SeparatePowerAndVacuum")]
        SeparatePowerAndVacuum,
        [Description("FractionCollect")]
        FractionCollect,
        [Description("ProgrammedWait")]
        ProgrammedWait,
        [Description("VialsTraysMoving")]
        VialsTraysMoving,
        [Description("HomingSyringePump")]
        HomingSyringePump,
        [Description("RunPrep")]
        RunPrep,
        [Description("Preview")]
        Preview,
        [Description("Disconnected")]
        Disconnected,
        [Description("CommandRefused")]
        CommandRefused,
        /// <summary>
        /// The Description text here is "Initializing" rather than the member name, so a lookup by
        /// Description finds LoadingConfig under "Initializing".
        /// </summary>
        [Description("Initializing")]
        LoadingConfig,
        [Description("Trays")]
        Trays,
        [Description("InjectPressureCapillaryFill")]
        InjectPressureCapillaryFill
    }

    /// <summary>
    /// Skip is 0, so a new field of this type starts as Skip.
    /// </summary>
    internal enum InjectBlank
    {
        Skip,
        Inject,
    }

    /// <summary>
    /// Values are None 0, Buffer 1 and Sample 2.
    /// </summary>
    internal enum InletTray
    {
        None,
        Buffer,
        Sample
    }

    /// <summary>
    /// The Description text uses underscores and differs from the identifiers, for example
    /// "PA_800_Plus" for PA800Plus. Unsupported is last, with value 4.
    /// </summary>
    internal enum InstrumentType
    {
        [Description("PA_MDQ")]
        MDQ,
        [Description("PA_800")]
        PA800,
        [Description("PA_800_Plus")]
        PA800Plus,
        [Description("CESI_8000_Plus")]
        CESI8000Plus,
        [Description("Unsupported_Instrument")]
        Unsupported
    }

    /// <summary>
    /// Numbering starts at 1, so the default value 0 has no name in this enum.
    /// </summary>
    internal enum LIFCalibrationChannel
    {
        [Description("Channel_1")]
        Channel1 = 1,
        [Description("Channel_2")]
        Channel2 = 2
    }

    internal enum LIFCalibrationMode
    {
        [Description("Automatic")]
        Automatic,
        [Description("Manual")]
        Manual
    }

    /// <summary>
    /// Unknown is -1, so a default value is Idle (0), not Unknown. The Description "CCFcalculated"
    /// differs in case from the member name.
    /// </summary>
    internal enum LIFCalibrationStatus
    {
        [Description("Unknown")]
        Unknown = -1,
        [Description("Idle")]
        Idle = 0,
        [Description("Running")]
        Running = 1,
        [Description("Failed")]
        Failed = 2,
        [Description("CCFcalculated")]
        CCFCalculated = 3
    }

    /// <summary>
    /// Sample follows the explicit 3, so Buffer is 3 and Sample is 4. An int cast between InletTray
    /// and OutletTray therefore does not map Buffer to Buffer: InletTray.Buffer is 1, which has no
    /// OutletTray name.
    /// </summary>
    internal enum OutletTray
    {
        None,
        Buffer = 3,
        Sample,
    }

    internal enum PressureOrVacuum
    {
        Pressure,
        Vacuum
    }

    /// <summary>
    /// MBAR is 0 and is the value a new field holds.
    /// </summary>
    internal enum PressureUnit
    {
        [Description("mbar")]
        MBAR,
        [Description("PSI")]
        PSI
    }

    /// <summary>
    /// Unknown is 0 and the levels follow in order up to InstrumentFatal at 4.
    /// </summary>
    internal enum ServiceMessageLevel
    {
        Unknown,
        Information,
        Skip,
        TimeProgramFatal,
        InstrumentFatal
    }

    internal enum Side
    {
        Inlet,
        Outlet
    }

    /// <summary>
    /// Real trays are 0 to 3 in order, and Invalid at -1 sits outside that range so it cannot equal
    /// any tray.
    /// </summary>
    internal enum TrayType
    {
        Tray6x6,
        Tray8x6,
        Tray96PositionOrNoTray,
        LargeReservoir,
        // Not a tray: what a tray check returns for a tray selection it cannot map.
        Invalid = -1
    }
    /// <summary>
    /// Each value equals the first number in its member's name: 6, 8 and 12.
    /// </summary>
    internal enum VialConversionFactor
    {
        Factor6X6 = 6,
        Factor8X6 = 8,
        Factor12X6 = 12
    }
}

#pragma warning restore 1591
