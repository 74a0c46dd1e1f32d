/*
 * Wraps a QaWorker so callers can send instrument commands, query items and pull buffered data
 * through plain synchronous methods. The constructor creates the worker and subscribes to its
 * events. Status events update InstrumentStatus and the status string before they are raised
 * again. Scan and XGM data arrive by callback and are queued under locks; consumers then drain one
 * item per call through GetScanData and GetXgmData. Commands are built by CreateMdqCommand and
 * added to the worker's Direct or Method buffer, and the methods that start a run or a collection
 * first clear the local queues and counters through InitializeDataCollection. Most entry points
 * catch exceptions, log them and return false, null or an empty string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800Plus.Comm.Enums;
using TORSANO.PA800Plus.Comm.structs;

using MdqCommand = TORSANO.PA800Plus.Comm.Comm.MdqCommand;

using CommandType = TORSANO.PA800Plus.Comm.Enums.CommandType;
namespace TORSANO.PA800Plus.Comm
{
    /// <summary>
    /// Disposing this object disposes the QaWorker it creates and owns.
    /// </summary>
    internal class FENLETIA : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Assigned once in the constructor. If creating or subscribing to the worker throws, the
        /// constructor only logs the error, so this can stay null; that is why most methods check
        /// it before use.
        /// </summary>
        private readonly QaWorker m_mWorker;
        /// <summary>
        /// Filled by OnScanDataChanged in the worker's callback and drained by GetScanData.
        /// Enqueue, dequeue and Clear all take m_scanDataQueueLock.
        /// </summary>
        private readonly Queue<ScanData> m_scanDataQueue = new Queue<ScanData>();
        private readonly object m_scanDataQueueLock = new object();
        /// <summary>
        /// Guards only m_lastRawSpectrum, so reading the last spectrum never waits on the scan
        /// queue lock.
        /// </summary>
        private readonly object m_spectrumLock = new object();
        /// <summary>
        /// Same producer and consumer pattern as the scan queue: filled by OnXgmDataChanged and
        /// drained by GetXgmData under m_xgmDataQueueLock.
        /// </summary>
        private readonly Queue<XgmData> m_xgmDataQueue = new Queue<XgmData>();
        private readonly object m_xgmDataQueueLock = new object();
        /// <summary>
        /// Holds only scans whose info field is 0; any other scan is queued but does not replace
        /// this value.
        /// </summary>
        private ScanData m_lastRawSpectrum;
        /// <summary>
        /// Counts scans enqueued since the last InitializeDataCollection; it is logged and read
        /// nowhere else.
        /// </summary>
        private int m_scanDataCountFromInstrument;
        /// <summary>
        /// Counts scans handed out by GetScanData since the last reset, logged next to the count
        /// still waiting in the queue.
        /// </summary>
        private int m_scanDataCountToCDS;
        /// <summary>
        /// Written by OnStatusChanged in the worker's callback and by SetConfiguration, and read
        /// through Status; volatile makes the latest write visible to other threads without a lock.
        /// </summary>
        private volatile string m_status;
        /// <summary>
        /// XGM counterparts of the scan counters, reset together in InitializeDataCollection.
        /// </summary>
        private int m_xgmDataCountFromInstrument;
        private int m_xgmDataCountToCDS;
        // LIF
        public delegate void LIFCalibrationFinishedEventHandler(double measuredCCF);

        /// <summary>
        /// Each of these events is raised again by a private handler with the worker's original
        /// sender and arguments.
        /// </summary>
        internal event ServiceMessageEventHandler ServiceMessage;

        internal event ErrorRaisedEventHandler ErrorRaised;

        internal event DataErrorRaisedEventHandler DataErrorRaised;
        internal event StatusChangedEventHandler StatusChanged;
        internal event ReadyForInjectionChangedEventHandler ReadyForInjectionChanged;
        #endregion Private Members

        #region Public Constructors

        // bubble events up to OIPService

        internal FENLETIA()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            // A failure here is logged and swallowed, so the object is still constructed.
            try
            {
                Method = string.Empty;
                m_status = string.Empty;
                // Unknown keeps IsConnected false until the worker raises its first status change.
                InstrumentStatus = DeviceState.Unknown;

                m_mWorker = new QaWorker();
                // The handlers are wired before any other method can use the worker, so no event
                // raised after Connect is missed.
                m_mWorker.ReadyForInjectionChanged += OnReadyForInjectionChanged;
                m_mWorker.StatusChanged += OnStatusChanged;
                m_mWorker.ScanDataChanged += OnScanDataChanged;
                m_mWorker.XgmDataChanged += OnXgmDataChanged;
                m_mWorker.ServiceMessage += OnServiceMessage;
                m_mWorker.ErrorRaised += OnErrorRaised;
                m_mWorker.DataErrorRaised += OnDataErrorRaised;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        #endregion Public Constructors

        #region Private Properties

        /// <summary>
        /// Stored by Connect and passed to the worker's Start; nothing else here reads it.
        /// </summary>
        private int PrimaryAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the last method string that the worker's AddMethod accepted; GetMethod returns it.
        /// </summary>
        private string Method
        {
            get;
            set;
        }

        #endregion Private Properties

        #region Internal Properties

        internal DeviceState InstrumentStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// The setter runs in the scan callback, while readers are on caller threads. Both sides go
        /// through m_spectrumLock so they never overlap.
        /// </summary>
        internal ScanData LastRawSpectrum
        {
            get
            {
                lock (m_spectrumLock)
                {
                    return m_lastRawSpectrum;
                }
            }

            private set
            {
                lock (m_spectrumLock)
                {
                    m_lastRawSpectrum = value;
                }
            }
        }

        /// <summary>
        /// True only when the worker exists and the last reported state is neither Unknown nor
        /// Disconnected. Each false answer caused by the state logs a warning.
        /// </summary>
        internal bool IsConnected
        {
            get
            {
                bool ret = false;
                if (m_mWorker != null)
                {
                    // InstrumentStatus starts as Unknown in the constructor, so this returns
                    // false until the worker reports its first status change.
                    if (InstrumentStatus == DeviceState.Unknown ||
                        InstrumentStatus == DeviceState.Disconnected)
                    {
                        Logger.LogWarning(DebugLevel.Minimum, $"Not connected due to InstrumentStatus={InstrumentStatus}");
                    }
                    else
                    {
                        ret = true;
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// False when there is no worker; otherwise it gives the worker's flag, which SetMethod
        /// clears before it loads a new method.
        /// </summary>
        internal bool IsMethodLoaded
        {
            get
            {
                var ret = false;
                if (m_mWorker != null)
                {
                    ret = m_mWorker.IsMethodLoaded;
                }

                return ret;
            }
        }

        /// <summary>
        /// Holds whichever came last: a status string from the worker or a configuration string
        /// passed to SetConfiguration.
        /// </summary>
        internal string Status
        {
            get
            {
                return m_status;
            }
        }

        /// <summary>
        /// Passes straight through to the worker, with no null check and no exception handling.
        /// </summary>
        internal bool IsCollectingPDARawData
        {
            get
            {
                return m_mWorker.IsCollectingPDARawData;
            }

            set
            {
                m_mWorker.IsCollectingPDARawData = value;
            }
        }

        #endregion Internal Properties

        /// <summary>
        /// Any exception thrown by a subscriber is caught and logged here, so it does not travel
        /// back into the worker that raised the event.
        /// </summary>
        private void OnErrorRaised(object sender, ErrorRaisedEventHandlerArgs e)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            try
            {
                ErrorRaised?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Forwards data errors the same way as OnErrorRaised, with the same exception isolation.
        /// </summary>
        private void OnDataErrorRaised(object sender, DataErrorRaisedEventHandlerArgs e)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                DataErrorRaised?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }
        #region Public Methods


        /// <summary>
        /// Calls Dispose(true) and then suppresses finalization. Any exception is logged instead of
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }
        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Calls Reset first, which clears local data and resets the worker, and then StopRun. The
        /// result of Reset is ignored, so StopRun is still attempted when Reset returns false.
        /// </summary>
        internal void AbortRun()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                Reset();
                if (m_mWorker != null)
                {
                    m_mWorker.StopRun();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Sends direct command 265 and then direct command 1. The &amp;&amp; short-circuits, so
        /// command 1 is not sent if adding 265 fails. Returns true only when AddCommand reports
        /// success for both.
        /// </summary>
        internal bool AutoZero()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            var ret = false;

            try
            {
                if (m_mWorker != null && SendDirectCommand(265L) &&
                    SendDirectCommand(1L))
                {
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Only the four listed rates are accepted. Any other value, for example 100, throws an
        /// ArgumentException, which the catch logs before returning false.
        /// </summary>
        internal bool CollectPDARaw(int scanRate)
        {
            Logger.Log(DebugLevel.Minimum, $"Begin scanRate={scanRate}");
            bool ret;

            try
            {
                switch (scanRate)
                {
                    case 32:
                    case 64:
                    case 128:
                    case 256:
                        if (m_mWorker != null)
                        {
                            // Clears queued data and counters before the new settings, so data
                            // from an earlier run is not returned as raw PDA data.
                            InitializeDataCollection();
                            // Sets items 210, 52, 48 (the scan rate), 83 and 212 in that order and
                            // stops at the first failure. All these IDs are below 1000, so each
                            // SetItem becomes a direct command. Raw collection starts only if all
                            // five succeed.
                            if (SetItem(210L, 0) &&
                                SetItem(52L, 0) && SetItem(48L, scanRate) &&
                                SetItem(83L, 1) && SetItem(212L, 32))
                            {
                                ret = m_mWorker.CollectPDARaw();
                            }
                            else
                            {
                                ret = false;
                            }
                        }
                        else
                        {
                            ret = false;
                        }

                        break;

                    default:
                        throw new ArgumentException(
                            $"Scan Rate {scanRate} is Invalid. Should be 32, 64, 128 or 256");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
                ret = false;
            }

            return ret;
        }


        /// <summary>
        /// permanentFailure is set to false first, so it has a value even when the worker is null
        /// or an exception occurs; after that only the worker's Start can set it. Returns true only
        /// when Start succeeds.
        /// </summary>
        internal bool Connect(int address, List<long> itemsToInitialize, out bool permanentFailure)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            bool ret = false;

            permanentFailure = false;

            try
            {
                if (m_mWorker != null)
                {
                    PrimaryAddress = address;

                    // Only logs the version of this assembly's file; it does not affect the
                    // connection.
                    GetVersionInfo();

                    if (!m_mWorker.Start(PrimaryAddress, itemsToInitialize, out permanentFailure))
                    {
                        Logger.LogError(DebugLevel.Minimum, "Unable to start QAWorker thread");
                    }
                    else
                    {
                        ret = true;

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Stops the worker but leaves the local data queues and counters as they are.
        /// </summary>
        internal void Disconnect()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                if (m_mWorker != null)
                {
                    m_mWorker.Stop();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Clears data collection first and passes the tray in upper case while the vial passes
        /// unchanged. A null tray makes ToUpper throw, which is caught, so the method returns
        /// false.
        /// </summary>
        internal bool DrawSample(string inletTray, string inletVial)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            bool ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    Logger.Log(DebugLevel.Minimum, " - inletTray = " + inletTray);
                    Logger.Log(DebugLevel.Minimum, " - inletVial = " + inletVial);

                    InitializeDataCollection();

                    ret = m_mWorker.DrawSample(inletTray.ToUpper(), inletVial);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return ret;
        }

        /// <summary>
        /// Returns the Status string, which may be the last configuration set here or the last
        /// status text from the worker, not the value stored in the worker's Configuration.
        /// </summary>
        internal string GetConfiguration()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            try
            {
                return Status;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                return string.Empty;
            }
        }

        /// <summary>
        /// hours stays 0 and the result stays false when there is no worker or the call throws;
        /// otherwise both come from the worker.
        /// </summary>
        internal bool GetD2LampHours(out float hours)
        {
            bool ret = false;
            hours = 0.0f;
            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.GetD2LampHours(out hours);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return ret;
        }

        /// <summary>
        /// Same contract as GetD2LampHours: 0 and false unless the worker answers.
        /// </summary>
        internal bool GetHgLampHours(out float hours)
        {
            bool ret = false;
            hours = 0.0f;
            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.GetHgLampHours(out hours);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return ret;
        }

        /// <summary>
        /// Returns null both when there is no worker and when the worker call throws.
        /// </summary>
        internal object GetItem(int itemId)
        {
            Logger.Log(DebugLevel.Minimum, $"itemId={itemId}");
            object ret = null;

            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.GetStatusItem(itemId);
                }
                else
                {
                    Logger.LogWarning(DebugLevel.Minimum, "mWorker == null");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Same default-then-delegate pattern as the lamp hour methods, with the laser index passed
        /// through unchecked.
        /// </summary>
        internal bool GetLaserHours(int index, out float hours)
        {
            bool ret = false;
            hours = 0.0f;
            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.GetLaserHours(index, out hours);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return ret;
        }

        /// <summary>
        /// ccf stays 0 and the result false unless the worker answers for the given channel.
        /// </summary>
        internal bool GetLIFChannelCCF(int channelNumber, out float ccf)
        {
            bool ret = false;
            ccf = 0.0f;
            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.GetLIFChannelCCF(channelNumber, out ccf);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return ret;
        }

        /// <summary>
        /// Returns the last method that SetMethod loaded successfully, or an empty string if none
        /// has been loaded.
        /// </summary>
        internal string GetMethod()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                return Method;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns at most one scan per call: true with the oldest queued scan, or false with a
        /// default ScanData when the queue is empty. End of data is read from the worker only when
        /// the queue is empty, so every buffered scan is handed out before endOfData is reported.
        /// For example, with two scans queued the calls return true, true, then false, with
        /// endOfData taken from the worker.
        /// </summary>
        internal bool GetScanData(out bool endOfData, out ScanData data)
        {
            bool ret = false;

            endOfData = false;
            data = new ScanData();
            try
            {
                lock (m_scanDataQueueLock)
                {
                    if (m_scanDataQueue.Count > 0)
                    {
                        data = m_scanDataQueue.Dequeue();
                        // This is the count after the dequeue, meaning the scans still waiting.
                        var availabeCount = m_scanDataQueue.Count;
                        m_scanDataCountToCDS++;
                        Logger.Log(DebugLevel.Comms, "SCAN data count sent to OIP = " + m_scanDataCountToCDS);
                        Logger.Log(DebugLevel.Comms, "Available  SCAN data count  = " + availabeCount);
                        ret = true;
                    }
                    else
                    {
                        endOfData = m_mWorker.IsEndOfScanData;
                        if (endOfData)
                        {
                            Logger.LogInfo(DebugLevel.Minimum, "endOfData=True");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns null when there is no worker or the worker call throws.
        /// </summary>
        internal object GetTimeProgramList()
        {
            object ret = null;
            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.GetTimeProgramList();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return ret;
        }

        /// <summary>
        /// Same draining contract as GetScanData, but the out parameters come in the other order:
        /// data first, then endOfData.
        /// </summary>
        internal bool GetXgmData(out XgmData data, out bool endOfData)
        {
            bool ret = false;

            endOfData = false;
            data = new XgmData();
            try
            {
                lock (m_xgmDataQueueLock)
                {
                    if (m_xgmDataQueue.Count > 0)
                    {
                        data = m_xgmDataQueue.Dequeue();
                        var availabeCount = m_xgmDataQueue.Count;
                        m_xgmDataCountToCDS++;
                        Logger.Log(DebugLevel.Comms, "XGMData count sent to OIP = " + m_xgmDataCountToCDS);
                        Logger.Log(DebugLevel.Comms, "Available  XGMData count = " + availabeCount);
                        ret = true;
                    }
                    else
                    {
                        endOfData = m_mWorker.IsEndOfXGMData;
                        if (endOfData)
                        {
                            Logger.LogInfo(DebugLevel.Minimum, "endOfData=True");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Clears local data first, so the queues hold only baseline data from this point on.
        /// </summary>
        internal bool MonitorBaseline()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            bool ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    InitializeDataCollection();
                    ret = m_mWorker.MonitorBaseline();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Both sequence methods reset the run index. EndSequence also resets the increment
        /// dictionary, while StartSequence initializes it.
        /// </summary>
        internal void EndSequence()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                if (m_mWorker != null)
                {
                    m_mWorker.ResetIncrementDictionary();
                    m_mWorker.ResetRunIndex();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        internal void StartSequence()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                if (m_mWorker != null)
                {
                    m_mWorker.InitializeIncrementDictionary();
                    m_mWorker.ResetRunIndex();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Local queues and counters are cleared before the worker's Reset. The result is the
        /// worker's own answer, or false when there is no worker or an exception occurs.
        /// </summary>
        internal bool Reset()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            bool ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    InitializeDataCollection();
                    ret = m_mWorker.Reset();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Wraps the ID in an ExecuteCommandForItemNumber command with the default value and time
        /// of "0", and adds it to the Direct buffer.
        /// </summary>
        internal bool SendDirectCommand(long commandId)
        {
            Logger.Log(DebugLevel.Minimum, $"commandId={commandId}");
            bool ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.AddCommand(BufferType.Direct,
                                               CreateMdqCommand(MdqCommand.ExecuteCommandForItemNumber,
                                                                CommandType.DirectCommand, commandId));

                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Uses the same command 265 and command 1 pair as AutoZero, with item 202 set to 1 for
        /// direct or 0 otherwise in between. Each step runs only if the one before it succeeded.
        /// </summary>
        internal bool SetAbsorbanceMode(bool direct)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            bool ret = false;

            try
            {
                if (m_mWorker != null && SendDirectCommand(265L))
                {
                    if (SetItem(202L, direct ? 1 : 0) && SendDirectCommand(1L))
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Stores the string on the worker and also as the local status, so GetConfiguration
        /// returns it until the next status event replaces it.
        /// </summary>
        internal bool SetConfiguration(string configuration)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            bool ret;

            try
            {
                if (m_mWorker != null)
                {
                    m_mWorker.Configuration = configuration;
                    m_status = configuration;
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// IDs 1 to 999 become a direct ReceiveValueForItemNumber command. Larger IDs send nothing
        /// to the instrument and only update the worker's ItemValues list. IDs of 0 or less do
        /// nothing and return false. A null itemData throws at ToString, and the catch returns
        /// false.
        /// </summary>
        internal bool SetItem(long itemId, object itemData)
        {
            Logger.Log(DebugLevel.Minimum, $"itemId={itemId}, name={QaWorker.GetItemIdName(itemId)}, itemData={itemData}");
            bool ret = false;
            try
            {
                if (m_mWorker != null)
                {
                    // The value is sent or stored as a string after Util.ReplaceDecimalPoint, so
                    // numbers and booleans all pass through their ToString form.
                    var itemValue = Util.ReplaceDecimalPoint(itemData.ToString());

                    // transmit value for command
                    if (itemId > 0 && itemId < 1000)
                    {
                        ret = m_mWorker.AddCommand(BufferType.Direct,
                                                   CreateMdqCommand(MdqCommand.ReceiveValueForItemNumber,
                                                                    CommandType.DirectCommand, itemId, itemValue));
                    }
                    else if (itemId > 0)
                    {
                        // find item in values list
                        var statusItem = m_mWorker.ItemValues.Items.ItemCollection.Find(stat => stat.ID == itemId);

                        // if the list item is empty add a new one
                        if (statusItem == null)
                        {
                            // A value for an ID not yet in the collection gets a new entry, so
                            // later calls for the same ID update that entry.
                            statusItem = m_mWorker.ItemValues.Items.ItemCollection.Add();
                            statusItem.ID = itemId;
                        }

                        // check for data type list
                        var item = QaWorker.ItemCollection.Find(candidate => candidate.ID == itemId);

                        // For list items the incoming value is an index. For example, itemValue
                        // "2" stores the Value of the third list entry. A value that is not an
                        // integer only logs a warning, and the method still returns true.
                        if (item.DataType == DataType.LIST || item.List.Count > 0)
                        {
                            // should be the index of the list value
                            if (int.TryParse(itemValue, out var index))
                            {
                                statusItem.Value = item.List.ListItemCollection[index].Value;
                            }
                            else
                            {
                                Logger.LogWarning(DebugLevel.Minimum, $"Unable to parse itemId={itemId}, itemValue={itemValue} to int");
                            }
                        }
                        else
                        {
                            statusItem.Value = itemValue;
                        }

                        Logger.Log(DebugLevel.Minimum, $"statusItem.ID={statusItem.ID}, name={item.Name}, statusItem.Value={statusItem.Value}");
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Adds to the Method buffer a DownloadFile command, one DownloadPacket per step whose
        /// ItemId is 1 to 999, and then DownloadFileEOF. Steps outside that range are skipped
        /// without a log entry. Any AddCommand failure throws, and the catch turns it into a false
        /// result.
        /// </summary>
        internal bool SetTimeProgram(List<TimeProgramStep> timeProgramSteps)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            bool ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    // Start new time program, add DownloadFile mdq command
                    Logger.Log(DebugLevel.Minimum, "mWorker.AddCommand Command=DownloadFile");
                    if (!m_mWorker.AddCommand(BufferType.Method,
                                              CreateMdqCommand(MdqCommand.DownloadFile, CommandType.DirectCommand,
                                                               0, "0", string.Empty)))
                    {
                        throw new Exception("Failed to execute AddCommand DownloadFile");
                    }

                    foreach (var step in timeProgramSteps)
                    {
                        string itemValue = string.Empty;
                        if (step.ItemData != null)
                        {
                            // A null ItemData is sent as an empty string.
                            itemValue = Util.ReplaceDecimalPoint(step.ItemData.ToString());
                        }
                        // Time is formatted with the invariant culture before ReplaceDecimalPoint,
                        // so the result does not depend on the machine's locale.
                        var stepTime = Util.ReplaceDecimalPoint(step.Time.ToString(NumberFormatInfo.InvariantInfo));

                        // Download Packet using MDQ
                        if (step.ItemId > 0 && step.ItemId < 1000)
                        {
                            Logger.Log(DebugLevel.Minimum, $"mWorker.AddCommand Command=DownloadPacket, itemId={step.ItemId}, itemValue={itemValue}, time={stepTime}");

                            if (!m_mWorker.AddCommand(BufferType.Method,
                                                      CreateMdqCommand(MdqCommand.DownloadPacket,
                                                                       CommandType.DirectCommand, step.ItemId,
                                                                       itemValue, stepTime)))
                            {
                                throw new Exception($"Failed to execute AddCommand for itemId={step.ItemId}, itemValue={itemValue}, time={stepTime}");
                            }
                        }
                    }

                    // End time program, add DownloadFileEOF mdq command
                    Logger.Log(DebugLevel.Minimum, "mWorker.AddCommand Command=DownloadFileEOF");
                    if (!m_mWorker.AddCommand(BufferType.Method,
                                              CreateMdqCommand(MdqCommand.DownloadFileEOF, CommandType.DirectCommand,
                                                               0, "0", string.Empty)))
                    {
                        throw new Exception("Failed to execute AddCommand DownloadFileEOF");
                    }

                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// IsMethodLoaded is cleared before AddMethod, so a caller polling it does not see the
        /// previous method as loaded. Method changes only on success, so after a failure GetMethod
        /// still returns the last good method.
        /// </summary>
        internal bool SetMethod(string method)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            var ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    m_mWorker.IsMethodLoaded = false;
                    Logger.Log(DebugLevel.Minimum, "IsMethodLoaded = false");

                    ret = m_mWorker.AddMethod(method);
                    if (ret)
                    {
                        Method = method;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the worker's AddPacket result, or false when there is no worker or an exception
        /// occurs.
        /// </summary>
        internal bool SetPacket(string packet)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            var ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    ret = m_mWorker.AddPacket(packet);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// The accepted range is inclusive: 190 and 600 pass, while 189 throws an ArgumentException
        /// that is caught, logged and returned as false. A valid value sets item 95 by direct
        /// command.
        /// </summary>
        internal bool SetUVDetectorWaveLength(int wavelength)
        {
            Logger.Log(DebugLevel.Minimum, $"Begin wavelength={wavelength}");
            bool ret = false;

            try
            {
                // Validate New Wavelength argument
                if (wavelength >= 190 && wavelength <= 600)
                {
                    if (m_mWorker != null)
                    {
                        if (SetItem(95L, wavelength))
                        {
                            ret = true;
                        }
                    }
                }
                else
                {
                    throw new ArgumentException(
                        $"Wavelength {wavelength} is Invalid. Should be 190 - 600");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return ret;
        }

        /// <summary>
        /// Clears local data and then adds StartTimeProgram to the Method buffer, the same buffer
        /// that SetTimeProgram fills.
        /// </summary>
        internal bool StartRun()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            bool ret = false;

            try
            {
                if (m_mWorker != null)
                {
                    InitializeDataCollection();

                    ret = m_mWorker.AddCommand(BufferType.Method,
                                               CreateMdqCommand(MdqCommand.StartTimeProgram, CommandType.DirectCommand,
                                                                0));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");

                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Does nothing when there is no worker.
        /// </summary>
        internal void StopDataCollection()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                m_mWorker?.StopDataCollection();
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Has no null check of its own; each caller checks the worker first. The two queue locks
        /// are taken one after the other and never nested.
        /// </summary>
        private void InitializeDataCollection()
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);

            try
            {
                m_mWorker.InitializeDataCollection();
                // The counters are zeroed without a lock, while the queues are cleared under their
                // locks.
                m_scanDataCountFromInstrument = 0;
                m_scanDataCountToCDS = 0;
                m_xgmDataCountFromInstrument = 0;
                m_xgmDataCountToCDS = 0;
                lock (m_xgmDataQueueLock)
                {
                    m_xgmDataQueue.Clear();
                }
                lock (m_scanDataQueueLock)
                {
                    m_scanDataQueue.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Every command starts as ReadyToSend with Duration "0", FileNumber 1 and ReconnectCount
        /// 0. Convert.ToInt32 throws OverflowException for an ID outside the int range; that is
        /// logged, and the command is returned with only the fields set before it.
        /// </summary>
        private MdqCommandType CreateMdqCommand(MdqCommand command, CommandType commandType,
                                                long itemId, string itemValue = "0", string time = "0")
        {
            Logger.Log(DebugLevel.Minimum,
                       $"command={command}, commandType={commandType}, itemId={itemId}, name={QaWorker.GetItemIdName(itemId)}, itemValue={itemValue}, time={time}");

            var mdqCommand = new MdqCommandType();
            try
            {
                mdqCommand.Command = command;
                mdqCommand.CommandState = CommandState.ReadyToSend;
                mdqCommand.CommandType = commandType;
                mdqCommand.Duration = "0";
                mdqCommand.FileNumber = 1;
                mdqCommand.ItemId = Convert.ToInt32(itemId);
                mdqCommand.ItemValue = itemValue;
                mdqCommand.ReconnectCount = 0;
                mdqCommand.Time = time;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            return mdqCommand;
        }

        /// <summary>
        /// Disposes the worker only on the disposing path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_mWorker.Dispose();
            }
        }

        /// <summary>
        /// Logs the path and file version parts of the first module of this assembly; nothing is
        /// returned or stored.
        /// </summary>
        private void GetVersionInfo()
        {
            try
            {
                // Init Vars
                var sClassName = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
                Logger.Log(DebugLevel.Minimum, " - ApplicationName: " + sClassName);

                //  Get Version
                if (!string.IsNullOrEmpty(sClassName))
                {
                    FileVersionInfo myFileVersion = FileVersionInfo.GetVersionInfo(sClassName);
                    Logger.Log(DebugLevel.Minimum, " - FileMajorPart = " + myFileVersion.FileMajorPart);
                    Logger.Log(DebugLevel.Minimum, " - FileMinorPart = " + myFileVersion.FileMinorPart);
                    Logger.Log(DebugLevel.Minimum, " - FileBuildPart = " + myFileVersion.FileBuildPart);
                    Logger.Log(DebugLevel.Minimum, " - FilePrivatePart = " + myFileVersion.FilePrivatePart);
                    Logger.Log(DebugLevel.Minimum, " - FileVersion = " + myFileVersion.FileVersion);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Forwards readiness changes and isolates subscriber exceptions like the other forwarding
        /// handlers.
        /// </summary>
        private void OnReadyForInjectionChanged(object sender, ReadyForInjectionChangedEventHandlerArgs e)
        {
            try
            {
                ReadyForInjectionChanged?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Runs for each scan the worker raises. Every scan is queued for GetScanData; only scans
        /// whose info is 0 also replace LastRawSpectrum.
        /// </summary>
        private void OnScanDataChanged(ScanData scanData)
        {
            Logger.Log(DebugLevel.Verbose, "Begin");

            try
            {
                if (scanData.info == 0)
                {
                    LastRawSpectrum = scanData;
                }

                Logger.Log(DebugLevel.Verbose, ": Data Spectrum: TimeTick    : " + scanData.timeTick.ToString(NumberFormatInfo.InvariantInfo).PadLeft(8));
                Logger.Log(DebugLevel.Verbose, ": Data Spectrum: Info        : " + scanData.info);
                Logger.Log(DebugLevel.Verbose, ": Data Spectrum: ScanFrom    : " + scanData.scanFrom);
                Logger.Log(DebugLevel.Verbose, ": Data Spectrum: ScanTo      : " + scanData.scanTo);
                Logger.Log(DebugLevel.Verbose, ": Data Spectrum: ScanInterval: " + scanData.scanInterval);
                Logger.Log(DebugLevel.Verbose, ": Data Spectrum: No Diodes   : " + scanData.diode.Length);

                lock (m_scanDataQueueLock)
                {
                    m_scanDataQueue.Enqueue(scanData);
                }
                // The counter is incremented after the lock is released; it is used only for the
                // log line that follows.
                m_scanDataCountFromInstrument++;
                Logger.Log(DebugLevel.Verbose, "SCAN data count from instrument = " + m_scanDataCountFromInstrument);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            Logger.Log(DebugLevel.Verbose, "End");
        }

        /// <summary>
        /// Forwards service messages unchanged and logs any subscriber exception.
        /// </summary>
        private void OnServiceMessage(object sender, ServiceMessageEventHandlerArgs args)
        {
            Logger.Log(DebugLevel.Minimum, string.Empty);
            try
            {
                ServiceMessage?.Invoke(sender, args);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Local state is updated before the event is raised, so subscribers that read IsConnected
        /// or Status during the event see the new values.
        /// </summary>
        private void OnStatusChanged(object sender, StatusChangedEventHandlerArgs e)
        {
            try
            {
                InstrumentStatus = e.DeviceState;
                m_status = e.Status;

                StatusChanged?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }
        }

        /// <summary>
        /// Queues each XGM item for GetXgmData; unlike scans, it keeps no copy of the latest item.
        /// </summary>
        private void OnXgmDataChanged(XgmData xgmData)
        {
            Logger.Log(DebugLevel.Verbose, "Begin");

            try
            {
                lock (m_xgmDataQueueLock)
                {
                    m_xgmDataQueue.Enqueue(xgmData);
                }
                m_xgmDataCountFromInstrument++;
                Logger.Log(DebugLevel.Verbose, "XMGdata count from instrument = " + m_xgmDataCountFromInstrument);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Minimum, $"{ex}");
            }

            Logger.Log(DebugLevel.Verbose, "End");
        }

        #endregion Private Methods
    }
}
