using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using TORSANO.PA800PlusResources.Properties;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// Communication layer class
    /// </summary>
    internal class CommunicationLayer : ICommunicationLayer
    {
        #region Data Members

        /// <summary>
        /// m_pa800PlusDriver
        /// </summary>
        private readonly FENLETIA m_pa800PlusDriver;

        /// <summary>
        /// m_isLIFCalibrationCanceled
        /// </summary>
        private bool m_isLIFCalibrationCanceled;

        /// <summary>
        /// m_lifCalibrationStatus
        /// </summary>
        private LIFCalibrationStatus m_lifCalibrationStatus;

        /// <summary>
        /// m_triggerLIFMethodThread
        /// </summary>
        private Thread m_triggerLIFMethodThread;

        /// <summary>
        /// m_dataCollectThread
        /// </summary>
        private Thread m_dataCollectThread;

        /// <summary>
        /// m_waitForReadyForInjectionEvent
        /// </summary>
        private readonly ManualResetEvent m_waitForReadyForInjectionEvent = new ManualResetEvent(false);

        /// <summary>
        /// m_finishedLIFMethodEvent
        /// </summary>
        private readonly ManualResetEvent m_finishedLIFMethodEvent = new ManualResetEvent(false);

        /// <summary>
        /// m_calibrationData
        /// </summary>
        private readonly List<XgmData> m_calibrationData = new List<XgmData>();

        /// <summary>
        /// m_lifDetectorChannel
        /// </summary>
        private int m_lifDetectorChannel = INIT_DETECTOR_CHANNEL;

        /// <summary>
        /// m_CCF calculated
        /// </summary>
        private float m_calculatedCCF = INITIAL_REF_CCF;

        /// <summary>
        /// m_current Channel 1 CCF
        /// </summary>
        private float m_currentChannel1CCF = INITIAL_REF_CCF;

        /// <summary>
        /// Initial CCF
        /// </summary>
        internal const float INITIAL_REF_CCF = 1f;

        /// <summary>
        /// Initial detector channel
        /// </summary>
        internal const int INIT_DETECTOR_CHANNEL = 1;

        /// <summary>
        /// CCF Lower warning limit
        /// </summary>
        internal const int CCF_WARNING_LOWER_LIMIT = 20; //%

        /// <summary>
        /// m_current Channel 2 CCF
        /// </summary>
        private float m_currentChannel2CCF = INITIAL_REF_CCF;

        /// <summary>
        /// m_infoMessageLIFCalibration
        /// </summary>
        private string m_infoMessageLIFCalibration;

        /// <summary>
        /// The power factor
        /// </summary>
        private readonly double m_powerFactor = Math.Pow(2, 21);

        /// <summary>
        /// m_currentDeviceState
        /// </summary>
        private DeviceState m_currentDeviceState;

        /// <summary>
        /// m_firstRinseEventIsTriggered
        /// </summary>
        private bool m_firstRinseEventIsTriggered;

        /// <summary>
        /// Wait for Ready timeout in milliseconds
        /// </summary>
        private const int WaitForReadyTimeoutMs = 120000;

        #endregion Data Members

        #region Events

        /// <summary>
        /// Occurs when [service message].
        /// </summary>
        public event ServiceMessageEventHandler ServiceMessage;

        /// <summary>
        /// Occurs when [error raised].
        /// </summary>
        public event ErrorRaisedEventHandler ErrorRaised;

        /// <summary>
        /// Occurs when [data error raised].
        /// </summary>
        public event DataErrorRaisedEventHandler DataErrorRaised;

        /// <summary>
        /// Occurs when [ready for injection changed].
        /// </summary>
        public event ReadyForInjectionChangedEventHandler ReadyForInjectionChanged;

        /// <summary>
        /// Occurs when [status changed].
        /// </summary>
        public event StatusChangedEventHandler StatusChanged;

        /// <summary>
        /// Occurs when [LIF calibration status changed].
        /// </summary>
        public event LIFCalibrationStatusEventHandler LIFCalibrationStatusChanged;

        #endregion Events

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CommunicationLayer"/> class.
        /// </summary>
        public CommunicationLayer()
        {
            Logger.Log();
            m_pa800PlusDriver = new FENLETIA();
            m_pa800PlusDriver.ServiceMessage += Pa800PlusDriver_ServiceMessage;
            m_pa800PlusDriver.ErrorRaised += Pa800PlusDriver_ErrorRaised;
            m_pa800PlusDriver.DataErrorRaised += Pa800PlusDriver_DataErrorRaised;
            m_pa800PlusDriver.StatusChanged += Pa800PlusDriver_StatusChanged;
            m_pa800PlusDriver.ReadyForInjectionChanged += Pa800PlusDriver_ReadyForInjectionChanged;
            m_lifCalibrationStatus = LIFCalibrationStatus.Idle;
            m_infoMessageLIFCalibration = string.Empty;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Auto zeroes this instance.
        /// </summary>
        /// <returns></returns>
        public bool AutoZero()
        {
            return m_pa800PlusDriver.AutoZero();
        }

        /// <summary>
        /// Connects the specified address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="itemsToInitialize">The items to initialize.</param>
        /// <param name="permanentFailure">if set to <c>true</c> [permanent failure].</param>
        /// <returns></returns>
        public bool Connect(int address, List<long> itemsToInitialize, out bool permanentFailure)
        {
            return m_pa800PlusDriver.Connect(address, itemsToInitialize, out permanentFailure);
        }

        /// <summary>
        /// Collects the PDA raw data.
        /// </summary>
        /// <param name="scanRate">The scan rate.</param>
        /// <returns></returns>
        public bool CollectPDARaw(int scanRate)
        {
            return m_pa800PlusDriver.CollectPDARaw(scanRate);
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        public void Disconnect()
        {
            m_pa800PlusDriver.Disconnect();
        }

        /// <summary>
        /// Gets the item.
        /// </summary>
        /// <param name="itemId">The item identifier.</param>
        /// <returns></returns>
        public object GetItem(int itemId)
        {
            return m_pa800PlusDriver.GetItem(itemId);
        }

        /// <summary>
        /// Sends the direct command.
        /// </summary>
        /// <param name="commandId">The <see cref="long"/>value of the command id.</param>
        /// <param name="extraData">The extra data.</param>
        /// <returns></returns>
        public bool SendDirectCommand(long commandId, object extraData)
        {
            // Calibration starts only from NONE or FAILED, so a second start while RUNNING or
            // COMPLETED falls through and returns false. Any other command id with extra data is
            // not forwarded to the driver and also returns false.
            if (commandId == (long)CommandType.StartLifCalibration &&
                (m_lifCalibrationStatus == LIFCalibrationStatus.Idle ||
                 m_lifCalibrationStatus == LIFCalibrationStatus.Failed))
            {
                // A payload that is not a LIFCalibrationMethod, including null, leaves the status
                // unchanged and returns false.
                var lIfCalibrationMethod = extraData as LIFCalibrationMethod;

                if (lIfCalibrationMethod != null)
                {
                    // The channel is stored before the thread starts because the data collection
                    // thread and ManageCCFValue read this field rather than the method object.
                    m_lifDetectorChannel = lIfCalibrationMethod.DetectorChannel;

                    // Both channel factors are read before anything is changed, because every
                    // restore path (cancel, failure, completion, reject) writes these saved values
                    // back. Parse throws if the item comes back null or as non-numeric text, and
                    // that exception reaches the caller.
                    m_currentChannel1CCF = float.Parse(GetItem((int)Constants.LIFChannel1CCFItemId).ToString(), CultureInfo.InvariantCulture);
                    m_currentChannel2CCF = float.Parse(GetItem((int)Constants.LIFChannel2CCFItemId).ToString(), CultureInfo.InvariantCulture);
                    Logger.LogInfo(DebugLevel.GENERAL,
                        $"Current CCF Channel 1 {m_currentChannel1CCF}, Channel 2 {m_currentChannel2CCF}");

                    // The non-short-circuit & makes sure both channels are written even when the
                    // first write fails, so one channel is not left at the reference factor
                    // without the other being attempted.
                    if (SetCCFValueForChannel(1, INITIAL_REF_CCF) &
                        SetCCFValueForChannel(2, INITIAL_REF_CCF))
                    {
                        Logger.LogInfo(DebugLevel.GENERAL, "LIF Calibration Process started");
                        Logger.LogInfo(DebugLevel.GENERAL, lIfCalibrationMethod.GetParametersSummary());
                        // These flags are reset only after the CCF writes succeed, so a failed
                        // start leaves the previous cancel and rinse flags as they were.
                        m_isLIFCalibrationCanceled = false;
                        m_firstRinseEventIsTriggered = false;
                        // The status must be RUNNING before the events are reset and the thread
                        // starts. GetXgmData and the ready and status handlers only act while the
                        // status is RUNNING, so samples or a ready signal that arrive early are
                        // ignored.
                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.Running,
                            Resources.LIF_Calibration_Loading_Method);

                        // Samples from an earlier run are dropped so the step analysis only sees
                        // this run's signal.
                        lock (m_calibrationData) m_calibrationData.Clear();
                        // The events are manual-reset and may still be signaled from a previous
                        // run or cancel. Without the reset, the waits in the worker threads would
                        // return at once.
                        m_waitForReadyForInjectionEvent.Reset();
                        m_finishedLIFMethodEvent.Reset();

                        m_triggerLIFMethodThread = new Thread(TriggerInstrumentMethod);
                        // The method runs on its own thread because the ready-for-injection wait
                        // can block for up to WaitForReadyTimeoutMs.
                        m_triggerLIFMethodThread.Start(lIfCalibrationMethod);
                        return true;
                    }

                    Logger.LogError(DebugLevel.GENERAL, "Set CCF = 1 for channels failed");
                    // A channel that took the reference factor gets its saved factor back.
                    SetCCFValueForChannel(1, m_currentChannel1CCF);
                    SetCCFValueForChannel(2, m_currentChannel2CCF);
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the CCF value for channel.
        /// </summary>
        /// <param name="channel">The detector channel</param>
        /// <param name="value">The CCF value.</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private bool SetCCFValueForChannel(int channel, float value)
        {
            bool status;
            try
            {
                // Any channel number other than 1 writes channel 2.
                status = channel == 1
                    ? m_pa800PlusDriver.SetItem(Constants.LIFChannel1CCFItemId, value)
                    : m_pa800PlusDriver.SetItem(Constants.LIFChannel2CCFItemId, value);
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.GENERAL, ex.Message ?? "");
                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
                // The status is set to FAILED before the exception is rethrown, so listeners hear
                // about the failure even though the caller gets the exception.
                throw;
            }

            if (status)
            {
                Logger.LogInfo(DebugLevel.GENERAL, $"CCF value {value} for channel {channel} is saved successfully in the instrument");
            }
            return status;
        }

        /// <summary>
        /// Triggers the instrument method.
        /// </summary>
        /// <param name="data">The data.</param>
        private void TriggerInstrumentMethod(Object data)
        {
            Logger.LogInfo(DebugLevel.GENERAL);
            // This stays true on every path except a successful StartRun. From that point the data
            // collection thread owns restoring the factors.
            bool ccfChanged = true;
            try
            {
                var lIfCalibrationMethod = data as LIFCalibrationMethod;
                if (lIfCalibrationMethod != null)
                {
                    if (m_pa800PlusDriver.SetTimeProgram(
                        new List<TimeProgramStep>(lIfCalibrationMethod.GetLIFCalibrationStepsAlternative())))
                    {
                        if (!m_isLIFCalibrationCanceled)
                        {
                            //Wait for ReadyForInjection == true
                            Logger.LogInfo(DebugLevel.GENERAL, "wait for ReadyForInjectionEvent");
                            // This waits up to 120000 ms (2 minutes) for the
                            // ReadyForInjectionChanged handler or StopLIFCalibration to signal. A
                            // cancel also sets the event, which is why the cancel flag is checked
                            // again right after the wait returns.
                            if (m_waitForReadyForInjectionEvent.WaitOne(WaitForReadyTimeoutMs))
                            {
                                if (!m_isLIFCalibrationCanceled)
                                {
                                    var status = m_pa800PlusDriver.StartRun();
                                    if (status)
                                    {
                                        Logger.LogInfo(DebugLevel.GENERAL, "Run started");
                                        m_dataCollectThread = new Thread(CalculateLIFCalibrationCCFThread);
                                        m_dataCollectThread.Start(lIfCalibrationMethod);
                                        ccfChanged = false;
                                    }
                                    else
                                    {
                                        Logger.LogError(DebugLevel.GENERAL, "failed to start run");
                                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                            Resources.LIF_Calibration_Failed);
                                    }
                                }
                                else
                                {
                                    // Cancellation is reported as NONE, not FAILED, so a new
                                    // calibration can be started straight away.
                                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                                        Resources.LIF_Calibration_Canceled_By_User);
                                }
                            }
                            else
                            {
                                Logger.LogError(DebugLevel.GENERAL,
                                    $"Timed-out in Trigger process after {WaitForReadyTimeoutMs} msec");
                                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                    Resources.LIF_Calibration_Failed);
                            }
                        }
                        else
                        {
                            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                                Resources.LIF_Calibration_Canceled_By_User);
                        }
                    }
                    else
                    {
                        Logger.LogError(DebugLevel.GENERAL, "set time program failed");
                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                            Resources.LIF_Calibration_Failed);
                    }
                }
                else
                {
                    Logger.LogError(DebugLevel.GENERAL, "settings is not correct");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                        Resources.LIF_Calibration_Failed);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.GENERAL, ex.Message ?? "");
                // Not rethrown: this is a worker thread with no handler above it. Listeners hear of
                // the failure through the FAILED status.
                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
            }
            finally
            {
                // Restore CCF value to original
                if (ccfChanged && (!m_isLIFCalibrationCanceled))
                {
                    // When cancelled, this restore is skipped because StopLIFCalibration already
                    // writes the saved factors back. The short-circuit || means that if channel 1
                    // fails, channel 2 is not written here.
                    if (!SetCCFValueForChannel(1, m_currentChannel1CCF) ||
                        !SetCCFValueForChannel(2, m_currentChannel2CCF))
                    {
                        // This log text says the reference value of 1, but the values being
                        // written are the saved original factors.
                        Logger.LogError(DebugLevel.GENERAL, "Set CCF = 1 for channels failed");
                    }
                }
            }
        }

        /// <summary>
        /// Calculates the LIF calibration CCF thread.
        /// </summary>
        /// <param name="settings">The <see cref="LIFCalibrationMethod"/> settings.</param>
        private void CalculateLIFCalibrationCCFThread(Object settings)
        {
            Logger.LogInfo(DebugLevel.GENERAL);
            var lIfCalibrationMethod = (LIFCalibrationMethod)settings;
            // total run time + wait for ready (120s)
            var methodRunTime = (int)Math.Round(lIfCalibrationMethod.TotalRunTime * 60000) + WaitForReadyTimeoutMs;
            var ts = TimeSpan.FromMilliseconds(methodRunTime);
            try
            {
                if (!m_isLIFCalibrationCanceled)
                {
                    // Wait for LIF main method to be finished
                    Logger.LogInfo(DebugLevel.GENERAL,
                        $"Start waiting for ({ts.Minutes}m:{ts.Seconds}s:{ts.Milliseconds}ms)");
                    // Three things end this wait: end of data in GetXgmData, the second
                    // ERROR_ABORT to ERROR transition, or StopLIFCalibration. Both cancel and
                    // timeout return here, and the cancel flag tells them apart.
                    if (m_finishedLIFMethodEvent.WaitOne(methodRunTime))
                    {
                        Logger.LogInfo(DebugLevel.GENERAL,
                            $"Finished waiting for ({ts.Minutes}m:{ts.Seconds}s:{ts.Milliseconds}ms)");
                        if (!m_isLIFCalibrationCanceled)
                        {
                            // Analyze the collected data
                            var calibrationWizard = new CalibrationWizardDoc(m_lifDetectorChannel);
                            // The 120.0 factor is taken to be samples per unit of
                            // SeparateDuration, so a duration of 2.5 asks for 300 points.
                            // Convert.ToInt32 rounds half to even.
                            var dataPointsNeeded =
                                Convert.ToInt32(120.0 *
                                                lIfCalibrationMethod.SeparateDuration);

                            // m_calibrationData is filled by GetXgmData on whichever thread calls
                            // it, maybe still now; the analysis reads a copy taken under its lock.
                            List<XgmData> calibrationData;
                            lock (m_calibrationData) calibrationData = m_calibrationData.ToList();
                            if (calibrationData.Any())
                            {
                                var rawData = new List<float>();
                                // Only the earliest points by timeTick are kept when there are too
                                // many, so the analysis window starts at the beginning of the run.
                                // The shorter branch keeps the order in which the samples arrived.
                                if (calibrationData.Count > dataPointsNeeded)
                                {
                                    Logger.LogInfo(DebugLevel.GENERAL,
                                        $"There are {calibrationData.Count} data points for Channel {m_lifDetectorChannel}, but only first ({dataPointsNeeded}) points would be used.");
                                    // A channel other than 1 or 2 leaves rawData empty, and the
                                    // wizard is then given an empty array.
                                    if (m_lifDetectorChannel == 1)
                                    {
                                        // Raw channel counts are divided by 2^21 (2097152), so for
                                        // example a count of 4194304 becomes 2.0.
                                        rawData.AddRange(calibrationData.OrderBy(d => d.timeTick)
                                            .Take(dataPointsNeeded)
                                            .Select(d => (float)(d.channel1 / m_powerFactor))
                                            .ToArray());
                                    }
                                    else if (m_lifDetectorChannel == 2)
                                    {
                                        rawData.AddRange(calibrationData.OrderBy(d => d.timeTick)
                                            .Take(dataPointsNeeded)
                                            .Select(d => (float)(d.channel2 / m_powerFactor))
                                            .ToArray());
                                    }
                                }
                                else
                                {
                                    Logger.LogInfo(DebugLevel.GENERAL,
                                        $"There are ({calibrationData.Count}) data points for Channel {m_lifDetectorChannel}.");
                                    if (m_lifDetectorChannel == 1)
                                    {
                                        rawData.AddRange(calibrationData.Select(d => (float)(d.channel1 / m_powerFactor)).ToArray());
                                    }
                                    else if (m_lifDetectorChannel == 2)
                                    {
                                        rawData.AddRange(calibrationData.Select(d => (float)(d.channel2 / m_powerFactor)).ToArray());
                                    }
                                }

                                if (calibrationWizard.AppendDataEnlarged(rawData.ToArray()))
                                {
                                    calibrationWizard.SetLength(m_lifDetectorChannel,
                                        lIfCalibrationMethod.CapillaryLength);
                                    calibrationWizard.SetDiameter(m_lifDetectorChannel,
                                        lIfCalibrationMethod.CapillaryInternalDiameter);
                                    calibrationWizard.SetTargetRFU(m_lifDetectorChannel,
                                        lIfCalibrationMethod.TargetRFU);

                                    var nStepHeight = calibrationWizard.AnalyzeDataBuffer();
                                    Logger.LogInfo(DebugLevel.GENERAL,
                                        $"nStepHeight = {nStepHeight}");
                                    // Steps below 30000 are rejected so the division below can
                                    // never be by zero or by a small, noisy height.
                                    if (nStepHeight >= 30000)
                                    {
                                        var nChannel = calibrationWizard.GetChannel();
                                        var nTargetRFU =
                                            calibrationWizard
                                                .GetTargetRFU(
                                                    nChannel);
                                        Logger.LogInfo(DebugLevel.GENERAL,
                                            $"Target RFU = {nTargetRFU}");

                                        // For example, a target RFU of 15 and a step height of
                                        // 50000 give 15 * 100000 / 50000 = 30.
                                        var calculatedCcf = (float)((nTargetRFU * 100000.0) / nStepHeight);
                                        m_calculatedCCF = calculatedCcf;
                                        calibrationWizard.SetCalcCCF(
                                            nChannel,
                                            m_calculatedCCF);
                                        Logger.LogInfo(DebugLevel.GENERAL,
                                            $"CCF value for channel { m_lifDetectorChannel} = {m_calculatedCCF}");
                                        // Set error/warning message, if any
                                        var diffCCF = Math.Abs(m_lifDetectorChannel == 1
                                                ? m_currentChannel1CCF - m_calculatedCCF
                                                : m_currentChannel2CCF - m_calculatedCCF) * 100;
                                        var completedMsg = Resources.LIF_Calibration_Completed + m_calculatedCCF;
                                        var warningMsg = string.Empty;
                                        if (diffCCF > CCF_WARNING_LOWER_LIMIT)
                                        {
                                            warningMsg = Resources.LIF_Calibration_CCF_Warning;
                                        }

                                        // COMPLETED is set before the restore. This means the
                                        // finally block below skips its own restore, and the
                                        // instrument keeps the original factors until the user
                                        // accepts or rejects.
                                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.CCFCalculated, completedMsg,
                                            warningMsg);

                                        // Restore original CCF values
                                        if (!SetCCFValueForChannel(1, m_currentChannel1CCF) ||
                                            !SetCCFValueForChannel(2, m_currentChannel2CCF))
                                        {
                                            Logger.LogError(DebugLevel.GENERAL, $"Set CCF = {m_currentChannel1CCF} for Channel 1 and CCF = {m_currentChannel2CCF} for Channel 2 failed");
                                        }
                                    }
                                    else
                                    {
                                        Logger.LogError(DebugLevel.GENERAL,
                                            $"Cannot calculate CCF, step height = {nStepHeight} < 30000");
                                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                            Resources.LIF_Calibration_Step_Not_Found);
                                    }
                                }
                                else
                                {
                                    Logger.LogError(DebugLevel.GENERAL,
                                        "Saving data points failed");
                                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                        Resources.LIF_Calibration_Failed);
                                }
                            }
                            else
                            {
                                Logger.LogError(DebugLevel.GENERAL,
                                    "No data points are collected");
                                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                    Resources.LIF_Calibration_Failed);
                            }
                        }
                        else
                        {
                            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                                Resources.LIF_Calibration_Canceled_By_User);
                        }
                    }
                    else
                    {
                        if (m_isLIFCalibrationCanceled)
                        {
                            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                                Resources.LIF_Calibration_Canceled_By_User);
                        }
                        else
                        {
                            Logger.LogError(DebugLevel.GENERAL,
                                $"Timed-out in Calculate LIF CalibrationCCF process after {methodRunTime} msec");
                            ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                    Resources.LIF_Calibration_Failed);
                        }
                    }
                }
                else
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle,
                        Resources.LIF_Calibration_Canceled_By_User);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(DebugLevel.GENERAL, ex.Message ?? "");
                ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed, Resources.LIF_Calibration_Failed);
            }
            finally
            {
                // On any path other than COMPLETED, including exceptions, the original factors are
                // written back. The non-short-circuit | makes sure both channels are attempted.
                if (m_lifCalibrationStatus != LIFCalibrationStatus.CCFCalculated)
                {
                    if (!SetCCFValueForChannel(1, m_currentChannel1CCF) |
                        !SetCCFValueForChannel(2, m_currentChannel2CCF))
                    {
                        ChangeLIFCalibrationStatus(LIFCalibrationStatus.Failed,
                                    Resources.LIF_Calibration_Failed);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the time program.
        /// </summary>
        /// <param name="timeProgramSteps">The time program steps collection.</param>
        /// <returns></returns>
        public bool SetTimeProgram(List<TimeProgramStep> timeProgramSteps)
        {
            return m_pa800PlusDriver.SetTimeProgram(timeProgramSteps);
        }

        /// <summary>
        /// Sets the desired itemId's value to equal the itemData property
        /// </summary>
        /// <param name="itemId">The item identifier.</param>
        /// <param name="itemData">The item data.</param>
        /// <returns></returns>
        public bool SetItem(long itemId, object itemData)
        {
            return m_pa800PlusDriver.SetItem(itemId, itemData);
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose()
        {
            m_pa800PlusDriver.Dispose();
            m_waitForReadyForInjectionEvent.Close();
            m_finishedLIFMethodEvent.Close();
        }

        /// <summary>
        /// Sends the direct command.
        /// </summary>
        /// <param name="commandId">The command identifier.</param>
        /// <returns></returns>
        public bool SendDirectCommand(long commandId)
        {
            // Cancel is intercepted only while a calibration is in a non-NONE state. Otherwise the
            // command id goes straight to the driver.
            if (commandId == (long)CommandType.StopLifCalibration && m_lifCalibrationStatus != LIFCalibrationStatus.Idle)
            {
                return StopLIFCalibration(true);
            }

            return m_pa800PlusDriver.SendDirectCommand(commandId);
        }

        /// <summary>
        /// Stops the LIF calibration.
        /// </summary>
        /// <param name="userCanceled"></param>
        /// <param name="serviceMessage"></param>
        /// <returns></returns>
        private bool StopLIFCalibration(bool userCanceled, string serviceMessage = "")
        {
            Logger.LogInfo(DebugLevel.GENERAL);
            var status = false;
            // The flag is set before the events are signaled so that the waiting threads see the
            // cancel when they wake.
            m_isLIFCalibrationCanceled = true;
            // An event is signaled only if its thread is blocked right now. A thread that has not
            // reached its wait yet relies on the cancel flag checks it makes before waiting.
            if (m_triggerLIFMethodThread != null && m_triggerLIFMethodThread.IsAlive && m_triggerLIFMethodThread.ThreadState == ThreadState.WaitSleepJoin)
            {
                Logger.LogInfo(DebugLevel.GENERAL, "Set waitForReadyForInjectionEvent event");
                m_waitForReadyForInjectionEvent.Set();
            }

            if (m_dataCollectThread != null && m_dataCollectThread.IsAlive && m_dataCollectThread.ThreadState == ThreadState.WaitSleepJoin)
            {
                Logger.LogInfo(DebugLevel.GENERAL, "Set finishedLIFMethodEvent event");
                m_finishedLIFMethodEvent.Set();
            }
            Logger.LogInfo(DebugLevel.GENERAL, userCanceled ? "Canceled by the user" : "Canceled due to the error: " + serviceMessage);
            // A user cancel reports NONE; a cancel caused by an instrument error reports FAILED.
            // Either way a restart through SendDirectCommand is allowed.
            ChangeLIFCalibrationStatus(userCanceled ? LIFCalibrationStatus.Idle : LIFCalibrationStatus.Failed,
                userCanceled
                    ? Resources.LIF_Calibration_Canceled_By_User
                    : Resources.LIF_Calibration_Failed);
            // The run is aborted even if no run was started, for example during the ready wait.
            m_pa800PlusDriver.AbortRun();
            //Restore original CCF values
            if (!SetCCFValueForChannel(1, m_currentChannel1CCF) ||
                !SetCCFValueForChannel(2, m_currentChannel2CCF))
            {
                Logger.LogError(DebugLevel.GENERAL,
                    $"Set CCF = {m_currentChannel1CCF} for Channel 1 and CCF = {m_currentChannel2CCF} for Channel 2 failed");
            }
            else
            {
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Monitors the baseline.
        /// </summary>
        /// <returns></returns>
        public bool MonitorBaseline()
        {
            return m_pa800PlusDriver.MonitorBaseline();
        }

        /// <summary>
        /// Starts the run.
        /// </summary>
        /// <returns></returns>
        public bool StartRun()
        {
            return m_pa800PlusDriver.StartRun();
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        /// <returns></returns>
        public bool Reset()
        {
            return m_pa800PlusDriver.Reset();
        }

        /// <summary>
        /// Gets the last raw spectrum.
        /// </summary>
        /// <value>The last raw spectrum.</value>
        public ScanData LastRawSpectrum { get { return m_pa800PlusDriver.LastRawSpectrum; } }

        /// <summary>
        /// Gets or sets the type of the simulator detector.
        /// </summary>
        /// <value>The type of the simulator detector.</value>
        public DetectorType SimulatorDetectorType { get; set; }

        /// <summary>
        /// Gets or sets the type of the simulator instrument, applicable only in demo mode
        /// </summary>
        /// <value>The type of the simulator instrument.</value>
        public InstrumentType SimulatorInstrumentType { get; set; }

        /// <summary>
        /// Aborts the run.
        /// </summary>
        public void AbortRun()
        {
            m_pa800PlusDriver.AbortRun();
        }

        /// <summary>
        /// Gets the scan data.
        /// </summary>
        /// <param name="endOfData">if set to <c>true</c> [end of data].</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public bool GetScanData(out bool endOfData, out ScanData data)
        {
            return m_pa800PlusDriver.GetScanData(out endOfData, out data);
        }

        /// <summary>
        /// Gets the XGM data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="endOfData">if set to <c>true</c> [end of data].</param>
        /// <returns></returns>
        public bool GetXgmData(out XgmData data, out bool endOfData)
        {
            var status = m_pa800PlusDriver.GetXgmData(out data, out endOfData);
            // Samples are buffered only while calibration is RUNNING. End-of-data samples are not
            // buffered.
            if (m_lifCalibrationStatus == LIFCalibrationStatus.Running && status && !endOfData)
            {
                lock (m_calibrationData) m_calibrationData.Add(data);
            }

            // End of data signals the calibration wait whether or not a calibration is running.
            if (endOfData)
            {
                Logger.LogInfo(DebugLevel.GENERAL, "Set finishedLIFMethodEvent event");
                m_finishedLIFMethodEvent.Set();
            }
            return status;
        }

        /// <summary>
        /// Stops the data collection.
        /// </summary>
        public void StopDataCollection()
        {
            m_pa800PlusDriver.StopDataCollection();
        }

        /// <summary>
        /// Manages the CCF value.
        /// </summary>
        /// <param name="accept">if set to <c>true</c> [accept].</param>
        /// <returns></returns>
        public bool ManageCCFValue(bool accept)
        {
            bool success;
            if (accept)
            {
                // Only the calibrated channel is written. The other channel keeps the original
                // factor that was restored on completion.
                success = SetCCFValueForChannel(m_lifDetectorChannel, m_calculatedCCF);
                if (success)
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle, string.Empty);
                }
                else
                {
                    Logger.LogError(DebugLevel.GENERAL, $"Failed to save calculated CCF {m_calculatedCCF}  for channel {m_lifDetectorChannel}");
                    // On a write failure the status returns to COMPLETED, so the user can try
                    // accepting or rejecting again.
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.CCFCalculated, Resources.LIF_Calibration_Failed);
                }
            }
            else
            {
                // Restore original CCF values
                success = SetCCFValueForChannel(1, m_currentChannel1CCF) &
                          SetCCFValueForChannel(2, m_currentChannel2CCF);
                if (success)
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Idle, string.Empty);
                }
                else
                {
                    Logger.LogError(DebugLevel.GENERAL, $"Failed to save current CCF {m_calculatedCCF}  for channel {m_lifDetectorChannel}");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.CCFCalculated, Resources.LIF_Calibration_Failed);
                }
            }
            return success;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value><c>true</c> if this instance is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected { get { return m_pa800PlusDriver.IsConnected; } }

        /// <summary>
        /// Gets the state of the device.
        /// </summary>
        /// <value>The state of the device.</value>
        public DeviceState DeviceState => m_pa800PlusDriver.InstrumentStatus;

        /// <summary>
        /// Gets a value indicating whether this instance is collecting PDA raw data.
        /// </summary>
        /// <value><c>true</c> if this instance is collecting PDA raw data; otherwise, <c>false</c>.</value>
        public bool IsCollectingPDARawData { get { return m_pa800PlusDriver.IsCollectingPDARawData; } }

        #endregion Methods

        #region Event Implementation

        /// <summary>
        /// Handles the ReadyForInjectionChanged event of the Pa800PlusDriver control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ReadyForInjectionChangedEventHandlerArgs"/> instance containing the event data.</param>
        private void Pa800PlusDriver_ReadyForInjectionChanged(object sender, ReadyForInjectionChangedEventHandlerArgs e)
        {
            ReadyForInjectionChanged?.Invoke(sender, e);

            // Only a transition to ready, seen during calibration, releases the trigger thread.
            // Ready signals outside a calibration are ignored.
            if (m_lifCalibrationStatus == LIFCalibrationStatus.Running && e.IsReadyForInjection)
            {
                m_waitForReadyForInjectionEvent.Set();
            }
        }

        /// <summary>
        /// Handles the ErrorRaised event of the Pa800PlusDriver control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ErrorRaisedEventHandlerArgs"/> instance containing the event data.</param>
        private void Pa800PlusDriver_ErrorRaised(object sender, ErrorRaisedEventHandlerArgs e)
        {
            ErrorRaised?.Invoke(sender, e);
        }

        /// <summary>
        /// Handles the DataErrorRaised event of the Pa800PlusDriver control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DataErrorRaisedEventHandlerArgs"/> instance containing the event data.</param>
        private void Pa800PlusDriver_DataErrorRaised(object sender, DataErrorRaisedEventHandlerArgs e)
        {
            DataErrorRaised?.Invoke(sender, e);
        }

        /// <summary>
        /// Handles the ServiceMessage event of the Pa800PlusDriver control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ServiceMessageEventHandlerArgs"/> instance containing the event data.</param>
        private void Pa800PlusDriver_ServiceMessage(object sender, ServiceMessageEventHandlerArgs e)
        {
            ServiceMessage?.Invoke(sender, e);

            // A FatalError stops a calibration in any of its states; with none started (Idle) there
            // is nothing to stop. A plain Error stops it only while RUNNING.
            if ((m_lifCalibrationStatus == LIFCalibrationStatus.Running && e.Level == ServiceMessageLevel.TimeProgramFatal) ||
                (m_lifCalibrationStatus != LIFCalibrationStatus.Idle && e.Level == ServiceMessageLevel.InstrumentFatal))
            {
                StopLIFCalibration(false, e.LongDescription);
            }
        }

        /// <summary>
        /// Handles the StatusChanged event of the Pa800PlusDriver control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StatusChangedEventHandlerArgs"/> instance containing the event data.</param>
        private void Pa800PlusDriver_StatusChanged(object sender, StatusChangedEventHandlerArgs e)
        {
            StatusChanged?.Invoke(sender, e);

            // Repeated reports of the same state are forwarded to listeners but skipped here, so
            // each transition is handled only once.
            if (e.DeviceState == m_currentDeviceState)
            {
                return;
            }

            if (m_lifCalibrationStatus == LIFCalibrationStatus.Running)
            {
                if (m_currentDeviceState == DeviceState.Idle &&
                    e.DeviceState == DeviceState.Run)
                {
                    Logger.LogInfo(DebugLevel.GENERAL, $"Status: {m_currentDeviceState} => {e.DeviceState}");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Running, Resources.LIF_Calibration_Running_Method);
                }

                if (e.DeviceState == DeviceState.SeparatePressure)
                {
                    Logger.LogInfo(DebugLevel.GENERAL, $"Status: {m_currentDeviceState} => {e.DeviceState}");
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Running, Resources.LIF_Calibration_Collecting_Data);
                }

                if (e.DeviceState == DeviceState.Rinse)
                {
                    ChangeLIFCalibrationStatus(LIFCalibrationStatus.Running, Resources.LIF_Calibration_Rinse_Running);
                }

                // The first ERROR_ABORT to ERROR transition during a calibration only sets the
                // flag. The second one ends the wait for method completion.
                if (e.DeviceState == DeviceState.Idle &&
                    m_currentDeviceState == DeviceState.RinsePressure)
                {
                    if (m_firstRinseEventIsTriggered)
                    {
                        Logger.LogInfo(DebugLevel.GENERAL, $"Status: {m_currentDeviceState} => {e.DeviceState}");
                        Logger.LogInfo(DebugLevel.GENERAL, "Set finishedLIFMethodEvent event");
                        m_finishedLIFMethodEvent.Set();
                    }
                    else
                    {
                        // ignore the first RINSE EVENT
                        Logger.LogInfo(DebugLevel.GENERAL, $"Status: {m_currentDeviceState} => {e.DeviceState}");
                        m_firstRinseEventIsTriggered = true;
                    }
                }
            }

            // This update is reached only when the state actually changed, and it runs after the
            // checks above, which compare against the previous state.
            m_currentDeviceState = e.DeviceState;
        }

        /// <summary>
        /// Changes the LIF calibration status.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="msg">The MSG.</param>
        /// <param name="warning"></param>
        private void ChangeLIFCalibrationStatus(LIFCalibrationStatus status, string msg, string warning = null)
        {
            Logger.LogInfo(DebugLevel.GENERAL, $"{status} , {msg}");
            m_lifCalibrationStatus = status;
            m_infoMessageLIFCalibration = msg;

            // The sender is always null, so listeners must not depend on it.
            LIFCalibrationStatusChanged?.Invoke(null,
                new LIFCalibrationEventHandlerArgs
                {
                    Status = m_lifCalibrationStatus,
                    Message = m_infoMessageLIFCalibration,
                    Warning = warning
                });
        }

        #endregion Event Implementation
    }
}
