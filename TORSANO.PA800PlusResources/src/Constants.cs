/*
 * Central table of fixed values for the driver: long item ids for instrument settings, readings
 * and commands, unit conversion factors, configuration keys with default channel names, and the
 * strings that name commands, properties and parameters. It also holds one lazily built
 * ItemDefinitions object. The first call to ItemDefinitions() deserializes it from an XML string
 * resource and caches it in a static field, and later calls reuse that cached object. Read-only
 * lists near the end group item ids by command and collect the command and property names grouped
 * as time program entries. Those lists are built from the constants above, so renumbering or
 * renaming a constant changes the lists too.
 */
using TORSANO.PA800PlusResources.Enums;

namespace TORSANO.PA800PlusResources
{
    /// <summary>
    ///     Defines commonly used values to packages.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// ConfigurationParameterDeviceType further down holds the same text, so editing one of the
        /// two without the other makes them differ.
        /// </summary>
        public const string DeviceType = "PA 800 Plus";
        /// <summary>
        /// Two integer flag pairs follow, readiness and yes/no, both using 0 for the negative case
        /// and 1 for the positive one, so a value from one pair compares equal to its counterpart
        /// in the other.
        /// </summary>
        public const int NotReady = 0;
        public const int Ready = 1;
        public const int No = 0;
        public const int Yes = 1;
        public const long AutoZeroItemId = 1;
        public const long HomeXYZItemId = 2;
        public const short CategoryXml3RdPartyData = 293;
        /// <summary>Audit level of the messages that run-time commands write.</summary>
        public const Mivotor.Chromeleon.Symbols.AuditLevel RunAuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel.Default;
        public const long SetD2LampItemId = 4;
        /// <summary>
        /// Multiply minutes by this to get seconds, for example 2.5 min × 60 = 150 s.
        /// </summary>
        public const int MinutesToSeconds = 60;
        /// <summary>
        /// Combined with MinutesToSeconds, a time of 1.5 min becomes 1.5 × 60 = 90 s, and 90 × 32 =
        /// 2880 ticks.
        /// </summary>
        public const double TicksPerSecond = 32; //time programs are 32 ticks per second
        /// <summary>
        /// Example: 0.25 s × 1000.0 = 250 ms.
        /// </summary>
        public const double SecondToMilliseconds = 1000.0; //self explanatory
        /// <summary>
        /// Example: a reading of 0.0125 AU becomes 0.0125 × 1000.0 = 12.5 mAU.
        /// </summary>
        public const double AUToMilliAU = 1000.0; //absorbance data is provided in AU by the instrument firmware, convert to mAU in the MDD data
        /// <summary>
        /// The inverse of MinutesToSeconds: 90 s multiplied by this factor gives 1.5 min.
        /// </summary>
        public const double SecondsToMinutes = 1.0f / 60.0f;
        public const long SetPositionInletVialsItemId = 6;
        public const long SetPositionOutletVialsItemId = 7;
        /// <summary>
        /// The rinse vial and tray ids are not in RinseItemCollection below; that list holds only
        /// the rinse parameter ids and the two shared increment ids.
        /// </summary>
        public const long RinseInletVialItemId = 8;
        public const long RinseOutletVialItemId = 9;
        public const long RinseInletTrayItemId = 10;
        public const long RinseOutletTrayItemId = 11;
        public const long RinseDurationItemId = 12;
        public const long RinsePressureOrVacuumItemId = 13;
        public const long RinsePressureDirectionItemId = 14;
        public const long RinsePressureItemId = 15;
        /// <summary>
        /// The id of the rinse command itself, which is separate from its parameter ids and is not
        /// included in RinseItemCollection.
        /// </summary>
        public const long RinseItemId = 16;
        public const long InjectInletVialItemId = 17;
        public const long InjectOutletVialItemId = 18;
        public const long InjectInletTrayItemId = 19;
        public const long InjectOutletTrayItemId = 20;
        public const long InjectDurationItemId = 21;
        public const long InjectTypeItemId = 22;
        public const long InjectPressureOrVacuumItemId = 23;
        public const long InjectPressureDirectionItemId = 24;
        public const long InjectPressureItemId = 25;
        public const long InjectVoltageItemId = 26;
        /// <summary>
        /// The inject command id, kept out of InjectionItemCollection along with the inject vial
        /// and tray ids 17 to 20.
        /// </summary>
        public const long InjectItemId = 28;
        public const long SeparateInletVialItemId = 29;
        public const long SeparateOutletVialItemId = 30;
        public const long SeparateInletTrayItemId = 31;
        public const long SeparateOutletTrayItemId = 32;
        public const long SeparateDurationItemId = 33;
        public const long SeparateTypeItemId = 34;
        public const long SeparatePressureOrVacuumItemId = 35;
        public const long SeparatePressureDirectionItemId = 36;
        public const long SeparatePressureItemId = 37;
        public const long SeparateVoltageItemId = 38;
        public const long SeparateCurrentItemId = 39;
        public const long SeparatePowerItemId = 40;
        public const long SeparateVoltageRampTimeItemId = 41;
        /// <summary>
        /// The separate command id, likewise outside SeparateItemCollection, which also leaves out
        /// the separate vial and tray ids 29 to 32.
        /// </summary>
        public const long SeparateItemId = 42;
        //whether array scanning or spectral scanning, there is only one that will be active at a time on the instrument
        public const long LampEnergyItemId = 46; 
        public const long D2LampHoursItemId = 47;
        public const long ArrayScanRateItemId = 48;
        public const long ArrayScanModeItemId = 52; 
        public const long HgLampHoursItemId = 54;
        public const long SetInletVialItemId = 65; 
        public const long SetOutletVialItemId = 66; 
        public const long SetInletTrayItemId = 67; 
        public const long SetOutletTrayItemId = 68; 
        public const long SpectralScanRateItemId = 69; 
        public const long ChannelScanRateItemId = 70; //tells what to display when a channel click is made
        public const long DeviceStateItemId = 71; //used in device state set statement for the chart background
        public const long InletVialItemId = 75;
        public const long InletTrayItemId = 76;
        public const long OutletVialItemId = 77;
        public const long OutletTrayItemId = 78;
        public const long ShutterItemId = 83;
        public const long CapillaryTotalLengthItemId = 87;
        public const long FirmwareVersionItemId = 90;
        public const long UVWavelengthItemId = 95;
        /// <summary>
        /// The channel 1 filter id sits next to the filter position ids 98 to 104, while the filter
        /// ids for channels 2, 3, peak and reference are at 173 to 176. An id therefore can't be
        /// derived from a channel number by adding an offset.
        /// </summary>
        public const long FilterChannel1ItemId = 97;
        /// <summary>
        /// Filter positions 2 to 8 use the consecutive ids 98 to 104 and have matching
        /// configuration keys FilterPosition2 to FilterPosition8 further down.
        /// </summary>
        public const long FilterPosition2ItemId = 98;
        public const long FilterPosition3ItemId = 99;
        public const long FilterPosition4ItemId = 100;
        public const long FilterPosition5ItemId = 101;
        public const long FilterPosition6ItemId = 102;
        public const long FilterPosition7ItemId = 103;
        public const long FilterPosition8ItemId = 104;
        /// <summary>
        /// Wavelength and bandwidth ids alternate per channel: channel 1 is 105/106, channel 2 is
        /// 107/108, channel 3 is 109/110, peak is 111/112 and reference is 113/114.
        /// </summary>
        public const long WavelengthChannel1ItemId = 105;
        public const long BandwidthChannel1ItemId = 106;
        public const long WavelengthChannel2ItemId = 107;
        public const long BandwidthChannel2ItemId = 108;
        public const long WavelengthChannel3ItemId = 109;
        public const long BandwidthChannel3ItemId = 110;
        public const long WavelengthChannelPeakItemId = 111;
        public const long BandwidthChannelPeakItemId = 112;
        public const long WavelengthChannelReferenceItemId = 113;
        public const long BandwidthChannelReferenceItemId = 114;
        public const long PeakFilterWidthItemId = 115;
        /// <summary>
        /// Each temperature has a setpoint id followed by a current reading id: 117/118 for the
        /// cartridge and 119/120 for storage.
        /// </summary>
        public const long CartridgeSetpointTemperatureItemId = 117;
        public const long CartridgeCurrentTemperatureItemId = 118;
        public const long StorageSetpointTemperatureItemId = 119;
        public const long StorageCurrentTemperatureItemId = 120;
        public const long Relay1ItemId = 121;
        public const long Relay2ItemId = 122;
        public const long SetChannelParamsItemId = 123;
        public const long PressureVsVacuumItemId = 127;
        public const long PressureDirectionItemId = 128;
        public const long ScanRangeFromItemId = 129; //used for spectral scanning, either define the range here or constrain it by files/references
        public const long ScanRangeToItemId = 130;
        public const long ScanIntervalItemId = 131;
        public const long WaitForTemperatureItemId = 133;
        /// <summary>
        /// Reference channel correction for channel 1 is 135, but the ids for channel 2, channel 3
        /// and peak are 177 to 179, the same split seen with the filter channel ids.
        /// </summary>
        public const long UseReferenceChannelCorrectionChannel1ItemId = 135;
        public const long TimeProgramPauseItemId = 139;
        public const long MethodEndItemId = 143;
        public const long StopDataCollectionItemId = 144;
        public const long InletBufferTrayTypeItemId = 155;
        public const long InletSampleTrayTypeItemId = 156;
        public const long OutletBufferTrayTypeItemId = 157;
        public const long OutletSampleTrayTypeItemId = 158;
        public const long CalibratePDAItemId = 172;
        public const long FilterChannel2ItemId = 173;
        public const long FilterChannel3ItemId = 174;
        public const long FilterChannelPeakItemId = 175;
        public const long FilterChannelReferenceItemId = 176;
        public const long UseReferenceChannelCorrectionChannel2ItemId = 177;
        public const long UseReferenceChannelCorrectionChannel3ItemId = 178;
        public const long UseReferenceChannelCorrectionChannelPeakItemId = 179;
        public const long AbsorbanceModeItemId = 202;
        public const long SetHgLampItemId = 210;
        public const long RawScanPreBunchItemId = 212;
        /// <summary>
        /// Tray, vial and time ids that go with TimeProgramPauseItemId (139). Of these, only the
        /// time id 223 is in WaitItemCollection.
        /// </summary>
        public const long TimeProgramPauseInletTrayItemId = 219;
        public const long TimeProgramPauseInletVialItemId = 220;
        public const long TimeProgramPauseOutletTrayItemId = 221;
        public const long TimeProgramPauseOutletVialItemId = 222;
        public const long TimeProgramPauseTimeItemId = 223;
        public const long ExecuteVialPositioningItemId = 245;
        /// <summary>
        /// The LIF ids come in channel 1/channel 2 pairs: CCF 255/256, dynamic range 257/258,
        /// fluorescence mode 259/260, filter 261/262, laser hours 266/267, excitation 269/270 and
        /// emission 271/272.
        /// </summary>
        public const long LIFChannel1CCFItemId = 255;
        public const long LIFChannel2CCFItemId = 256;
        public const long DynamicRangeChannel1ItemId = 257;
        public const long DynamicRangeChannel2ItemId = 258;
        public const long FluorescenceModeChannel1ItemId = 259;
        public const long FluorescenceModeChannel2ItemId = 260;
        public const long FilterLIFChannel1ItemId = 261;
        public const long FilterLIFChannel2ItemId = 262;
        public const long LaserItemId = 264;
        public const long ClearAutoZeroBitItemId = 265;
        public const long LaserChannel1HoursItemId = 266;
        public const long LaserChannel2HoursItemId = 267;
        public const long ExcitationWavelengthChannel1ItemId = 269;
        public const long ExcitationWavelengthChannel2ItemId = 270;
        public const long EmissionWavelengthChannel1ItemId = 271;
        public const long EmissionWavelengthChannel2ItemId = 272;
        /// <summary>
        /// Every id declared before this constant is at most 272, and every id declared after it,
        /// from 1002 upward, is larger than MaxItemId.
        /// </summary>
        public const long MaxItemId = 1000;
        

        public const long VoltagePolarityItemId = 1002;

        /// <summary>
        /// Acquisition ids 2001 to 2005 cover voltage, current, power, pressure and cartridge
        /// temperature in that order.
        /// </summary>
        public const long AcquireVoltageItemId = 2001;
        public const long AcquireCurrentItemId = 2002;
        public const long AcquirePowerItemId = 2003;
        public const long AcquirePressureItemId = 2004;
        public const long AcquireCartridgeTemperatureItemId = 2005;
        public const long ElapsedTimeItemId = 4000;
        public const long InstrumentTypeItemId = 5000;
        public const long DetectorTypeItemId = 5001;
        public const long SerialNumberItemId = 5002;
        /// <summary>
        /// Major and minor version numbers have their own ids, separate from FirmwareVersionItemId
        /// (90).
        /// </summary>
        public const long MajorVersionNumberItemId = 5003;
        public const long MinorVersionNumberItemId = 5004;

        public const long PrimaryAddressItemId = 6000;
        public const long LIFScanRateItemId = 8001;
        /// <summary>
        /// The inlet and outlet increment ids are appended to each of the four command item lists
        /// below (rinse, inject, separate, wait). They are the only ids those lists have in common.
        /// </summary>
        public const long InletIncrementItemId = 10000;
        public const long OutletIncrementItemId = 10001;

        /// <summary>
        /// Configuration keys follow. The string values are the keys, so changing a value produces
        /// a different key, while renaming the constant only affects code that refers to it.
        /// </summary>
        public const string ConfigurationParameterDeviceType = "PA 800 Plus";
        public const string ConfigurationParameterAddress = "Address";
        public const string ConfigurationParameterSimulation = "Simulation";
        public const string ConfigurationParameterDetectorType = "DetectorType";
        public const string ConfigurationParameterInstrumentType = "InstrumentType";
        /// <summary>
        /// Unlike the other keys, this value contains a space.
        /// </summary>
        public const string ConfigurationParameterDeviceName = "Device Name";
        public const string ConfigurationParameterSerialNumber = "SerialNumber";
        public const string ConfigurationParameterFirmwareVersion = "FirmwareVersion";
        public const string ConfigurationParameterConfigured = "Configured";
        public const string ConfigurationParameterPressureUnit = "PressureUnit";
        public const string ConfigurationParameterFilterPosition2 = "FilterPosition2";
        public const string ConfigurationParameterFilterPosition3 = "FilterPosition3";
        public const string ConfigurationParameterFilterPosition4 = "FilterPosition4";
        public const string ConfigurationParameterFilterPosition5 = "FilterPosition5";
        public const string ConfigurationParameterFilterPosition6 = "FilterPosition6";
        public const string ConfigurationParameterFilterPosition7 = "FilterPosition7";
        public const string ConfigurationParameterFilterPosition8 = "FilterPosition8";
        /// <summary>
        /// Each channel name key ending in Name has a matching default whose constant ends in
        /// NameDefault. For example, Channel1Name pairs with Absorbance_1.
        /// </summary>
        public const string ConfigurationParameterChannel1Name = "Channel1Name";
        public const string ConfigurationParameterChannel2Name = "Channel2Name";
        public const string ConfigurationParameterChannel3Name = "Channel3Name";
        public const string ConfigurationParameterChannelReferenceName = "ChannelReferenceName";
        public const string ConfigurationParameterChannelPeakName = "ChannelPeakName";
        public const string ConfigurationParameterChannelSpectrumName = "ChannelSpectrumName";
        public const string ConfigurationParameterChannelVoltageName = "ChannelVoltageName";
        public const string ConfigurationParameterChannelCurrentName = "ChannelCurrentName";
        public const string ConfigurationParameterChannelCartridgeTemperatureName = "ChannelCartridgeTemperatureName";
        public const string ConfigurationParameterChannelStorageTemperatureName = "ChannelStorageTemperatureName";
        public const string ConfigurationParameterChannelPressureName = "ChannelPressureName";
        /// <summary>
        /// Channels 1 and 2 each have two defaults: an absorbance one and an LIF one (the
        /// NameLIFDefault constants). Channel 3, peak and reference have only the absorbance-style
        /// default.
        /// </summary>
        public const string ConfigurationParameterChannel1NameDefault = "Absorbance_1";
        public const string ConfigurationParameterChannel2NameDefault = "Absorbance_2";
        public const string ConfigurationParameterChannel1NameLIFDefault = "Relative_Fluorescence_1";
        public const string ConfigurationParameterChannel2NameLIFDefault = "Relative_Fluorescence_2";
        public const string ConfigurationParameterChannel3NameDefault = "Absorbance_3";
        public const string ConfigurationParameterChannelPeakNameDefault = "Peak_Channel";
        public const string ConfigurationParameterChannelReferenceNameDefault = "Reference_Channel";
        public const string ConfigurationParameterChannelSpectrumNameDefault = "Spectrum";
        public const string ConfigurationParameterChannelVoltageNameDefault = "Voltage_Channel";
        public const string ConfigurationParameterChannelCurrentNameDefault = "Current_Channel";
        public const string ConfigurationParameterChannelCartridgeTemperatureNameDefault = "Cartridge_Temp_Channel";
        public const string ConfigurationParameterChannelStorageTemperatureNameDefault = "Storage_Temp_Channel";
        public const string ConfigurationParameterChannelPressureNameDefault = "Pressure_Channel";

        /// <summary>
        /// Command names are matched by these exact strings. Only SetChannelParams, Separate, Rinse
        /// and Run carry a help text constant.
        /// </summary>
        public const string CommandNameSetChannelParams = "SetChannelParams";
        public const string CommandHelpTextSetChannelParams = "Commits changes of channel parameters.";
        /// <summary>
        /// Private, unlike the other command names. Within this class it is read only by
        /// TimeProgramCommands.
        /// </summary>
        private const string CommandNameSetD2Lamp = "Set_D2_Lamp";
        public const string CommandNameSeparate = "Separate";
        public const string CommandHelpTextSeparate = "Execute a Separation using the specified type.";
        public const string CommandNameDataStop = "StopDataCollection";
        public const string CommandNameRinse = "Rinse";
        public const string CommandHelpTextRinse = "Execute a Rinse using the specified type.";
        public const string CommandNameAutoZero = "AutoZero";
        public const string CommandNameInject = "Inject";
        public const string CommandNameWait = "Wait";
        /// <summary>
        /// The command text is End. TimeProgramCommands refers to it through this constant.
        /// </summary>
        public const string CommandNameMethodEnd = "End";
        public const string CommandNameRun = "Run";
        public const string CommandHelpTextRun = "Run a method.";
        public const string CommandNameAbort = "Abort";
        public const string CommandNameConnect = "Connect";
        public const string CommandNameCalibratePDA = "Calibrate_PDA";
        public const string CommandNameStartLIFCalibration = "Start_LIF_Calibration";
        public const string CommandNameAcceptCCFValue = "Accept_LIF_CCF_Value";
        public const string CommandNameSetCCFValue = "Set_LIF_CCF_Value";
        public const string CommandNameStopLIFCalibration = "Stop_LIF_Calibration";
        public const string CommandNameHome = "Home";
        public const string CommandNameLoad = "Load";
        public const string CommandNameAcqOn = "AcqOn";
        public const string CommandNameExecuteVialPositioning = "ExecuteVialPositioning";

        /// <summary>
        /// Property names; underscores separate the words in most of these strings.
        /// </summary>
        public const string PropertyNameInletVialDescription = "Inlet_Vial_Description";
        public const string PropertyNameInletTrayDescription = "Inlet_Tray_Description";
        public const string PropertyNameOutletVialDescription = "Outlet_Vial_Description";
        public const string PropertyNameOutletTrayDescription = "Outlet_Tray_Description";
        public const string PropertyNameInjectInletPosition = "Inject_Inlet_Position";
        public const string PropertyNameInjectOutletPosition = "Inject_Outlet_Position";
        public const string PropertyNameSeparateInletPosition = "Separation_Inlet_Position";
        public const string PropertyNameSeparateOutletPosition = "Separation_Outlet_Position";
        public const string PropertyNameSetInletPosition = "Set_Inlet_Position";
        public const string PropertyNameSetOutletPosition = "Set_Outlet_Position";
        public const string PropertyNameCartridgeLatched = "Cartridge_Latched";
        public const string PropertyNameDetector = "Detector";
        public const string PropertyNameDetectorMethod = "Detector_Type";
        public const string PropertyNameDeviceState = "Device_State";
        public const string PropertyNameLIFCalibrationStatus = "LIF_Calibration_Status";
        public const string PropertyNameDeviceStateTimeRemaining = "Device_State_Time_Remaining";
        public const string PropertyNameInstrumentType = "Instrument_Type";
        /// <summary>
        /// Same string as ConfigurationParameterPressureUnit, so the property and the configuration
        /// key share one name.
        /// </summary>
        public const string PropertyNamePressureUnit = "PressureUnit";
        public const string PropertyNameSampleCoverClosed = "Sample_Cover_Closed";
        public const string PropertyNameCalculatedInjectionPosition = "Position_Calculated";
        public const string PropertyNameSerialNumber = "Serial_Number";
        public const string PropertyNameServiceMessage = "Service_Message";
        public const string PropertyNameLIFCalibrationErrorMessage = "LIF_Calibration_Error_Message";
        public const string PropertyNameLIFCalibrationWarningMessage = "LIF_Calibration_Warning_Message";
        public const string PropertyNameLIFCalibrationMode = "LIF_Calibration_Mode";
        public const string PropertyNameCapillaryInternalDiameter = "Capillary_Internal_Diameter";
        /// <summary>
        /// The same word ends the two private temperature paths further down,
        /// Cartridge_Temperature.Nominal and Sample_Storage_Temperature.Nominal.
        /// </summary>
        public const string PropertyNameNominal = "Nominal";
        public const string PropertyNameUserManualCalibrationCorrectionFactorChannel1 = "User_Manual_Calibration_Correction_Factor_Channel_1";
        public const string PropertyNameUserManualCalibrationCorrectionFactorChannel2 = "User_Manual_Calibration_Correction_Factor_Channel_2";
        public const string PropertyNameLIFCalibrationChannel = "LIF_Calibration_Channel";
        public const string PropertyNameTargetRFUChannel1 = "Target_RFU_Channel_1";
        public const string PropertyNameTargetRFUChannel2 = "Target_RFU_Channel_2";
        public const string PropertyNameUseReferenceChannel = "Use_Reference_Channel";
        public const string PropertyNameWavelength = "Wavelength";
        public const string PropertyNameBandwidth = "Bandwidth";

        /// <summary>
        /// Parameter names for calls that take a state, an accept flag or a channel.
        /// </summary>
        public const string ParameterNameState = "State";
        public const string ParameterNameAccept = "Accept";
        public const string ParameterNameChannel = "Channel";

        public const string PropertyNameMinWavelength = "MinWavelength";
        public const string PropertyNameMaxWavelength = "MaxWavelength";
        public const string PropertyNameBunchWidth = "BunchWidth";

        /// <summary>
        /// Position and duration parameter names, written with underscores like the property names
        /// above.
        /// </summary>
        public const string ParameterNameOutletPosition = "Outlet_Position";
        public const string ParameterNameInjectDuration = "Inject_Duration";
        public const string ParameterNameInletPosition = "Inlet_Position";
        public const string ParameterNamePosition = "Position";
        public const string ParameterNameBlank = "Blank";
        public const string ParameterNameCondition = "Condition";

        /// <summary>
        /// Separation parameter names: type, time, voltage and voltage ramp time.
        /// </summary>
        public const string ParameterNameSeparationType = "Separation_Type";
        public const string ParameterNameSeparationTime = "Separation_Time";
        public const string ParameterNameSeparationVoltage = "Separation_Voltage";
        public const string ParameterNameSeparationVoltageRampTime = "Separation_Voltage_Ramp_Time";

        /// <summary>
        /// Dotted paths that point at the Nominal sub-property of each temperature. Both are
        /// private and used here only in TimeProgramProperties.
        /// </summary>
        private const string CartridgeTemperaturePath = "Cartridge_Temperature.Nominal";
        private const string SampleStorageTemperaturePath = "Sample_Storage_Temperature.Nominal";
        public const string ThirdPartyData = "ThirdPartyData";

        public const float DataLagCorrection = 0.33f;

        public const TrayType DefaultSampleTrayType = TrayType.Tray8x6;
        public const TrayType DefaultBufferTrayType = TrayType.Tray6x6;

        /// <summary>
        /// All three of these property names are members of TimeProgramProperties.
        /// </summary>
        public const string PropertyNameRelay1 = "Relay_1";
        public const string PropertyNameRelay2 = "Relay_2";
        public const string PropertyNameLaserOnOrOff = "Set_Laser";

        /// <summary>
        /// A verbatim string, so the backslashes are literal. The path has no hive prefix, so it is
        /// a subkey that the caller opens under a root key of its choice.
        /// </summary>
        internal const string RegistryLocation = @"Software\Mivotor\CmPA800PLUS";

        /// <summary>
        /// Custom numeric format with at least one digit on each side of the decimal point and up
        /// to six decimals. For example, 2 formats as 2.0 and 0.1234567 as 0.123457.
        /// </summary>
        internal const string DoubleParameterFormat = "0.0#####";

        /// <summary>
        /// Cached result of ItemDefinitions(). It is null until the first call fills it.
        /// </summary>
        private static ItemDefinitions Instance;
        /// <summary>
        /// Lock object guarding the assignment of Instance.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// This method returns the XML configuration for ItemData.
        /// </summary>
        /// <returns>
        /// XML configuration for ItemData as an ItemDefinitions object.
        /// </returns>
        public static ItemDefinitions ItemDefinitions()
        {
            // The null check runs outside the lock, so once Instance is set, callers return it
            // without taking the lock.
            if (Instance == null)
            {
                lock (SyncRoot)
                {
                    // The embedded XML resource is parsed through FillItemDefinitions. If that
                    // throws, Instance stays null and the next call tries again.
                    Instance =
                    FillItemDefinitions(Properties.Resources.FENLETIAItems);
                }
            }
            return Instance;
        }

        /// <summary>
        /// Turns an XML string into an ItemDefinitions. Null or empty input returns a freshly
        /// constructed, unfilled instance. Otherwise XmlSerializer reads the whole string, and its
        /// result replaces that instance.
        /// </summary>
        private static ItemDefinitions
            FillItemDefinitions(string strXml)
        {
            var instence = new ItemDefinitions();

            try
            {
                if (!string.IsNullOrEmpty(strXml))
                {
                    using (var reader = new System.IO.StringReader(strXml))
                    {
                        // The XML root element and member mapping must match the serialization
                        // layout of ItemDefinitions, or Deserialize throws
                        // InvalidOperationException.
                        var
                        serializer =
                        new System.Xml.Serialization.XmlSerializer(
                            typeof(ItemDefinitions)
                            );
                        instence =
                            (ItemDefinitions)serializer.Deserialize(reader);
                    }
                }
            }
            catch (System.InvalidCastException exc)
            {
                // An InvalidCastException is written to the console and rethrown with its stack
                // intact. Other exceptions, such as InvalidOperationException from malformed XML,
                // pass through this method without being logged.
                System.Console.WriteLine(exc);
                throw;
            }
            return instence;
        }

        /// <summary>
        /// Rinse parameter ids (duration, pressure or vacuum, direction, pressure) plus the two
        /// increment ids, six entries in all.
        /// </summary>
        internal static readonly System.Collections.Generic.List<long>
            RinseItemCollection =new System.Collections.Generic.List<long>()
            {
                RinseDurationItemId,
                RinsePressureOrVacuumItemId,
                RinsePressureDirectionItemId,
                RinsePressureItemId,
                InletIncrementItemId,
                OutletIncrementItemId
            };

        /// <summary>
        /// Eight ids: the six inject parameters (type, duration, pressure or vacuum, direction,
        /// pressure, voltage) followed by the two increment ids.
        /// </summary>
        internal static readonly System.Collections.Generic.List<long>
            InjectionItemCollection =
            new System.Collections.Generic.List<long>()
            {
                InjectTypeItemId,
                InjectDurationItemId,
                InjectPressureOrVacuumItemId,
                InjectPressureDirectionItemId,
                InjectPressureItemId,
                InjectVoltageItemId,
                InletIncrementItemId,
                OutletIncrementItemId
            };

        /// <summary>
        /// Eleven ids: nine separation parameters, including voltage ramp time, current and power,
        /// followed by the two increment ids.
        /// </summary>
        internal static readonly System.Collections.Generic.List<long>
            SeparateItemCollection =
            new System.Collections.Generic.List<long>()
            {
                SeparateTypeItemId,
                SeparateDurationItemId,
                SeparatePressureOrVacuumItemId,
                SeparatePressureDirectionItemId,
                SeparatePressureItemId,
                SeparateVoltageItemId,
                SeparateVoltageRampTimeItemId,
                SeparateCurrentItemId,
                SeparatePowerItemId,
                InletIncrementItemId,
                OutletIncrementItemId
            };

        /// <summary>
        /// Wait uses only the pause time id plus the increments. The pause tray and vial ids 219 to
        /// 222 are not in this list.
        /// </summary>
        internal static readonly System.Collections.Generic.List<long>
            WaitItemCollection =new System.Collections.Generic.List<long>()
            {
                TimeProgramPauseTimeItemId,
                InletIncrementItemId,
                OutletIncrementItemId
            };

        /// <summary>
        /// The eight command name strings grouped as time program commands. Run, Abort, Connect,
        /// Home and Load are not among them. A lookup with List.Contains compares strings ordinally
        /// and case-sensitively, so rinse would not match Rinse.
        /// </summary>
        internal static readonly System.Collections.Generic.List<string>
            TimeProgramCommands =new System.Collections.Generic.List<string>()
            {
                CommandNameSeparate,
                CommandNameRinse,
                CommandNameInject,
                CommandNameMethodEnd,
                CommandNameDataStop,
                CommandNameAutoZero,
                CommandNameWait,
                CommandNameSetD2Lamp
            };

        /// <summary>
        /// Five property names grouped as time program properties: the two relays, the two dotted
        /// temperature paths and the laser switch.
        /// </summary>
        internal static readonly System.Collections.Generic.List<string>
            TimeProgramProperties = new System.Collections.Generic.List<string>
            {
                PropertyNameRelay1,
                PropertyNameRelay2,
                CartridgeTemperaturePath,
                SampleStorageTemperaturePath,
                PropertyNameLaserOnOrOff
            };
    }
}
