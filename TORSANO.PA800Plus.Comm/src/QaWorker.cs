/*
 * Queues commands for an instrument and reads back cached status values, with most public members
 * being thin producers that append to locked buffers. AddCommand routes each command into one of
 * four lists (direct, configuration, method, other), and AddMethod and AddPacket feed two string
 * queues; each collection has its own lock object, taken through LockedAction.ExecuteAction. The
 * constructor builds the Comm link, hooks its ReadComplete event and creates the thread object for
 * SendRequests, which consumes these buffers. Status getters look up items by ID in ItemValues and
 * parse them with the invariant culture. Flag properties such as ScanDataError and ErrorPending
 * raise events only on a false-to-true transition, and DrawSample needs LatestMethod set and
 * IsMethodLoaded true before it parses the method and queues StartTimeProgram.
 */
using NationalInstruments.NI4882;
using TORSANO.PA800Plus.Comm.Enums;
using TORSANO.PA800Plus.Comm.structs;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

using CommandType = TORSANO.PA800Plus.Comm.Enums.CommandType;
namespace TORSANO.PA800Plus.Comm
{
    internal partial class QaWorker : IDisposable
    {
        #region Constructor
        /// <summary>
        /// Any exception is only logged, so later fields stay unassigned. For example, if
        /// GetPollingInterval throws, m_pollingInterval keeps its initial 5 and m_comm stays null,
        /// which IsConnected then reports as false.
        /// </summary>
        public QaWorker()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);

            try
            {
                m_directCommands = new List<DirectCommand>();
                m_configurationItems = new List<ConfigurationItem>();
                m_methodItems = new List<MethodItem>();
                m_otherItems = new List<OtherItem>();

                // Overwrites the default of PollingIntervalConstant with the value read for the
                // idle key; that default stays only if this call throws.
                m_pollingInterval = GetPollingInterval("IdlePollingInterval");

                // Only the Thread object is built here; nothing in this constructor calls Start on
                // it.
                m_requestWorker = new Thread(SendRequests) { Name = "requestWorker thread" };

                m_comm = new Comm();
                // Routes data read by Comm back into this worker through OnReadComplete.
                m_comm.ReadComplete += OnReadComplete;

                // m_isMethodLoaded is already false, so the setter sees no change and
                // ReadyForInjectionChanged is not raised during construction.
                IsMethodLoaded = false;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }
        }
        #endregion

        #region Constants
        private const char Back = (char)0x08;
        private const char Comma = ',';
        private const char Space = ' ';
        private const char Tab = '\t';
        private const int LowByte = 7;
        private const int HighByte = 8;
        private const int ByteArrayLength = 5;
        private const int SampleListIndex = 2;
        /// <summary>
        /// Inclusive upper bound used by DrawSample: only vials 1 through 96 are accepted.
        /// </summary>
        private const int MaxVialPosition = 96;
        private const int MdqResponseLength = 20; // used to allocate packet bytes = 20
        private const int MinimalVersion = 3;
        private const int InjectPressureCapillaryFillItemId = 100012;
        private const int OptionBitsItemId = 5000;
        private const int PdaChannelItemId = 7000;
        private const int PdaWavelengthItemId = 7001;
        private const int PdaBandwidthItemId = 7002;
        /// <summary>
        /// Initial polling interval, kept when the constructor's polling lookup fails.
        /// </summary>
        private const int PollingIntervalConstant = 5;
        private const int RepeatCount = 3;
        private const int ReconnectCount = 10;
        private const int StatusItemsCount = 233;  // documented number of items in status packet.
        private const int StatusLength = 44;       // documented length of status packet after index 11, which ignores packet version.
        private const int TotalWidth = 8;          // documented number of status bytes used in item.
        private const int NumberOfRetries = 3;
        private const int MaxNumberOfIOTimeOuts = 3;
        #endregion

        #region Private members
        private readonly Comm m_comm;
        private readonly List<ConfigurationItem> m_configurationItems;
        private readonly List<DirectCommand> m_directCommands;
        private Dictionary<String, IncrementVial> m_incrementVials;
        /// <summary>
        /// Each m_lock object below guards the collection named after it. AddMethod holds
        /// m_lockMethodItemList while it takes m_lockMethodList, so those two are nested in that
        /// order.
        /// </summary>
        private readonly object m_lockConfigurationItemList = new object();
        private readonly object m_lockDirectCommandList = new object();
        private readonly object m_lockIncrementVialList = new object();
        private readonly object m_lockInstrumentResponse = new object();
        private List<byte> m_instrumentResponse = new List<byte>();
        private readonly object m_lockMethodList = new object();
        private readonly Queue<string> m_methods = new Queue<string>();
        private readonly object m_lockMethodItemList = new object();
        private readonly object m_lockOtherItemsList = new object();
        private readonly object m_lockPacketList = new object();
        private readonly Queue<string> m_packets = new Queue<string>();
        private readonly List<MethodItem> m_methodItems;
        private readonly List<OtherItem> m_otherItems;
        private readonly object m_lockTimeProgramList = new object();
        private readonly Stopwatch m_loadingConfigStopwatch = new Stopwatch();
        private int m_commandSendRetryCount;
        private string m_currentMethodChecksum;
        private InjectionType m_injectionType;
        private bool m_isMethodLoaded;
        /// <summary>
        /// AutoResetEvent, so IsEndOfScanData reports a Set only once: the zero-timeout WaitOne in
        /// the getter also resets it.
        /// </summary>
        private readonly AutoResetEvent m_isEndOfScanData = new AutoResetEvent(false);
        private readonly AutoResetEvent m_isEndOfXGMData = new AutoResetEvent(false);
        private ItemValues m_itemValues;
        private List<TimeProgramItem> m_timeProgramItems;
        /// <summary>
        /// Read through ServiceMessagePending, whose getter consumes the signal the same way.
        /// </summary>
        private readonly AutoResetEvent m_serviceMessagePending = new AutoResetEvent(false);
        private XmlDocument m_preserveXmlDocument;
        /// <summary>
        /// Starts at PollingIntervalConstant (5) until the constructor replaces it.
        /// </summary>
        private int m_pollingInterval = PollingIntervalConstant;
        private Thread m_requestWorker;
        private volatile bool m_shouldStop;
        private TimeProgramItem m_timeProgramItem;
        private bool m_xyzMoving;
        private volatile bool m_xgmDataReady;
        private volatile bool m_xgmDataAvailable;
        private volatile bool m_scanDataReady;
        private volatile bool m_scanDataAvailable;
        private volatile bool m_xgmDataError;
        private volatile bool m_scanDataError;
        /// <summary>
        /// Backing state for ErrorPending; true means an error event has already been fired and not
        /// yet cleared.
        /// </summary>
        private bool m_errorEventFired;
        #endregion

        #region Events
        internal event ReadyForInjectionChangedEventHandler ReadyForInjectionChanged;
        internal event ScanDataChangedEventHandler ScanDataChanged;
        internal event ServiceMessageEventHandler ServiceMessage;
        internal event ErrorRaisedEventHandler ErrorRaised;
        internal event DataErrorRaisedEventHandler DataErrorRaised;
        internal event StatusChangedEventHandler StatusChanged;
        internal event XgmDataChangedEventHandler XgmDataChanged;
        #endregion

        #region Private Properties

        private string ActualStatus { get; set; }

        private string AllValues { get; set; }

        private string BitsState { get; set; }

        private int CurrentDetectorType { get; set; }

        private string CurrentPdaChannelId { get; set; }

        /// <summary>
        /// Only true has an effect: it sets the event, and assigning false does nothing. Reading
        /// uses WaitOne(0) on an AutoResetEvent, so after one Set the first read returns true and
        /// the next read returns false.
        /// </summary>
        private bool ServiceMessagePending
        {
            set
            {
                if (value)
                {
                    Logger.LogInfo(DebugLevel.Debug, "serviceMessagePending.Set()");
                    m_serviceMessagePending.Set();
                }
            }
            get { return m_serviceMessagePending.WaitOne(0); }
        }

        /// <summary>
        /// Fires the error event only on a false-to-true change. Setting true, true, false, true
        /// fires it twice, once for each rise, because the repeated true matches m_errorEventFired
        /// and is ignored.
        /// </summary>
        private bool ErrorPending
        {
            set
            {
                if (value != m_errorEventFired)
                {
                    Logger.LogInfo(DebugLevel.Debug, string.Format("errorEventFired:{0}=>{1}", m_errorEventFired, value));
                    // FireErrorEvent runs before m_errorEventFired is updated, so code running
                    // inside it still sees the old false state.
                    if (value && !m_errorEventFired)
                    {
                        FireErrorEvent();
                    }

                    m_errorEventFired = value;
                }
            }
        }

        private DeviceState DeviceState { get; set; }

        private bool DeviceStateExists { get; set; }

        private bool ItemValueChanged { get; set; }
        /// <summary>
        /// Stores and logs only real changes; assigning the current value is a no-op.
        /// </summary>
        private bool XYZMoving
        {
            get { return m_xyzMoving; }
            set
            {
                if (m_xyzMoving != value)
                {
                    Logger.LogInfo(DebugLevel.Debug,
                        string.Format("XYZMoving changed from {0} => {1}", m_xyzMoving, value));
                    m_xyzMoving = value;
                }
            }
        }

        /// <summary>
        /// Lazily creates an empty ItemValues on first read, so status lookups never dereference a
        /// null here; the private setter can still replace it.
        /// </summary>
        internal ItemValues ItemValues
        {
            get { return m_itemValues ?? (m_itemValues = new ItemValues()); }
            private set { m_itemValues = value; }
        }

        private string LatestMethod { get; set; }

        private int RunIndex { get; set; }

        private DetectorType SelectedDetectorType { get; set; }

        /// <summary>
        /// Setting true also latches m_scanDataAvailable; setting false again leaves
        /// m_scanDataAvailable true.
        /// </summary>
        private bool ScanDataReady
        {
            get
            {
                return m_scanDataReady;
            }
            set
            {
                if (value != m_scanDataReady)
                {
                    Logger.LogInfo(DebugLevel.Debug, String.Format("{0} => {1}", m_scanDataReady, value));

                    m_scanDataReady = value;

                    if (value)
                    {
                        m_scanDataAvailable = true;
                    }
                }
            }
        }

        /// <summary>
        /// Raises a ScanData data error only when the flag goes from false to true; setting true
        /// twice raises it once, and setting false does nothing but log and store.
        /// </summary>
        private bool ScanDataError
        {
            get { return m_scanDataError; }
            set
            {
                if (value != m_scanDataError)
                {
                    Logger.LogError(DebugLevel.Debug, String.Format("scanDataError={0}", value));
                    m_scanDataError = value;
                    if (m_scanDataError)
                    {
                        FireDataErrorEvent(DataErrorType.ScanData);
                    }
                }
            }
        }

        #endregion

        #region Internal Methods
        /// <summary>
        /// Clears both end-of-data events so a signal left over from an earlier run cannot be read
        /// as the end of the new one.
        /// </summary>
        internal void InitializeDataCollection()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);

            try
            {
                m_isEndOfXGMData.Reset();
                m_isEndOfScanData.Reset();
            }
            catch(Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Same latching as ScanDataReady: a true value also sets m_xgmDataAvailable, which setting
        /// false does not clear.
        /// </summary>
        private bool XgmDataReady
        {
            get { return m_xgmDataReady; }
            set
            {
                if (value != m_xgmDataReady)
                {
                    Logger.LogInfo(DebugLevel.Debug, String.Format("{0} => {1}", m_xgmDataReady, value));
                    m_xgmDataReady = value;

                    if (value)
                    {
                        m_xgmDataAvailable = true;
                    }
                }
            }
        }

        /// <summary>
        /// Raises an XGMData data error only on the false-to-true change, matching ScanDataError.
        /// </summary>
        private bool XgmDataError
        {
            get { return m_xgmDataError; }
            set
            {
                if (value != m_xgmDataError)
                {
                    Logger.LogError(DebugLevel.Debug, String.Format("xgmDataError={0}", value));
                    m_xgmDataError = value;
                    if (m_xgmDataError)
                    {
                        FireDataErrorEvent(DataErrorType.XGMData);
                    }
                }
            }
        }

        internal string Configuration { get; set; }

        /// <summary>
        /// Guards against a null m_comm, which happens when the constructor failed before creating
        /// it; the result is then false.
        /// </summary>
        private bool IsConnected
        {
            get
            {
                var result = false;

                if (m_comm != null)
                {
                    result = this.m_comm.IsConnected;
                }

                return result;
            }
        }

        /// <summary>
        /// Raises ReadyForInjectionChanged only on a real change. The event is raised before
        /// m_isMethodLoaded is stored, so a handler reading IsMethodLoaded still gets the old
        /// value; the new one is in the event args.
        /// </summary>
        internal bool IsMethodLoaded
        {
            get { return m_isMethodLoaded; }
            set
            {
                if (m_isMethodLoaded != value)
                {
                    var readyForInjectionChangedEventHandlerArgs = new ReadyForInjectionChangedEventHandlerArgs
                    {
                        IsReadyForInjection = value,
                    };

                    if (ReadyForInjectionChanged != null)
                        ReadyForInjectionChanged(this, readyForInjectionChangedEventHandlerArgs);

                    this.m_isMethodLoaded = value;
                }
            }
        }

        /// <summary>
        /// Looks up the display name of an item ID in the shared item definitions. An unknown ID or
        /// any exception during lookup yields the placeholder name, and errors are swallowed
        /// without logging, so this is safe to call from the logging in AddCommand.
        /// </summary>
        internal static string GetItemIdName(long itemId)
        {
            string result = "Unknown_Item_Name";

            try
            {
                var resultData = ItemCollection.Find(item => item.ID == itemId);
                if (resultData != null)
                {
                    result = resultData.Name;
                }
            }
            catch (Exception)
            { }

            return result;
        }

        /// <summary>
        /// Calls Constants.ItemDefinitions() on every access; nothing is cached in this class.
        /// </summary>
        internal static ItemCollection ItemCollection => Constants.ItemDefinitions().ItemCollection;

        // Gets and sets the current instrument (GPIB) address.
        private int PrimaryAddress { get; set; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Passes straight through to m_comm with no null check, unlike IsConnected.
        /// </summary>
        internal bool IsCollectingPDARawData
        {
            get { return this.m_comm.IsCollectingPDARawData; }
            set { this.m_comm.IsCollectingPDARawData = value; }
        }

        /// <summary>
        /// Consuming read of an AutoResetEvent: after one Set, the first read is true and later
        /// reads are false until the next Set or a Reset from InitializeDataCollection.
        /// </summary>
        public bool IsEndOfScanData
        {
            get { return m_isEndOfScanData.WaitOne(0); }
        }

        /// <summary>
        /// Same consuming read as IsEndOfScanData, for the XGM end-of-data event.
        /// </summary>
        public bool IsEndOfXGMData
        {
            get { return m_isEndOfXGMData.WaitOne(0); }
        }

        #endregion
       
        #region Public Methods

        #region IDisposable
        /// <summary>
        /// KillThreads runs before Dispose(true). Because all three calls share one try, an
        /// exception in either of the first two is logged and GC.SuppressFinalize is then skipped.
        /// </summary>
        public void Dispose()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);
            try
            {
                KillThreads();
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }
        }
        #endregion

        /// <summary>
        /// Queues a direct command with item 0 and zero values. The result says only whether it was
        /// queued, not whether the instrument accepted it.
        /// </summary>
        public bool CollectPDARaw()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);

            var result = false;

            try
            {
                result = AddCommand(BufferType.Direct, CreateMdqCommand(Comm.MdqCommand.CollectPDARaw, CommandType.DirectCommand, 0, "0", "0"));
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        /// <summary>
        /// Same pattern as CollectPDARaw: true means the MonitorBaseline command reached the direct
        /// buffer.
        /// </summary>
        public bool MonitorBaseline()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);

            var result = false;

            try
            {
                result = AddCommand(BufferType.Direct, CreateMdqCommand(Comm.MdqCommand.MonitorBaseline, CommandType.DirectCommand, 0, "0", "0"));
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        /// <summary>
        /// The return value of AddCommand is discarded, so a queueing failure is visible only in
        /// the log.
        /// </summary>
        public void ResetInstrument()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);
            AddCommand(BufferType.Direct, CreateMdqCommand(Comm.MdqCommand.Reset, CommandType.DirectCommand, 0, "0", "0"));
        }

        public void StopDataCollection()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);
            AddCommand(BufferType.Direct, CreateMdqCommand(Comm.MdqCommand.StopDataCollection, CommandType.DirectCommand, 0, "0", "0"));
        }

        /// <summary>
        /// Both commands are appended to the direct list in this order, so StopDataCollection sits
        /// ahead of StopTimeProgram. Unlike the single-command methods, a failure is not reported
        /// to the caller.
        /// </summary>
        public void StopRun()
        {
            Logger.Log(DebugLevel.Debug, string.Empty);
            AddCommand(BufferType.Direct, CreateMdqCommand(Comm.MdqCommand.StopDataCollection, CommandType.DirectCommand, 0, "0", "0"));
            AddCommand(BufferType.Direct, CreateMdqCommand(Comm.MdqCommand.StopTimeProgram, CommandType.DirectCommand, 0, "0", "0"));
        }

        /// <summary>
        /// Wraps the command in the list item type for the chosen buffer and appends it under that
        /// buffer's lock. It returns true whenever no exception escapes, even if ExecuteAction
        /// reports failure, which is only logged. A bufferType matching none of the four cases
        /// queues nothing and still returns true.
        /// </summary>
        internal bool AddCommand(BufferType bufferType, MdqCommandType mdqCommand)
        {
            // Logs at DebugInternal with the item name resolved through GetItemIdName, so an
            // unknown ID shows the placeholder name.
            Logger.Log(DebugLevel.DebugInternal, string.Format("Buffer={0}, Command={1}, CommandType={2}, ItemId={3}, name={4}, ItemValue={5}",
                bufferType, mdqCommand.Command, mdqCommand.CommandType, mdqCommand.ItemId, GetItemIdName(mdqCommand.ItemId), mdqCommand.ItemValue));

            bool result;

            try
            {
                switch (bufferType)
                {
                    case BufferType.Direct:
                        string action;
                        if (!LockedAction.ExecuteAction(() =>
                        {
                            var directCommand = new DirectCommand { MdqCommand = mdqCommand };
                            this.m_directCommands.Add(directCommand);
                        }, m_lockDirectCommandList, out action))
                        {
                            Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action);
                        }
                        break;
                    case BufferType.Configuration:
                        string action1;
                        if (!LockedAction.ExecuteAction(() =>
    {
        var configurationItem = new ConfigurationItem { MdqCommand = mdqCommand };
        this.m_configurationItems.Add(configurationItem);
    }, m_lockConfigurationItemList, out action1))
                        {
                            Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action1);
                        }
                        break;
                    case BufferType.Method:
                        string action2;
                        if (!LockedAction.ExecuteAction(() =>
    {
        var methodItem = new MethodItem { MdqCommand = mdqCommand };
        this.m_methodItems.Add(methodItem);
    }, m_lockMethodItemList, out action2))
                        {
                            Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action2);
                        }
                        break;
                    case BufferType.Other:
                        string action3;
                        if (!LockedAction.ExecuteAction(() =>
    {
        var otherItem = new OtherItem { MdqCommand = mdqCommand };
        this.m_otherItems.Add(otherItem);
    }, m_lockOtherItemsList, out action3))
                        {
                            Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action3);
                        }
                        break;
                }

                result = true;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Accepts a method only while the method-item list is empty and CanAddMethod agrees. For
        /// example, with 3 pending method items it logs a warning and returns false. result is set
        /// inside the lambda, so it is true only when the method was enqueued.
        /// </summary>
        internal bool AddMethod(string method)
        {
            Logger.Log(DebugLevel.Debug, string.Empty);

            bool result = false;

            try
            {
                string action;
                // The whole check runs under m_lockMethodItemList, so no method item can be added
                // between the Count test and the enqueue.
                if (!LockedAction.ExecuteAction(delegate
                    {
                        if (this.m_methodItems == null)
                        {
                            Logger.LogWarning(DebugLevel.Debug, "mMethodItems == null");
                        }
                        else if (this.m_methodItems.Count <= 0)
                        {
                            // CanAddMethod is evaluated while the method-item lock is held.
                            var canAddMethod = CanAddMethod(method);
                            if (canAddMethod)
                            {
                                string action2;
                                if (!LockedAction.ExecuteAction(() =>
                                        {
                                            // Every occurrence of "Categorie" in the text becomes
                                            // "Category" before queuing; the caller's string is
                                            // not changed, because Replace returns a new string.
                                            m_methods.Enqueue(method.Replace("Categorie", "Category"));
                                        }, m_lockMethodList, out action2))
                                {
                                    Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action2);
                                }

                                // Set to true even if the inner ExecuteAction reports failure,
                                // which is only logged.
                                result = true;
                            }
                        }
                        else
                        {
                            Logger.LogWarning(DebugLevel.Debug, "mMethodItems.Count > 0");
                        }
                    }, m_lockMethodItemList, out action))
                {
                    Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Appends the packet text to the FIFO m_packets queue under its lock; true means no
        /// exception was thrown.
        /// </summary>
        internal bool AddPacket(string packet)
        {
            Logger.Log(DebugLevel.Debug, string.Empty);

            bool result;

            try
            {
                string action;
                if (!LockedAction.ExecuteAction(() =>
                {
                    this.m_packets.Enqueue(packet);
                }, m_lockPacketList, out action))
                {
                    Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action);
                }

                result = true;
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Prepares an injection for one tray and vial, and if a method is loaded, parses
        /// LatestMethod and queues StartTimeProgram. The result is true only for a vial in 1..96
        /// and a tray code of BI, SI, BO or SO.
        /// </summary>
        internal bool DrawSample(string trayType, string vial)
        {
            Logger.LogInfo(DebugLevel.Debug, "trayType=" + trayType + ", vial=" + vial);

            var result = false;

            try
            {
                // Without a LatestMethod nothing happens and false is returned; RunIndex is not
                // changed.
                if (!string.IsNullOrEmpty(LatestMethod) && LatestMethod != String.Empty)
                {
                    // Incremented before the vial is validated, so a rejected vial still counts as
                    // a run.
                    this.RunIndex++;
                    Logger.Log(DebugLevel.Debug, string.Format("[RunIndex = {0}]", RunIndex));

                    string action;
                    // Replaces the time program list with a fresh empty one under its lock, so
                    // GetTimeProgramList returns null until new items arrive.
                    if (!LockedAction.ExecuteAction(() =>
                                {
                                    this.m_timeProgramItems = null;
                                    this.m_timeProgramItems = new List<TimeProgramItem>();
                                }, m_lockTimeProgramList, out action))
                    {
                        Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action);
                    }

                    var injectVial = GetInjectVial(trayType, vial);

                    // Range check against MaxVialPosition: 0 or 97 leave result false, and
                    // m_injectionType keeps its previous values.
                    if (injectVial > 0 && injectVial <= MaxVialPosition)
                    {
                        // The vial is stored before the tray code is checked. An unknown code such
                        // as "XX" leaves result false but keeps this vial in m_injectionType.
                        m_injectionType.Vial = injectVial;
                        switch (trayType)
                        {
                            // The inner and outer codes of each tray map to the same number: BI
                            // and BO give 0, SI and SO give 1.
                            case "BI":
                                m_injectionType.TrayType = 0;
                                result = true;
                                break;
                            case "SI":
                                m_injectionType.TrayType = 1;
                                result = true;
                                break;
                            case "BO":
                                m_injectionType.TrayType = 0;
                                result = true;
                                break;
                            case "SO":
                                m_injectionType.TrayType = 1;
                                result = true;
                                break;
                        }
                    }

                    var inst = string.Format("[TrayType = {0}] - [InjectionType.TrayType={1}] - [Vial = {2}] - [InjectionType.Vial = {3}]", trayType, this.m_injectionType.TrayType, vial, this.m_injectionType.Vial);

                    Logger.Log(DebugLevel.Debug, inst);

                    if (result)
                    {
                        // When result is true but no method is loaded, the call still returns true
                        // without parsing or starting anything.
                        if (IsMethodLoaded)
                        {
                            // m_injectionType holds the new vial and tray while ParseMethod runs,
                            // and is set back to -1 right after.
                            ParseMethod(this.LatestMethod, true);

                            m_injectionType.Vial = -1;
                            m_injectionType.TrayType = -1;

                            // Goes to the Method buffer rather than the Direct one, so it is
                            // appended after any method items queued there.
                            AddCommand(BufferType.Method, CreateMdqCommand(Comm.MdqCommand.StartTimeProgram, CommandType.DirectCommand, 0, "0", "0"));
                            Logger.Log(DebugLevel.Debug, " - Start a time program");
                        }
                    }
                }
                else
                {
                    Logger.Log(DebugLevel.Debug, " - LatestMethod IsNullOrEmpty");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
                result = false;
            }
            Logger.Log(DebugLevel.Debug, " - result = " + result.ToString());

            return result;
        }

        /// <summary>
        /// Reads status item 47 and parses it with the invariant culture, so "12.5" gives 12.5
        /// whatever the machine locale. If the item is missing or the text fails to parse, false is
        /// returned and hours stays 0, since it is assigned before the parse.
        /// </summary>
        internal bool GetD2LampHours(out float hours)
        {
            bool result = false;
            hours = 0;
            try
            {
                var resultData = ItemValues.Items.ItemCollection.Find(it => it.ID == 47);

                if (resultData != null)
                {
                    hours = float.Parse(resultData.Value, CultureInfo.InvariantCulture);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        /// <summary>
        /// Same lookup and parse as GetD2LampHours, using status item 54; failure leaves hours at 0
        /// and returns false.
        /// </summary>
        internal bool GetHgLampHours(out float hours)
        {
            bool result = false;
            hours = 0;

            try
            {
                var resultData = ItemValues.Items.ItemCollection.Find(it => it.ID == 54);

                if (resultData != null)
                {
                    hours = float.Parse(resultData.Value, CultureInfo.InvariantCulture);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        /// <summary>
        /// Same pattern for status item 46; energy stays 0 on a missing item or a parse failure.
        /// </summary>
        internal bool GetLampEnergy(out float energy)
        {
            bool result = false;
            energy = 0;

            try
            {
                var resultData = ItemValues.Items.ItemCollection.Find(it => it.ID == 46);

                if (resultData != null)
                {
                    energy = float.Parse(resultData.Value, CultureInfo.InvariantCulture);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        /// <summary>
        /// index is zero-based: 0 reads item 266 and 1 reads item 267. Any other index matches no
        /// case and returns false with hours 0.
        /// </summary>
        internal bool GetLaserHours(int index, out float hours)
        {
            bool result = false;
            hours = 0;

            try
            {
                switch (index)
                {
                    case 0:
                        var resultData = ItemValues.Items.ItemCollection.Find(it => it.ID == 266);
                        if (resultData != null)
                        {
                            hours = float.Parse(resultData.Value, CultureInfo.InvariantCulture);
                            result = true;
                        }
                        break;
                    case 1:
                        var resultData2 = ItemValues.Items.ItemCollection.Find(it => it.ID == 267);
                        if (resultData2 != null)
                        {
                            hours = float.Parse(resultData2.Value, CultureInfo.InvariantCulture);
                            result = true;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        /// <summary>
        /// channelNumber is one-based, unlike the laser index: 1 reads item 255 and 2 reads item
        /// 256. Any other number leaves item null, so the result is false and ccf is 0.
        /// </summary>
        internal bool GetLIFChannelCCF(int channelNumber, out float ccf)
        {
            bool result = false;
            ccf = 0;

            try
            {
                typeItem item = null;
                if (channelNumber == 1)
                {
                    item = ItemValues.Items.ItemCollection.Find(it => it.ID == 255);
                }
                else if (channelNumber == 2)
                {
                    item = ItemValues.Items.ItemCollection.Find(it => it.ID == 256);
                }
                if (item != null)
                {
                    ccf = float.Parse(item.Value, CultureInfo.InvariantCulture);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        /// <summary>
        /// Returns the raw Value string of the status item as an object, unparsed. A missing ID
        /// logs a warning and returns null, and an exception also yields null.
        /// </summary>
        internal object GetStatusItem(int itemId)
        {
            object result = null;

            try
            {
                var resultData = ItemValues.Items.ItemCollection.Find(it => it.ID == itemId);
                if (resultData != null)
                {
                    result = resultData.Value;
                }
                else
                {
                    Logger.LogWarning(DebugLevel.Debug, String.Format("MdqStatus does not contain ItemId={0}", itemId));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Serializes the time program items under their lock. It returns null when the list is
        /// null or empty, for example right after DrawSample has replaced it, or when the lock
        /// action fails.
        /// </summary>
        internal object GetTimeProgramList()
        {
            object result = null;

            try
            {
                string action;
                if (!LockedAction.ExecuteAction(() =>
                {
                    if (m_timeProgramItems != null && m_timeProgramItems.Count > 0)
                    {
                        result = Serialize(m_timeProgramItems);
                    }
                }, m_lockTimeProgramList, out action))
                {
                    Logger.LogError(DebugLevel.Debug, "ExecuteAction failed action=" + action);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Debug, String.Format("{0}", ex));
            }

            return result;
        }

        #endregion
    }
}
