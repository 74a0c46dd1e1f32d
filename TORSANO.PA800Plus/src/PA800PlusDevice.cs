using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Exceptions;
using Mivotor.Chromeleon.Symbols;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Command = TORSANO.PA800PlusResources.Enums.CommandType;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// PA800PlusDevice class
    /// </summary>
    internal partial class PA800PlusDevice : IDisposable
    {
        #region Constants

        private const int PropertyUpdateThreadTimeout = 2000;
        private const int StatusUpdateInterval = 1000;
        private const int WaitForIdleTimeoutMs = 10000;

        ///<summary>
        /// Default value returned for Items that belong to the simulator and do not exist in the device.
        ///</summary>
        private const string DefaultItemValue = "1";

        /// <summary>
        /// This is the default value that will determine what wavelengths are considered hidden parameters
        /// if they are missing in the Instrument configuration (ItemID.WAVELENGTHS_HIDDEN in ItemDefinitions file)
        /// </summary>
        private readonly List<long> m_excludeFromTimeProgram = new List<long>
        {
            0
        };
        /// <summary>
        /// This is the value of the number of seconds to wait until the end of injection data is reached.
        /// </summary>
        private const int WaitForEndOfDataTimeoutSeconds = 10;

        private readonly Channels m_dataChannels;

        /// <summary>
        /// Item IDs polled for a detector of unknown type; the LIF, PDA and UV lists below hold the
        /// corresponding sets per detector type, with many IDs in common.
        /// </summary>
        private readonly List<long> m_detectorUnknownItemsOfInterest = new List<long>
        {
            6, 7, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 43,
            44, 45, 46, 47, 54, 65, 66, 67, 68, 75, 76, 77, 78, 79, 80, 81, 83, 84, 87, 88, 90, 97, 98, 99, 100, 101,
            102, 103, 104, 105, 106, 107, 108, 109, 110, 111, 112, 113, 114, 116, 121, 122, 124, 125, 126, 127, 128,
            132, 133, 135, 151, 152, 153, 154, 155, 156, 157, 158, 177, 178, 179, 183, 202, 205, 206, 207, 209, 244,
            255, 256
        };

        /// <summary>
        /// Starts unsignalled, so waits on it block until the device is reported Idle.
        /// </summary>
        private readonly ManualResetEvent m_isDeviceStateIdle = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled because no property update thread runs yet.
        /// </summary>
        private readonly ManualResetEvent m_isPropertyUpdateThreadStopped = new ManualResetEvent(true);
        private readonly List<long> m_lifItemsOfInterest = new List<long>
        {
            6, 7, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 43,
            44, 45, 65, 66, 67, 68, 75, 76, 77, 78, 79, 80, 81, 87, 88, 90, 116, 121, 122, 124, 125, 126, 127, 128,
            132, 133, 136, 137, 151, 152, 153, 154, 155, 156, 157, 158, 183, 255, 256, 264, 266, 267
        };

        private readonly List<long> m_pdaItemsOfInterest = new List<long>
        {
            6, 7, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 43,
            44, 45, 46, 47, 49, 50, 51, 52, 54, 56, 65, 66, 67, 68, 75, 76, 77, 78, 79, 80, 81, 83, 84, 87, 88, 90,
            116, 121, 122, 124, 125, 126, 127, 128, 132, 133, 151, 152, 153, 154, 155, 156, 157, 158, 183, 184, 185,
            186, 187, 188, 189, 190, 191, 192, 193, 194, 195, 196, 197, 198, 199, 200, 201, 202, 213, 214, 215, 216,
            217, 218, 235, 236, 237, 244
        };

        /// <summary>
        /// IDs 5000, 5001 and 5002 are also read in DownloadConfiguration as instrument type,
        /// detector type and serial number.
        /// </summary>
        private readonly List<long> m_specialItems = new List<long>
        {
            69, 75, 76, 77, 78, 155, 156, 157, 158, 4000, 5000, 5001, 5002, 5003, 5004, 6000
        };

        private readonly List<long> m_uvItemsOfInterest = new List<long>()
        {
            6, 7, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 43,
            44, 45, 46, 47, 54, 65, 66, 67, 68, 75, 76, 77, 78, 79, 80, 81, 83, 84, 87, 88, 90, 98, 99, 100, 101, 102,
            103, 104, 116, 121, 122, 124, 125, 126, 127, 128, 132, 133, 151, 152, 153, 154, 155, 156, 157, 158, 183,
            202, 244
        };

        private readonly AutoResetEvent m_shouldStop = new AutoResetEvent(false);
        private readonly Stopwatch m_stopWatch = new Stopwatch();
        private readonly Dictionary<int, ISamplePreflight> m_currentSequence = new Dictionary<int, ISamplePreflight>();
        /// <summary>
        /// Starts signalled so the first wait for a status change does not block.
        /// </summary>
        private readonly ManualResetEvent m_waitForStatusChange = new ManualResetEvent(true);
        private ICommand m_abortRunCommand;
        private ICommand m_autoZeroCommand;
        private ICommand m_calibratePDACommand;

        /// <summary>
        /// holds the value of current method stage
        /// </summary>
        private string m_currentMethodStage;
        private IDoubleProperty m_capillaryInternalDiameterProperty;
        private IDoubleProperty m_calibrationCorrectionFactorChannel1Property;
        private IDoubleProperty m_calibrationCorrectionFactorChannel2Property;
        private IIntProperty m_cartridgeLatchedProperty;
        private IDDK m_cmDDK;
        private IDevice m_cmDevice;

        /// <summary>
        /// These are used to establish USB communication with the device
        /// </summary>
        private ICommunicationLayer m_communicationLayer;
        private IIntProperty m_deviceStateProperty;
        private IDoubleProperty m_deviceStateTimeRemainingProperty;
        private ICommand m_executeVialPositioningCommand;
        private ICommand m_homeCommand;
        private IIntProperty m_injectInletPositionProperty;
        private IInjectHandler m_injectionHandler;
        private IIntProperty m_injectOutletPositionProperty;
        private IIntProperty m_inletTrayDescriptionProperty;
        private ITypeInt m_inletTrayDescriptionType;
        private IStringProperty m_inletVialDescriptionProperty;
        private bool m_isDownloadingConfig;
        private IIntProperty m_lifCalibrationChannelProperty;
        private IStringProperty m_lifCalibrationErrorMessageProperty;
        private IStringProperty m_lifCalibrationWarningMessageProperty;
        private IIntProperty m_lifCalibrationModeProperty;
        private IIntProperty m_lifCalibrationStatusProperty;
        private IStringProperty m_calculatedInjectPositionProperty;
        private ICommand m_loadCommand;
        private ICommand m_methodEndCommand;
        private ICommand m_dataStopCommand;
        private int m_numberOfInjectCommands;
        private IIntProperty m_outletTrayDescriptionProperty;
        private ITypeInt m_outletTrayDescriptionType;
        private IStringProperty m_outletVialDescriptionProperty;
        private IIntProperty m_pressureUnitProperty;
        private DeviceState m_previousDeviceState;
        private string m_previousStatus;
        private List<IProperty> m_propertyList = new List<IProperty>();
        private Thread m_propertyUpdateThread;
        private Thread m_stopPropertyUpdateThread;
        private IIntProperty m_readyProperty;
        private ICommand m_runCommand;
        private IIntProperty m_sampleCoverClosedProperty;
        private IIntProperty m_separateInletPositionProperty;
        private IIntProperty m_separateOutletPositionProperty;
        private ISequencePreflight m_sequencePreflight;
        private IStringProperty m_serviceMessageProperty;
        private ICommand m_setChannelParamsCommand;
        private ICommand m_setD2LampCommand;
        private IIntParameter m_setD2LampCommandParameter;
        private IIntProperty m_setInletPositionProperty;
        private IIntProperty m_setOutletPositionProperty;
        private ICommand m_startLIFCalibrationCommand;
        private ICommand m_stopLIFCalibrationCommand;
        private ICommand m_acceptCCFValueCommand;
        private ICommand m_setCCFValueCommand;
        private IIntProperty m_targetRFUChannel1Property;
        private IIntProperty m_targetRFUChannel2Property;
        private IStringProperty m_trayDescriptionProperty;
        private ITypeDouble m_volumeType;
        private volatile bool m_isConnected;
        private TrayType m_inletSampleTrayType = TrayType.Tray8x6;
        private TrayType m_outletSampleTrayType = TrayType.Tray8x6;
        private readonly List<SequenceVialPosition> m_sequenceVialPositions = new List<SequenceVialPosition>();
        private readonly object m_sequenceVialPositionsLock = new object();

        /// <summary>
        /// Holds the instance of ItemValues
        /// </summary>
        private ItemValues ItemValues { get; set; }

        /// <summary>
        /// Creates the ItemCollection that contains the available items for the instrument. ItemCollection includes
        /// all the types and definitions of the items.
        /// </summary>
        private static ItemCollection ItemCollection
        {
            // Evaluated on every access and not cached in this class.
            get => Constants.ItemDefinitions().ItemCollection;
        }

        /// <summary>
        /// Use to parse the configuration of instrument.
        /// </summary>
        private ConfigurationParser ConfigurationParser { get; }

        /// <summary>
        /// Holds the Address of the device
        /// </summary>
        internal int Address { get; set; }

        /// <summary>
        /// Holds the value of detector type
        /// </summary>
        private DetectorType DetectorType { get; set; }

        /// <summary>
        /// Holds the value of the instrument type
        /// </summary>
        private InstrumentType InstrumentType { get; }

        /// <summary>
        /// Holds the value of pressure unit
        /// </summary>
        private PressureUnit PressureUnit { get; }

        /// <summary>
        /// Holds the value of serial number of the inlet
        /// </summary>
        private string SerialNumber { get; }

        /// <summary>
        /// This is a boolean value controlling whether communicating to the simulator or to an
        /// instrument
        /// </summary>
        internal bool SimulationMode { get; }

        /// <summary>
        /// Read the device state
        /// </summary>
        private DeviceState DeviceState
        {
            // Delegates to the current communication layer, so the value changes when
            // DownloadConfiguration swaps the layer.
            get => m_communicationLayer.DeviceState;
        }

        /// <summary>
        /// Type of tray loaded in the outlet buffer.
        /// </summary>
        private TrayType OutletBufferTrayType { get; set; }

        /// <summary>
        /// type of tray loaded in the inlet buffer.
        /// </summary>
        private TrayType InletBufferTrayType { get; set; }

        /// <summary>
        /// Use it to get the SequencePreflight instance
        /// </summary>
        private ISequencePreflight SequencePreflight
        {
            // Returning the backing field cannot itself throw NotSupportedException; the catch
            // blocks only guard the trace call and keep the getter returning null instead of
            // throwing.
            get
            {
                Logger.LogInfo(DebugLevel.LogInTraceFile, string.Empty);
                try
                {
                    return m_sequencePreflight;
                }
                catch (NotSupportedException)
                {
                    // Do not log this exception as we are trying to get if the PreflightCheck is supported or not
                    return null;
                }
                catch (Exception e)
                {
                    Logger.LogError(DebugLevel.LogInTraceFile, $"{e}");
                    return null;
                }
            }
            set => m_sequencePreflight = value;
        }

        /// <summary>
        /// Use it to get and set the currentMethodStage
        /// </summary>
        private string CurrentMethodStage
        {
            get => m_currentMethodStage;
            set
            {
                // The change handler also runs when the stored stage is null or empty, even if the
                // new value is the same, so the first assignment always reaches
                // ProcessMethodStageChange.
                if (string.IsNullOrEmpty(m_currentMethodStage) || value != m_currentMethodStage)
                {
                    Logger.Log(DebugLevel.LogInTraceFile, "CurrentMethodStage changed from " + m_currentMethodStage +
                                                          " to " + value);
                    // The handler receives the old stage before m_currentMethodStage is updated;
                    // if it throws, the stored stage keeps its old value.
                    ProcessMethodStageChange(m_currentMethodStage, value);
                    m_currentMethodStage = value;
                }
            }
        }

        #endregion

        #region constructor dispose

        /// <summary>
        /// constructor for PA800PlusDevice
        /// </summary>
        /// <param name="simulationMode">boolean value to determine if the device is in simulation mode or not</param>
        /// <param name="address">address at which the device has to be opened</param>
        public PA800PlusDevice(bool simulationMode, int address) : this(simulationMode, string.Empty)
        {
            // Address is assigned after the chained constructor, so it overrides any address taken
            // from a configuration; with the empty configuration passed here, it is the only
            // source of the address.
            Address = address;
        }

        /// <summary>
        /// constructor for PA800PlusDevice
        /// </summary>
        /// <param name="simulationMode">boolean value to determine if the device is in simulation mode or not</param>
        /// <param name="configuration">configuration to be used while opening the device</param>
        public PA800PlusDevice(bool simulationMode, string configuration)
        {
            Logger.Log(DebugLevel.LogInTraceFile, $"simulationMode={simulationMode}, configuration={configuration}");
            // With a null or empty configuration none of these properties are set:
            // ConfigurationParser stays null and the detector, instrument, serial number and
            // pressure unit keep their defaults, and the null parser is still passed to Channels
            // below.
            if (!string.IsNullOrEmpty(configuration))

            {

                ConfigurationParser = new ConfigurationParser(configuration);

                Address = ConfigurationParser.GetAddress();

                DetectorType = ConfigurationParser.GetDetectorType();

                InstrumentType = ConfigurationParser.GetInstrumentType();

                SerialNumber = ConfigurationParser.GetSerialNumber();

                PressureUnit = ConfigurationParser.GetPressureUnit();
            }

            m_dataChannels = new Channels(ConfigurationParser);
            m_dataChannels.OnSetProperty += Property_OnSetProperty;
            SimulationMode = simulationMode;
            if (SimulationMode)
            {
                // The simulator is given the detector and instrument type from the configuration,
                // so it reports the same identity the configuration declared.
                m_communicationLayer = new SimulatedCommunicationLayer
                {
                    SimulatorDetectorType = DetectorType,
                    SimulatorInstrumentType = InstrumentType
                };
            }
            else
                m_communicationLayer = new CommunicationLayer();
        }

        /// <summary>
        /// Implementation of the IDispose to clenly close the instance
        /// </summary>
        public void Dispose()
        {
            Logger.Log(DebugLevel.LogInTraceFile, "");
            // The property update thread, and a disconnect's thread that stops it, have ended
            // before the wait handles they use are closed. m_isDeviceStateIdle is not closed here.
            m_stopPropertyUpdateThread?.Join();
            StopPropertyUpdateThread();
            if (m_propertyUpdateThread != null && m_propertyUpdateThread.ThreadState != System.Threading.ThreadState.Unstarted)
                m_propertyUpdateThread.Join();
            m_waitForStatusChange.Close();
            m_isPropertyUpdateThreadStopped.Close();
            m_shouldStop?.Dispose();
            m_dataChannels.Dispose();
            m_communicationLayer?.Dispose();
        }

        #endregion


        #region methods

        /// <summary>
        /// Downloads the instrument configuration from the instrument and returns it in the form
        /// of a string
        /// </summary>
        /// <returns>instrument configuration</returns>
        [Localizable(false)]
        public string DownloadConfiguration()
        {
            Logger.Log(DebugLevel.LogInTraceFile, "");
            string instrumentConfiguration;
            var wasNotConnected = false;
            try
            {
                try
                {
                    // The driver downloads a configuration only through a real device (a
                    // simulated one is never asked: Driver uses a temporary real device), which
                    // keeps its layer, the one its data channels poll.
                    if (!m_isConnected || SimulationMode)
                    {
                        wasNotConnected = true;
                        m_isDownloadingConfig = true;
                        // m_isDownloadingConfig is set first so OnDisconnect and OnConnect can tell
                        // this temporary connection from a normal one.
                        OnDisconnect(true);
                        try
                        {
                            OnConnect(false);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            m_isConnected = false;
                        }
                    }

                    // The configuration is read only when the connection is up and the device
                    // reports Idle within WaitForIdleTimeoutMs (10000 ms); otherwise the fixed
                    // fallback string below is returned, so callers always get a non-null
                    // configuration unless an exception escapes.
                    if (m_isConnected && m_isDeviceStateIdle.WaitOne(WaitForIdleTimeoutMs))
                    {
                        // The item IDs are passed as long literals and converted to int because
                        // GetItem takes an int; each result is cast to string, so a non-string
                        // item value throws InvalidCastException, which is logged and rethrown by
                        // the outer catch.
                        var detectorType = (string) m_communicationLayer.GetItem(Convert.ToInt32(5001L));
                        var instrumentType = (string) m_communicationLayer.GetItem(Convert.ToInt32(5000L));
                        var serialNumber = (string) m_communicationLayer.GetItem(Convert.ToInt32(5002L));
                        var firmwareVersion = (string) m_communicationLayer.GetItem(Convert.ToInt32(90L));
                        var filterPosition2 = (string) m_communicationLayer.GetItem(Convert.ToInt32(98L));
                        var filterPosition3 = (string) m_communicationLayer.GetItem(Convert.ToInt32(99L));
                        var filterPosition4 = (string) m_communicationLayer.GetItem(Convert.ToInt32(100L));
                        var filterPosition5 = (string) m_communicationLayer.GetItem(Convert.ToInt32(101L));
                        var filterPosition6 = (string) m_communicationLayer.GetItem(Convert.ToInt32(102L));
                        var filterPosition7 = (string) m_communicationLayer.GetItem(Convert.ToInt32(103L));
                        var filterPosition8 = (string) m_communicationLayer.GetItem(Convert.ToInt32(104L));

                        // The result is a semicolon-separated list of Key=Value pairs, for example
                        // "InstrumentType=A;DetectorType=B;SerialNumber=C;FirmwareVersion=D;FilterPosition2=E;..."
                        // up to FilterPosition8. Values are not escaped, so a value containing ';'
                        // or '=' would split the pair.
                        instrumentConfiguration = "InstrumentType=" + instrumentType + ";DetectorType=" + detectorType;
                        instrumentConfiguration += ";SerialNumber=" + serialNumber + ";FirmwareVersion=" + firmwareVersion;
                        instrumentConfiguration += ";FilterPosition2=" + filterPosition2 + ";FilterPosition3=" + filterPosition3;
                        instrumentConfiguration += ";FilterPosition4=" + filterPosition4 + ";FilterPosition5=" + filterPosition5;
                        instrumentConfiguration += ";FilterPosition6=" + filterPosition6 + ";FilterPosition7=" + filterPosition7;
                        instrumentConfiguration += ";FilterPosition8=" + filterPosition8;
                    }
                    else
                    {
                        Logger.LogWarning(DebugLevel.LogInTraceFile, string.Format("Timed out waiting for instrument to go Idle after {0} ms", WaitForIdleTimeoutMs));
                        instrumentConfiguration = "InstrumentType=4;DetectorType=5;SerialNumber=N/A";
                    }

                    // Only a connection opened by this method is closed again, so an already
                    // connected real device stays connected after the download. This step is
                    // skipped if an exception is thrown above.
                    if (wasNotConnected)
                    {
                        OnDisconnect(false);
                    }
                }
                finally
                {
                    // Reset in finally so a failed download does not leave the flag set for later
                    // connect and disconnect handling.
                    m_isDownloadingConfig = false;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.LogInTraceFile, $"{e}");
                throw;
            }

            return instrumentConfiguration;
        }
        #endregion
        // end of the class
    }
}
