/*
 * Simulates the instrument behind the communication-layer interface without any hardware. It
 * connects, runs a time program, streams random detector samples and runs a LIF calibration that
 * works out a CCF from the collected samples. Worker threads do the timed parts: a connection
 * thread, a time-program thread started by StartRun, and a fill thread that pushes generated
 * XgmData and ScanData into lock-guarded queues, which callers drain with GetXgmData and
 * GetScanData. A calibration adds a driver-simulation thread, a trigger thread and a calculation
 * thread that talk through the ready and finished events and m_calibrationData. The manual-reset
 * m_shouldStop ends the fill and time-program loops: StartRun and MonitorBaseline reset it, and
 * AbortRun, Disconnect and Dispose set it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;


using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;
using Properties = TORSANO.PA800PlusResources.Properties;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// State here is shared between the caller's thread and the worker threads. Only the two data
    /// queues are guarded by locks; the flags, status and calibration fields are plain fields
    /// written by whichever thread reaches them.
    /// </summary>
    internal class SimulatedCommunicationLayer : ICommunicationLayer
    {
        #region Data Members

        /// <summary>
        /// TriggerInstrumentMethod blocks on this for up to WaitForReadyTimeoutMs before starting
        /// the run. InvokeReadyForInjectionChanged sets it while a calibration is Running, and a
        /// stop command also sets it. It is manual reset, so it stays set until the next
        /// calibration start resets it.
        /// </summary>
        private readonly ManualResetEvent m_waitForReadyForInjectionEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set when a Running calibration sees the device report Idle, or by a stop command while
        /// the calculation thread is blocked.
        /// </summary>
        private readonly ManualResetEvent m_finishedLIFMethodEvent = new ManualResetEvent(false);
        /// <summary>
        /// Filled by GetXgmData with every sample it dequeues while the calibration status is
        /// Running. It is cleared at each calibration start and read by the CCF calculation.
        /// </summary>
        private readonly List<XgmData> m_calibrationData = new List<XgmData>();

        /// <summary>
        /// Channel named by the last calibration method. It picks which XgmData channel is logged,
        /// which one feeds the CCF, and which saved CCF the new value is compared with.
        /// </summary>
        private int m_lifDetectorChannel = 1;
        /// <summary>
        /// Result of the last successful CCF calculation. It is kept after the calibration ends.
        /// </summary>
        private float m_calculatedCCF = 1;
        /// <summary>
        /// CCFs read before a calibration forces its channel to 1. Both are written back once a CCF
        /// has been calculated, and the comparison for the warning uses them.
        /// </summary>
        private float m_currentChannel1CCF = 1;
        private float m_currentChannel2CCF = 1;

        /// <summary>
        /// Divisor 2^21 = 2097152 that scales raw channel counts into the floats handed to the
        /// calibration document. For example, a raw 268435456 becomes 128.0.
        /// </summary>
        private readonly double m_powerFactor = Math.Pow(2, 21);
        private readonly Random m_random = new Random();
        private DeviceState m_simulatedDeviceState;
        private readonly ManualResetEvent m_shouldStop = new ManualResetEvent(false);
        /// <summary>
        /// Filled by the fill thread and drained by GetScanData. Every access holds
        /// m_scanDataQueueLock.
        /// </summary>
        private readonly Queue<ScanData> m_scanDataQueue = new Queue<ScanData>();
        private readonly object m_scanDataQueueLock = new object();
        /// <summary>
        /// Filled by the fill thread and drained by GetXgmData, including the polling in
        /// SimulateDriverRun. Every access holds m_xgmDataQueueLock.
        /// </summary>
        private readonly Queue<XgmData> m_xgmDataQueue = new Queue<XgmData>();
        private readonly object m_xgmDataQueueLock = new object();

        private bool m_isCollectingPDARawData;
        private bool m_isLIFCalibrationCanceled;
        private LIFCalibrationStatus m_lifCalibrationStatus;

        private ScanData m_lastRawSpectrum;

        private Thread m_triggerLIFMethodThread;
	    /// <summary>
	    /// Auto reset: the WaitOne(0) poll in the getters clears it when it finds it set. So
	    /// endOfData comes back true once for each time FillDataQueues finishes.
	    /// </summary>
	    private readonly AutoResetEvent m_endOfXGMData = new AutoResetEvent(false);
	    private readonly AutoResetEvent m_endOfScanData = new AutoResetEvent(false);
        private Thread m_dataCollectThread;

        private Stopwatch m_lifRunTimeStopWatch;
        /// <summary>
        /// 120000 ms = 2 minutes, the longest the trigger thread waits for the ready signal before
        /// the calibration fails.
        /// </summary>
        private const int WaitForReadyTimeoutMs = 120000;

        private string m_infoMessageLIFCalibration;
        private Thread m_connectionSequenceThread;
        private Thread m_timeProgramThread;
        private Thread m_fillDataThread;
        private readonly ItemValues m_itemValues;
        // Empty until a program is set, so a Run before any preflight runs no steps.
        private List<TimeProgramStep> m_timeProgram = new List<TimeProgramStep>();
        /// <summary>
        /// Counts of samples handed out since the last StartRun. They appear only in log lines.
        /// </summary>
        private int m_xgmDataCountToCDS = 0;
        private int m_scanDataCountToCDS = 0;
        private DetectorType m_simulatorDetectorType;
        private InstrumentType m_simulatorInstrumentType;

        public SimulatedCommunicationLayer()
        {
            Logger.Log(DebugLevel.Min, string.Empty);
            // m_itemValues is still null at this point, so this first Idle only sets the state
            // field. The null check in SetSimulatedDeviceStatus skips the StatusChanged event.
            SetSimulatedDeviceStatus(DeviceState.Idle);
            m_lifCalibrationStatus = LIFCalibrationStatus.Idle;
            m_infoMessageLIFCalibration = string.Empty;
            // These items form the XML status payload. The simulator type setters and the item 71
            // remaining-time duration change them later.
            m_itemValues = Util.GetItemValues(Properties.Resources.InitialStatus);
            m_connectionSequenceThread = new Thread(ConnectionSequence) { Name = "Connection Sequence" };
        }

        #endregion

        #region public methods

        public event ServiceMessageEventHandler ServiceMessage;
        public event ErrorRaisedEventHandler ErrorRaised;
        public event DataErrorRaisedEventHandler DataErrorRaised;
        public event ReadyForInjectionChangedEventHandler ReadyForInjectionChanged;
        public event StatusChangedEventHandler StatusChanged;

        public event LIFCalibrationStatusEventHandler LIFCalibrationStatusChanged;
        
        /// <summary>
        /// No zeroing is simulated; the call is logged and reported as a success.
        /// </summary>
        public bool AutoZero()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            return true;
        }

        /// <summary>
        /// The address is only logged. Every call sets permanentFailure to false and returns true,
        /// and IsConnected becomes true at once, while the new thread still reports LoadingConfig.
        /// </summary>
        public bool Connect(int address, List<long> itemsToInitialize, out bool permanentFailure)
        {
            Logger.LogInfo(DebugLevel.Min, $"address={address}");
            permanentFailure = false;
            IsConnected = true;
            // A Thread can be started only once, so each Connect starts a new connection thread.
            m_connectionSequenceThread = new Thread(ConnectionSequence) { Name = "Connection Sequence" };
            m_connectionSequenceThread.Start();
            return true;
        }

        /// <summary>
        /// Reports Initializing for 20 s after connecting, then Idle.
        /// </summary>
        private void ConnectionSequence()
        {
            // The state reported during the 20 s is DeviceState.LoadingConfig. The sleep does not
            // watch m_shouldStop, so a Disconnect during it still ends with Idle being reported.
            Logger.LogInfo(DebugLevel.Min, "begin");
            SetSimulatedDeviceStatus(DeviceState.LoadingConfig);
            Thread.Sleep(20_000);
            SetSimulatedDeviceStatus(DeviceState.Idle);
            Logger.LogInfo(DebugLevel.Min, "end");
        }

        /// <summary>
        /// scanRate is ignored. The last raw spectrum is reset to its default value and the flag
        /// behind IsCollectingPDARawData is raised until StopDataCollection clears it.
        /// </summary>
        public bool CollectPDARaw(int scanRate)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            m_lastRawSpectrum = default(ScanData);
            m_isCollectingPDARawData = true;
            return true;
        }

        /// <summary>
        /// Sets the stop event so that running fill and time-program loops end at their next check.
        /// Threads are not joined here, unlike in Dispose.
        /// </summary>
        public void Disconnect()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            m_shouldStop.Set();
            IsConnected = false;
        }

        /// <summary>
        /// Returns the string "1" for every item id. SendDirectCommand parses this as the current
        /// CCF of both channels, so both saved values start at 1.
        /// </summary>
        public object GetItem(int itemId)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);

            return "1";
        }

        /// <summary>
        /// Keeps the caller's list object itself as the time program. ExecuteTimeProgram enumerates
        /// this field when the next run starts.
        /// </summary>
        public bool SetTimeProgram(List<TimeProgramStep> timeProgramSteps)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            m_timeProgram = timeProgramSteps;
            return true;
        }

        /// <summary>
        /// Ignores the id and data and reports success, so SetCCFValueForChannel returns true
        /// unless an exception is thrown.
        /// </summary>
        public bool SetItem(long itemId, object itemData)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            return true;
        }

        public void Dispose()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            // Running fill and time-program loops are stopped and awaited first. After Dispose the
            // events are closed. Any later Set or WaitOne on them throws ObjectDisposedException.
            m_shouldStop.Set();
            m_timeProgramThread?.Join();
            m_fillDataThread?.Join();
            m_waitForReadyForInjectionEvent.Close();
            m_finishedLIFMethodEvent.Close();
            m_shouldStop.Close();
            m_endOfScanData.Close();
            m_endOfXGMData.Close();
        }

        public bool SendDirectCommand(long commandId)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            // A stop has an effect only for StopLifCalibration while the calibration status is not
            // Idle. Any other id, or a stop with nothing running, returns true at once.
            if (commandId != (long) CommandType.StopLifCalibration ||
                m_lifCalibrationStatus == LIFCalibrationStatus.Idle)
            {
                return true;
            }

            // The flag is set before the waits are released so that each worker thread, on waking
            // or after its next sleep, sees the cancel and returns.
            m_isLIFCalibrationCanceled = true;

            // Signalled only while the trigger thread is blocked, in a wait or a sleep, so it
            // re-checks the flag instead of sitting out the full 120 s timeout.
            if (m_triggerLIFMethodThread != null && m_triggerLIFMethodThread.IsAlive &&
                m_triggerLIFMethodThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
            {
                m_waitForReadyForInjectionEvent.Set();
            }

            // Same wake-up for the calculation thread, through the finished event.
            if (m_dataCollectThread != null && m_dataCollectThread.IsAlive &&
                m_dataCollectThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
            {
                m_finishedLIFMethodEvent.Set();
            }

            Logger.LogInfo(DebugLevel.Min, "Canceled by the user");
            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                Resources.LIF_Calibration_Canceled_By_User, null);
            // AbortRun sets m_shouldStop, so a time program and fill loop started by the
            // calibration end as well. The explicit Idle below repeats the state AbortRun already
            // reported.
            AbortRun();
            SetSimulatedDeviceStatus(DeviceState.Idle);
            return true;
        }

        public bool SendDirectCommand(long commandId, object extraData)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            // Only StartLifCalibration is handled here; any other id returns false.
            if (commandId != (long) CommandType.StartLifCalibration)
            {
                return false;
            }

            // A new calibration is refused while the status is Running or CCFCalculated, or when
            // extraData is not a LIFCalibrationMethod. A Failed calibration can be restarted
            // straight away; after a CCF is calculated, ManageCCFValue must bring the status back
            // to Idle first.
            if ((m_lifCalibrationStatus != LIFCalibrationStatus.Idle &&
                m_lifCalibrationStatus != LIFCalibrationStatus.Failed) ||
                !(extraData is LIFCalibrationMethod calibrationMethod))
            {
                return false;
            }

            m_lifDetectorChannel = calibrationMethod.DetectorChannel;

            // The CCFs before calibration come from items 255 and 256. float.Parse uses the
            // current culture, and with GetItem returning "1" both saved values are 1.
            m_currentChannel1CCF = float.Parse(GetItem(255).ToString());
            m_currentChannel2CCF = float.Parse(GetItem(256).ToString());

            Logger.LogInfo(DebugLevel.Min,
                $"Current CCF Channel 1 {m_currentChannel1CCF}, Channel 2 {m_currentChannel2CCF}");

            // Sets the calibrated channel's CCF to 1: item 255 for channel 1, item 256 for any
            // other channel. TriggerInstrumentMethod sets it once more on its own thread.
            if (!SetCCFValueForChannel(calibrationMethod.DetectorChannel, 1))
            {
                return false;
            }

            Logger.LogInfo(DebugLevel.Min, "LIF Calibration Process started");
            Logger.LogInfo(DebugLevel.Min, calibrationMethod.GetParametersSummary());

            m_isLIFCalibrationCanceled = false;
            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Running, Resources.LIF_Calibration_Loading_Method);
            m_calibrationData.Clear();

            // Both events are reset before the threads start, so a signal left over from an
            // earlier calibration cannot release the new waits.
            m_waitForReadyForInjectionEvent.Reset();
            m_finishedLIFMethodEvent.Reset();

            // SimulateDriverRun plays the instrument side and produces the ready signal.
            // TriggerInstrumentMethod, started next, waits for that signal.
            var simulateDevice = new Thread(SimulateDriverRun) { Name = "Simulate Driver LIF Calibration Run" };
            simulateDevice.Start();

            m_triggerLIFMethodThread = new Thread(TriggerInstrumentMethod) { Name = "Trigger Instrument Method" };
            m_triggerLIFMethodThread.Start(calibrationMethod);

            return true;
        }

        /// <summary>
        /// Produces one XgmData sample, and for PDA also one ScanData, per tick. The tick count is
        /// minutes × 60 × 32 + 1. For example, 1 minute gives 1921, and ticks 0 through 1921 make
        /// 1922 samples. MonitorBaseline passes double.MaxValue: the product overflows to infinity,
        /// so the count never ends the loop and only m_shouldStop does.
        /// </summary>
        private void FillDataQueues(object amountInMinutes)
        {
            Logger.LogInfo(DebugLevel.Min, $"amountInMinutes={(double)amountInMinutes}");
            try
            {
                var timeTick = 0;
                var nrIterations = (double)amountInMinutes * 60.0 * 32.0 + 1.0;
                // WaitOne(30) both paces the loop at roughly 30 ms per tick and ends it as soon as
                // the stop event is set.
                while (!m_shouldStop.WaitOne(30) && timeTick <= nrIterations)
                {
                    if (GetSimulatedXGMData(out var xgmData, timeTick))
                    {
                        lock (m_xgmDataQueueLock)
                        {
                            m_xgmDataQueue.Enqueue(xgmData);
                        }
                    }

                    // Scan data is produced only when the simulator detector type is PDA;
                    // otherwise only the XGM queue fills.
                    if (m_simulatorDetectorType == DetectorType.PDA &&
                        GetSimulatedScanData(out var scanData, timeTick))
                    {
                        lock (m_scanDataQueueLock)
                        {
                            m_scanDataQueue.Enqueue(scanData);
                        }
                    }

                    ++timeTick;
                }

                // A zero-timeout wait on the manual-reset event only tests it and leaves it set
                // for the other loops.
                if (m_shouldStop.WaitOne(0))
                {
                    Logger.LogWarning(DebugLevel.Min,
                        "FillDataQueues stopped due to external trigger (abort or other).");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Min, $"{ex}");
                throw;
            }

            // Both end signals are set after the loop, whether it ended by count or by stop, so
            // readers report endOfData once the queues are empty. If an exception was thrown,
            // these lines are skipped and the exception is rethrown on the fill thread.
            m_endOfXGMData.Set();
            m_endOfScanData.Set();
            Logger.LogInfo(DebugLevel.Min, "end");
        }

        /// <summary>
        /// Channel 1 maps to item 255 and any other channel to item 256. An exception marks the
        /// calibration Failed and is rethrown to the caller.
        /// </summary>
        private bool SetCCFValueForChannel(int channel, float value)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            try
            {
                return SetItem(channel == 1 ? 255 : 256, value);
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Min, e.Message);
                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                throw;
            }
        }

        /// <summary>
        /// The stop event is reset first so that an earlier abort does not end the new fill loop at
        /// once. Unlike StartRun, the queues are not cleared, so leftover samples are served first.
        /// </summary>
        public bool MonitorBaseline()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            m_shouldStop.Reset();
            SetSimulatedDeviceStatus(DeviceState.Preview);

            m_fillDataThread = new Thread(FillDataQueues) { Name = "Fill Data Queues" };
            m_fillDataThread.Start(double.MaxValue);
            return true;
        }

        /// <summary>
        /// Passes the driver's event on to this layer's subscribers with the original sender and
        /// arguments. The two handlers below do the same for their events.
        /// </summary>
        private void Pa800PlusDriver_ServiceMessage(object sender, ServiceMessageEventHandlerArgs e)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            ServiceMessage?.Invoke(sender, e);
        }

        private void Pa800PlusDriver_ErrorRaised(object sender, ErrorRaisedEventHandlerArgs e)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            ErrorRaised?.Invoke(sender, e);
        }

        private void Pa800PlusDriver_DataErrorRaised(object sender, DataErrorRaisedEventHandlerArgs e)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            DataErrorRaised?.Invoke(sender, e);
        }

        /// <summary>
        /// Thread body for the calibration. It sets the CCF to 1, loads the method's calibration
        /// steps as the time program, waits for the ready signal, calls StartRun and hands over to
        /// the calculation thread. A failed step marks the calibration Failed and returns; a cancel
        /// seen before or after the wait marks it Idle.
        /// </summary>
        private void TriggerInstrumentMethod(object data)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            try
            {
                if (!(data is LIFCalibrationMethod calibrationMethod))
                {
                    Logger.LogError(DebugLevel.Min, "settings is not correct");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                    return;
                }

                if (!SetCCFValueForChannel(calibrationMethod.DetectorChannel, 1))
                {
                    Logger.LogError(DebugLevel.Min,
                        $"Set CCF = 1 for channel {calibrationMethod.DetectorChannel} failed");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                    return;
                }

                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Running,
                    Resources.LIF_Calibration_Running_Method);

                // A new list is built from the method's steps, so the stored time program does not
                // share the method's own collection.
                if (!SetTimeProgram(new List<TimeProgramStep>(calibrationMethod.GetLIFCalibrationStepsAlternative())))
                {
                    Logger.LogError(DebugLevel.Min, "set time program failed");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                    return;
                }

                if (m_isLIFCalibrationCanceled)
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                        Resources.LIF_Calibration_Canceled_By_User);
                    return;
                }

                Logger.LogInfo(DebugLevel.Min, "wait for ReadyForInjectionEvent");

                // SimulateDriverRun sends its ready signal about 60 s after start (30 s idle plus
                // 30 s RunPrep), within the 120 s timeout. A stop command can release the wait
                // early.
                var status = m_waitForReadyForInjectionEvent.WaitOne(WaitForReadyTimeoutMs);

                if (!status)
                {
                    Logger.LogError(DebugLevel.Min,
                        $"Timed-out in Trigger process after {WaitForReadyTimeoutMs} msec");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                    return;
                }

                if (m_isLIFCalibrationCanceled)
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                        Resources.LIF_Calibration_Canceled_By_User);
                    return;
                }

                if (!StartRun())
                {
                    Logger.LogError(DebugLevel.Min, "failed to start run");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                    return;
                }

                Logger.LogInfo(DebugLevel.Min, "Run started");

                // The stopwatch must exist before the calculation thread starts, because that
                // thread measures the run length against it.
                m_lifRunTimeStopWatch = Stopwatch.StartNew();

                m_dataCollectThread = new Thread(CalculateLIFCalibrationCCFThread) { Name = "Calculate CCF" };
                m_dataCollectThread.Start(calibrationMethod);
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Min, e.Message);
                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                throw;
            }
        }

        /// <summary>
        /// Waits out the run, then turns the collected samples into a step height and a CCF. It
        /// reports CCFCalculated with an optional warning and puts back both saved CCFs. No
        /// samples, data the document rejects, or a step below 30000 mark the calibration Failed.
        /// </summary>
        private void CalculateLIFCalibrationCCFThread(object settings)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            Logger.LogInfo(DebugLevel.Min, string.Empty);

            var lifCalibrationSettings = (LIFCalibrationMethod) settings;

            // The wait covers the method's run time plus 10 s. For example, TotalRunTime 5 gives 5
            // × 60000 + 10000 = 310000 ms.
            var totalTimeMilliSeconds = lifCalibrationSettings.TotalRunTime * 60000.0f + 10000f;

            try
            {
                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Running,
                    Resources.LIF_Calibration_Collecting_Data);
                if (m_isLIFCalibrationCanceled)
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                        Resources.LIF_Calibration_Canceled_By_User);
                    return;
                }

                Logger.LogInfo(DebugLevel.Min, $"waiting for {totalTimeMilliSeconds} msec");
                // Polls once a second, so a cancel is noticed within about a second. On cancel the
                // stopwatch is stopped and the loop breaks.
                while (m_lifRunTimeStopWatch.ElapsedMilliseconds < totalTimeMilliSeconds)
                {
                    Thread.Sleep(1000);
                    if (m_isLIFCalibrationCanceled)
                    {
                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                            Resources.LIF_Calibration_Canceled_By_User);
                        m_lifRunTimeStopWatch.Stop();
                        break;
                    }
                }

                // The loop only breaks on cancel. This check turns that break into a return,
                // raising the Idle status a second time.
                if (m_isLIFCalibrationCanceled)
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                        Resources.LIF_Calibration_Canceled_By_User);
                    return;
                }

                var channel = new CalibrationWizardDoc(m_lifDetectorChannel);
                // Sample limit = 60 × SeparateDuration, rounded by Convert.ToInt32. For example,
                // 2.5 gives 150 samples.
                var maxDataPoints = Convert.ToInt32(60d * lifCalibrationSettings.SeparateDuration);

                // The same list object as m_calibrationData, not a copy.
                var lifCalibrationData = m_calibrationData;
                if (lifCalibrationData.Any())
                {
                    var arrayOfFloat = new List<float>();

                    // With more samples than the limit, they are sorted by timeTick and the
                    // earliest maxDataPoints are kept. Otherwise all samples are used in the order
                    // collected. Only channels 1 and 2 add values; any other channel leaves the
                    // array empty.
                    if (m_calibrationData.Count > maxDataPoints)
                    {
                        Logger.LogInfo(DebugLevel.Min,
                            $"There are {m_calibrationData.Count} data points for Channel {m_lifDetectorChannel}, but only first {maxDataPoints} points would be used.");

                        switch (m_lifDetectorChannel)
                        {
                            case 1:
                                // Each raw count is divided by 2^21. The simulated range 268435456
                                // to 468435455 gives about 128.0 to 223.4.
                                arrayOfFloat.AddRange(m_calibrationData
                                    .OrderBy((d => d.timeTick))
                                    .Take(maxDataPoints)
                                    .Select(d => (float)(d.channel1 / m_powerFactor)).ToArray());
                                break;
                            case 2:
                                arrayOfFloat.AddRange(m_calibrationData
                                    .OrderBy((d => d.timeTick))
                                    .Take(maxDataPoints)
                                    .Select(d => (float)(d.channel2 / m_powerFactor)).ToArray());
                                break;
                        }

                    }
                    else
                    {
                        Logger.LogInfo(DebugLevel.Min,
                            $"There are {m_calibrationData.Count} data points for Channel {m_lifDetectorChannel}.");

                        switch (m_lifDetectorChannel)
                        {
                            case 1:
                                arrayOfFloat.AddRange(m_calibrationData.Select(d => (float)(d.channel1 / m_powerFactor)).ToArray());
                                break;
                            case 2:
                                arrayOfFloat.AddRange(m_calibrationData.Select(d => (float)(d.channel2 / m_powerFactor)).ToArray());
                                    break;
                        }
                    }

                    // Only when the document accepts the data are the capillary length, diameter
                    // and target RFU set for the channel and the buffer analysed for a step
                    // height.
                    if (channel.AppendDataEnlarged(arrayOfFloat.ToArray()))
                    {
                        channel.SetLength(m_lifDetectorChannel, lifCalibrationSettings.CapillaryLength);
                        channel.SetDiameter(m_lifDetectorChannel, lifCalibrationSettings.CapillaryInternalDiameter);
                        channel.SetTargetRFU(m_lifDetectorChannel, lifCalibrationSettings.TargetRFU);
                        var step = channel.AnalyzeDataBuffer();

                        Logger.LogInfo(DebugLevel.Min, $"nStepHeight = {step}");

                        // A step height below 30000 counts as no step found and fails the
                        // calibration with the step-not-found message.
                        if (step >= 30000)
                        {
                            var iChannel = channel.GetChannel();
                            var targetRFU = channel.GetTargetRFU(iChannel);

                            Logger.LogInfo(DebugLevel.Min, $"Target RFU = {targetRFU}");

                            // CCF = targetRFU × 100000 / step. For example, a target of 1000 and a
                            // step of 50000 give 2000.
                            m_calculatedCCF = (float)(targetRFU * 100000d / step);

                            channel.SetCalcCCF(iChannel, m_calculatedCCF);

                            Logger.LogInfo(DebugLevel.Min,
                                $"CCF value for channel {m_lifDetectorChannel} = {m_calculatedCCF}");

                            // The difference is the absolute change from the saved CCF of the same
                            // channel, times 100. A warning is attached above 20, that is a change
                            // over 0.2. For example, 1.0 against 1.25 gives 25 and a warning.
                            var diff = Math.Abs(((m_lifDetectorChannel == 1 ? m_currentChannel1CCF : m_currentChannel2CCF) - m_calculatedCCF)) * 100;

                            var message = $"{Resources.LIF_Calibration_Completed}{m_calculatedCCF}";
                            var warning = string.Empty;
                            if (diff > 20)
                            {
                                warning = $"{Resources.LIF_Calibration_CCF_Warning}";
                            }

                            ChangeLIFCalibrationStatus(LIFCalibrationStatus.CCFCalculated, message,
                                warning);

                            // Restore both
                            if (!SetCCFValueForChannel(1, m_currentChannel1CCF) ||
                                !SetCCFValueForChannel(2, m_currentChannel2CCF))
                            {
                                // Reached when a restore returns false. Because of the
                                // short-circuit ||, channel 2 is not attempted once channel 1
                                // fails. The status stays CCFCalculated either way.
                                Logger.LogError(DebugLevel.Min,
                                    $"Set CCF = {m_currentChannel1CCF} for Channel 1 and CCF = {m_currentChannel2CCF} for Channel 2 failed");
                            }
                        }
                        else
                        {
                            Logger.LogError(DebugLevel.Min,
                                $"Cannot calculate CCF, step height = {step} < 30000");
                            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                Resources.LIF_Calibration_Step_Not_Found);
                        }
                    }
                    else
                    {
                        Logger.LogError(DebugLevel.Min, "Saving data points failed");
                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                            Resources.LIF_Calibration_Failed);
                    }
                }
                else
                {
                    Logger.LogError(DebugLevel.Min, "There are no points collected");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                        Resources.LIF_Calibration_Failed);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Min, e.Message);
                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                throw;
            }
        }

        /// <summary>
        /// Clears the stop event, the counters and both queues so that no samples from an earlier
        /// run are served. It then starts the time program on its own thread and returns true
        /// without waiting for it.
        /// </summary>
        public bool StartRun()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            m_shouldStop.Reset();
            m_scanDataCountToCDS = 0;
            m_xgmDataCountToCDS = 0;

            lock (m_scanDataQueueLock)
            {
                m_scanDataQueue.Clear();
            }

            lock (m_xgmDataQueueLock)
            {
                m_xgmDataQueue.Clear();
            }

            m_timeProgramThread = new Thread(ExecuteTimeProgram) { Name = "Execute Time Program" };
            m_timeProgramThread.Start();

            return true;
        }

        /// The method ExecuteTimeProgram implements time program for instrument.
        private void ExecuteTimeProgram()
        {
            // Item data is read through its string form. Util.ReplaceDecimalPoint is applied
            // before parsing with the current culture, while GetIntValue parses the string without
            // that step.
            double GetDoubleValue(object itemData)
            {
                return Convert.ToDouble(Util.ReplaceDecimalPoint((itemData.ToString())),
                    CultureInfo.CurrentCulture);
            }

            int GetIntValue(object itemData)
            {
                return Convert.ToInt32(itemData.ToString(), CultureInfo.CurrentCulture);
            }

            // Reference time for the step Time waits. It is reset when an inject step actually
            // starts.
            var startTime = DateTime.Now;

            // Set by any of the duration items and used by the next inject, separate, rinse or
            // wait step, until another duration item replaces it. The inject step counts it in
            // seconds; the other steps count it in minutes.
            var duration = 0.0;

            SetSimulatedDeviceStatus(DeviceState.RunPrep);

            // RunPrep lasts 10 s. A stop during it reports Idle and ends without a ready signal or
            // any step.
            if (m_shouldStop.WaitOne(10_000))
            {
                SetSimulatedDeviceStatus(DeviceState.Idle);
                Logger.LogInfo(DebugLevel.Min, "end");
                return;
            }

            // During a Running calibration this signal also sets m_waitForReadyForInjectionEvent
            // through InvokeReadyForInjectionChanged.
            InvokeReadyForInjectionChanged(this, new ReadyForInjectionChangedEventHandlerArgs { IsReadyForInjection = true });
            
            foreach (var command in m_timeProgram)
            {
                switch (command.ItemId)
                {
                    // Setting items only store a value on Separate, Inject or Rinse. The matching
                    // GetState calls later pick the state reported while that phase runs.
                    case 38:
                        Separate.Voltage = GetDoubleValue(command.ItemData);
                        break;
                    case 39:
                        Separate.Current = GetDoubleValue(command.ItemData);
                        break;
                    case 40:
                        Separate.Power= GetDoubleValue(command.ItemData);
                        break;
                    case 37:
                        Separate.Pressure = GetDoubleValue(command.ItemData);
                        break;
                    case 35:
                        Separate.PressureOrVacuum = (PressureOrVacuum) GetIntValue(command.ItemData);
                        break;
                    case 26:
                        Inject.Voltage = GetDoubleValue(command.ItemData);
                        break;
                    case 25:
                        Inject.Pressure = GetDoubleValue(command.ItemData);
                        break;
                    case 23:
                        Inject.PressureOrVacuum = (PressureOrVacuum) GetIntValue(command.ItemData);
                        break;
                    case 15:
                        Rinse.Pressure = GetDoubleValue(command.ItemData);
                        break;
                    case 13:
                        Rinse.PressureOrVacuum = (PressureOrVacuum) GetIntValue(command.ItemData);
                        break;
                    // All four item ids set the shared duration for the next action step.
                    case 12:
                    case 21:
                    case 33:
                    case 223:
                        duration = GetDoubleValue(command.ItemData);
                        break;
                    

                    // Inject step: 3 s of ProgrammedWait, then a countdown of duration seconds,
                    // re-reported every 200 ms in minutes. The first value is duration × about
                    // 1/60; for example, 30 s gives 0.5.
                    case 28:
                        SetSimulatedDeviceStatus(DeviceState.ProgrammedWait);
                        if (m_shouldStop.WaitOne(3_000))
                        {
                            // This break leaves only the switch; the stop check after the switch
                            // then ends the foreach.
                            break;
                        }

                        startTime = DateTime.Now;

                        SetSimulatedDeviceStatus(Inject.GetState(), duration * 0.01666666753590107);
                        while (!m_shouldStop.WaitOne(0) && DateTime.Now < startTime.AddSeconds(duration))
                        {
                            var timeRemaining = startTime.AddSeconds(duration).Subtract(DateTime.Now).TotalMinutes;
                            SetSimulatedDeviceStatus(Inject.GetState(), timeRemaining);
                            Thread.Sleep(200);
                        }

                        break;
                    // Separate step: after the 3 s pause it waits until Time minutes past
                    // startTime (skipped when Time ≤ 0). It then starts a fill thread for duration
                    // minutes and counts down the same duration. For example, duration 10 gives
                    // the fill thread 19201 ticks.
                    case 42:
                        SetSimulatedDeviceStatus(DeviceState.ProgrammedWait);

                        if (m_shouldStop.WaitOne(3_000))
                        {
                            break;
                        }

                        while (!m_shouldStop.WaitOne(0) && (command.Time > 0 && DateTime.Now < startTime.AddMinutes(command.Time)))
                        {
                            Thread.Sleep(20);
                        }

                        // The field is replaced on each separate step, so Dispose joins only the
                        // latest fill thread.
                        m_fillDataThread = new Thread(FillDataQueues) { Name = "Fill Data Queues" };
                        m_fillDataThread.Start(duration);

                        var separateStartTime = DateTime.Now;

                        SetSimulatedDeviceStatus(Separate.GetState(), duration);
                        while (!m_shouldStop.WaitOne(0) && DateTime.Now < separateStartTime.AddMinutes(duration))
                        {
                            var timeRemaining = separateStartTime.AddMinutes(duration).Subtract(DateTime.Now).TotalMinutes;
                            SetSimulatedDeviceStatus(Separate.GetState(), timeRemaining);
                            Thread.Sleep(200);
                        }

                        break;
                    // Rinse step: same pause and Time wait as separate. The first status carries
                    // no remaining time, then it counts down duration minutes.
                    case 16:
                        SetSimulatedDeviceStatus(DeviceState.ProgrammedWait);

                        if (m_shouldStop.WaitOne(3_000))
                        {
                            break;
                        }

                        while (!m_shouldStop.WaitOne(0) && (command.Time > 0 && DateTime.Now < startTime.AddMinutes(command.Time)))
                        {
                            Thread.Sleep(20);
                        }

                        var rinseStartTime = DateTime.Now;

                        SetSimulatedDeviceStatus(Rinse.GetState());
                        while (!m_shouldStop.WaitOne(0) && DateTime.Now < rinseStartTime.AddMinutes(duration))
                        {
                            var timeRemaining = rinseStartTime.AddMinutes(duration).Subtract(DateTime.Now).TotalMinutes;
                            SetSimulatedDeviceStatus(Rinse.GetState(), timeRemaining);
                            Thread.Sleep(200);
                        }

                        break;
                    // Wait step: no 3 s pause. After the Time wait it reports ProgrammedWait and
                    // counts down duration minutes.
                    case 139:
                        while (!m_shouldStop.WaitOne(0) && (command.Time > 0 && DateTime.Now < startTime.AddMinutes(command.Time)))
                        {
                            Thread.Sleep(20);
                        }

                        var waitStartTime = DateTime.Now;

                        SetSimulatedDeviceStatus(DeviceState.ProgrammedWait);
                        while (!m_shouldStop.WaitOne(0) && DateTime.Now < waitStartTime.AddMinutes(duration))
                        {
                            var timeRemaining = waitStartTime.AddMinutes(duration).Subtract(DateTime.Now).TotalMinutes;
                            SetSimulatedDeviceStatus(DeviceState.ProgrammedWait, timeRemaining);
                            Thread.Sleep(200);
                        }
                        break;
                }

                // After every step a set stop event ends the program; otherwise the next step
                // runs.
                if (!m_shouldStop.WaitOne(0))
                {
                    continue;
                }

                Logger.LogWarning(DebugLevel.Min,
                    "Timeprogram stopped due to external trigger (abort or other).");
                break;
            }

            // During a Running calibration this Idle also sets m_finishedLIFMethodEvent through
            // InvokeStatusChanged.
            SetSimulatedDeviceStatus(DeviceState.Idle);
            Logger.LogInfo(DebugLevel.Min, "end");
        }

        /// <summary>
        /// No reset is simulated; the call is logged and reported as a success.
        /// </summary>
        public bool Reset()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            return true;
        }

        public ScanData LastRawSpectrum => m_lastRawSpectrum;

        /// <summary>
        /// Also decides whether FillDataQueues produces scan data. Assigning the current value
        /// changes nothing.
        /// </summary>
        public DetectorType SimulatorDetectorType
        {
            get => m_simulatorDetectorType;
            set
            {
                if (value == m_simulatorDetectorType)
                {
                    return;
                }

                m_simulatorDetectorType = value;
                var typeItem = m_itemValues?.Items.ItemCollection.Find(item => item.ID == 5001);
                if (typeItem is not null)
                {
                    // Item 5001 in the status items takes the enum's numeric value as a string and
                    // appears in the next StatusChanged payload.
                    typeItem.Value = Convert.ToInt32(m_simulatorDetectorType).ToString();
                }
            }
        }

        public InstrumentType SimulatorInstrumentType
        {
            get => m_simulatorInstrumentType;
            set
            {
                if (value == m_simulatorInstrumentType)
                {
                    return;
                }

                m_simulatorInstrumentType = value;
                var typeItem = m_itemValues?.Items.ItemCollection.Find(item => item.ID == 5000);
                if (typeItem is not null)
                {
                    // Item 5000 takes the instrument type's numeric value as a string, the same
                    // way item 5001 does for the detector type.
                    typeItem.Value = Convert.ToInt32(m_simulatorInstrumentType).ToString();
                }
            }
        }

        /// <summary>
        /// Loops watching the stop event end at their next check. A running ExecuteTimeProgram then
        /// reports Idle once more as it exits.
        /// </summary>
        public void AbortRun()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            m_shouldStop.Set();
            SetSimulatedDeviceStatus(DeviceState.Idle);
        }

        /// <summary>
        /// Stores the state, writes timeRemaining as a float into the Duration of item 71, and
        /// sends the whole item set as XML with a null sender. The default of 0 clears the
        /// remaining time on plain state changes. Exceptions are logged and rethrown to the caller.
        /// </summary>
        private void SetSimulatedDeviceStatus(DeviceState status, double timeRemaining = 0.0)
        {
            Logger.LogInfo(DebugLevel.Min, $"status={status}, timeRemaining={timeRemaining}");
            try
            {
                m_simulatedDeviceState = status;

                if (m_itemValues is not null)
                {
                    var item = m_itemValues.Items.ItemCollection.Find(item => item.ID == 71);
                    if (item is not null)
                    {
                        item.Duration = Convert.ToSingle(timeRemaining);
                    }
                    InvokeStatusChanged(null, new StatusChangedEventHandlerArgs { DeviceState = m_simulatedDeviceState, Status = Util.ToXML(m_itemValues) });
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Min, $"{ex}");
                throw;
            }
        }

        /// <summary>
        /// Never blocks. It returns true with the oldest queued sample; otherwise it returns false
        /// with an empty ScanData, and endOfData is true only if the fill thread has signalled its
        /// end since the last poll.
        /// </summary>
        public bool GetScanData(out bool endOfData, out ScanData data)
        {
            var returnValue = false;
            endOfData = false;
            data = new ScanData();

            try
            {
                lock (m_scanDataQueueLock)
                {
                    if (m_scanDataQueue.Count > 0)
                    {
                        data = m_scanDataQueue.Dequeue();
                        var availableDataCount = m_scanDataQueue.Count;
                        m_scanDataCountToCDS++;

                        Logger.Log(DebugLevel.Full,
                            "SCAN data count sent to OIP = " + m_scanDataCountToCDS);

                        Logger.Log(DebugLevel.Full,
                            "Available  SCAN data count  = " + availableDataCount);

                        returnValue = true;
                    }
                    else
                    {
                        // Polling the auto-reset event clears it, so a later empty poll reports
                        // false until the fill thread finishes again.
                        endOfData = m_endOfScanData.WaitOne(0);
                        if (endOfData)
                        {
                            Logger.LogInfo(DebugLevel.Min, "endOfData=True");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a false return.
                Logger.LogError(DebugLevel.Min, $"{ex}");
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Same polling as GetScanData, with the data and end flag in the opposite parameter order.
        /// </summary>
        public bool GetXgmData(out XgmData data, out bool endOfData)
        {
            var ret = false;
            endOfData = false;
            data = new XgmData();

            try
            {
                lock (m_xgmDataQueueLock)
                {
                    if (m_xgmDataQueue.Count > 0)
                    {
                        data = m_xgmDataQueue.Dequeue();
                        // During a Running calibration each dequeued sample also goes into
                        // m_calibrationData. Whichever caller drains the queue, including
                        // SimulateDriverRun's polling, supplies the calibration data.
                        if (m_lifCalibrationStatus == LIFCalibrationStatus.Running)
                        {
                            Logger.LogInfo(DebugLevel.Min,
                                m_lifDetectorChannel == 1
                                    ? $"{data.timeTick} - {data.channel1}"
                                    : $"{data.timeTick} - {data.channel2}");
                            m_calibrationData.Add(data);
                        }

                        var availableDataCount = m_xgmDataQueue.Count;
                        m_xgmDataCountToCDS++;

                        Logger.Log(DebugLevel.Full,
                            "XGMData count sent to OIP = " + m_xgmDataCountToCDS);

                        Logger.Log(DebugLevel.Full,
                            "Available  XGMData count = " + availableDataCount);

                        ret = true;
                    }
                    else
                    {
                        endOfData = m_endOfXGMData.WaitOne(0);
                        if (endOfData)
                        {
                            Logger.LogInfo(DebugLevel.Min, "endOfData=True");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.Min, $"{ex}");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Clears the PDA raw flag only; the fill and time-program threads are not touched.
        /// </summary>
        public void StopDataCollection()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            m_isCollectingPDARawData = false;
        }

        /// <summary>
        /// The accept flag is ignored. The status returns to Idle, which the start check in
        /// SendDirectCommand needs after a CCFCalculated result.
        /// </summary>
        public bool ManageCCFValue(bool accept)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle, string.Empty);
            return true;
        }

        public bool IsConnected { get; private set; }
        public DeviceState DeviceState => m_simulatedDeviceState;
        public bool IsCollectingPDARawData => m_isCollectingPDARawData;

        #endregion

        #region private methods

        /// <summary>
        /// Subscribers are notified first. Then a true ready flag during a Running calibration
        /// releases the trigger thread.
        /// </summary>
        private void InvokeReadyForInjectionChanged(object sender, ReadyForInjectionChangedEventHandlerArgs e)
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);
            ReadyForInjectionChanged?.Invoke(sender, e);
            if (m_lifCalibrationStatus == LIFCalibrationStatus.Running && e.IsReadyForInjection)
            {
                m_waitForReadyForInjectionEvent.Set();
            }
        }

        /// <summary>
        /// Subscribers are notified first. Then an Idle state during a Running calibration sets the
        /// finished event.
        /// </summary>
        private void InvokeStatusChanged(object sender, StatusChangedEventHandlerArgs e)
        {
            Logger.LogInfo(DebugLevel.Min, $"deviceState={e.DeviceState}");
            StatusChanged?.Invoke(sender, e);
            if (m_lifCalibrationStatus == LIFCalibrationStatus.Running &&
                e.DeviceState == DeviceState.Idle)
            {
                m_finishedLIFMethodEvent.Set();
            }
        }

        /// <summary>
        /// Instrument side of a calibration: 30 s in three 10 s sleeps, 30 s of RunPrep, then Run
        /// with a ready signal, 50 s more, and 30 one-second polls of the XGM queue before Idle,
        /// about 140 s in all. Each cancel check returns early.
        /// </summary>
        private void SimulateDriverRun()
        {
            Logger.LogInfo(DebugLevel.Min, string.Empty);

            for (var i = 3; i != 0; --i)
            {
                Thread.Sleep(10000);
                if (m_isLIFCalibrationCanceled)
                {
                    return;
                }
            }

            // Checked cancels before this point return without any status change.
            SetSimulatedDeviceStatus(DeviceState.RunPrep);

            Thread.Sleep(30000);
            if (m_isLIFCalibrationCanceled)
            {
                return;
            }

            SetSimulatedDeviceStatus(DeviceState.Run);
            InvokeReadyForInjectionChanged(null, new ReadyForInjectionChangedEventHandlerArgs { IsReadyForInjection = true });

            for (var i = 5; i != 0; --i)
            {
                Thread.Sleep(10000);
                if (m_isLIFCalibrationCanceled)
                {
                    SetSimulatedDeviceStatus(DeviceState.Idle);
                    return;
                }
            }

            // Each poll takes at most one sample from the XGM queue. While the calibration is
            // Running, that sample goes into m_calibrationData as well.
            var iRetry = 30;
            while (iRetry != 0)
            {
                GetXgmData(out _, out _);

                --iRetry;

                Thread.Sleep(1000);
                if (!m_isLIFCalibrationCanceled)
                {
                    continue;
                }

                SetSimulatedDeviceStatus(DeviceState.Idle);
                return;
            }

            SetSimulatedDeviceStatus(DeviceState.Idle);
        }

        /// <summary>
        /// Random.Next excludes the upper bound. Each channel value lies in 268435456 to 468435455,
        /// and voltage in −100 to 99, with the other fields similar. It returns true for every
        /// call.
        /// </summary>
        private bool GetSimulatedXGMData(out XgmData data, int timeTick)
        {
            Logger.LogInfo(DebugLevel.Full, string.Empty);

            var channel1 = m_random.Next(268435456, 468435456);
            var channel2 = m_random.Next(268435456, 468435456);
            var channel3 = m_random.Next(268435456, 468435456);
            var channelPeak = m_random.Next(268435456, 468435456);
            var channelReference = m_random.Next(268435456, 468435456);
            var voltage = m_random.Next(-100, 100);
            var current = m_random.Next(10, 100);
            var capillaryTemperature = m_random.Next(20, 25);
            var garageTemperature = m_random.Next(22, 27);
            var pressure = m_random.Next(10, 100);

            data = new XgmData
            {
                timeTick = timeTick,
                channel1 = channel1,
                channel2 = channel2,
                channel3 = channel3,
                channelPeak = channelPeak,
                channelReference = channelReference,
                voltage = voltage,
                current = current,
                capillaryTemperature = capillaryTemperature,
                garageTemperature = garageTemperature,
                pressure = pressure
            };

            return true;
        }

        /// <summary>
        /// The header fields are fixed values and 256 diode readings are drawn from −380000 to
        /// 379999. It returns true for every call.
        /// </summary>
        private bool GetSimulatedScanData(out ScanData data, int timeTick)
        {
            Logger.LogInfo(DebugLevel.Full, string.Empty);

            data = new ScanData
            {
                timeTick = timeTick,
                info = 88,
                scanFrom = 190,
                scanTo = 600,
                scanInterval = 2,
                diode = new int[256]
            };

            for (var i = 0; i < data.diode.Length; i++)
            {
                data.diode[i] = m_random.Next(-380000, 380000);
            }

            return true;
        }

        /// <summary>
        /// Every calibration status change goes through here, so GetXgmData, the two invoke helpers
        /// and the start check all see the current status. The event carries a null sender and a
        /// warning only when one is passed.
        /// </summary>
        private void ChangeLIFCalibrationStatus(LIFCalibrationStatus status, string msg, string warning = null)
        {
            Logger.LogInfo(DebugLevel.Min, $"{status} , {msg}");
            m_lifCalibrationStatus = status;
            m_infoMessageLIFCalibration = msg;

            LIFCalibrationStatusChanged?.Invoke(null, new LIFCalibrationEventHandlerArgs
            {
                Status = m_lifCalibrationStatus, Message = m_infoMessageLIFCalibration, Warning = warning
            });
        }

        #endregion
    }
}
