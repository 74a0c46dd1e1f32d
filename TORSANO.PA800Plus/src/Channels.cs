/*
 * Builds the DDK data channels for one detector and keeps them supplied with instrument data.
 * Create registers a detector-dependent set of 2D channels and, for PDA only, one spectrum (3D)
 * channel, taking each property's range, unit and default from item definitions looked up by ID
 * and routing changes through Property_OnSetProperty to the OnSetProperty event. Connect starts
 * two poll threads that roughly every 300 ms drain 2D records (GetXgmData) and spectra
 * (GetScanData) from the communication layer, scale them and write them into channels that are
 * acquiring. Acquisition-on commands collect channels in a locked shared set, and when the last
 * one finishes, the run is aborted or data collection stopped. Disconnect stops the threads, and
 * Dispose then releases their stop events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using Mivotor.Chromeleon.DDK;
using Mivotor.Chromeleon.Symbols;

using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

using Constants = TORSANO.PA800PlusResources.Constants;
using Logger = TORSANO.PA800PlusResources.Logger;
using Util = TORSANO.PA800PlusResources.Util;
using AuditLevel = Mivotor.Chromeleon.Symbols.AuditLevel;

namespace TORSANO.PA800Plus
{
    /// <summary>
    /// Owns all channels of one detector and the two poll threads. Create has to run before
    /// Connect, because the poll loops read CommunicationLayer, Channels2D and Channel3D, which
    /// Create fills. If Dispose runs while the threads still poll, their WaitOne throws
    /// ObjectDisposedException, and the loops catch it and end.
    /// </summary>
    internal class Channels : IDisposable
    {
        #region Constants

        /// <summary>
        /// Wavelength in nm of diode 0. Diodes are 2 nm apart, so DiodeToWave(d) = 187 + 2d, and
        /// diode 6 is 199 nm.
        /// </summary>
        private const int DiodeWavelengthBase = 187;
        private const int FixedScanInterval = 2;
        /// <summary>
        /// Widths used to right-align tick counts (8) and raw values (12) in the data log lines.
        /// </summary>
        private const int PadLength8 = 8;
        private const int PadLength12 = 12;
        /// <summary>
        /// Used only as an exponent: for LIF, m_powerFactor is 2^21 = 2097152, so a raw signal of
        /// 2097152 becomes 1.0.
        /// </summary>
        private const int Factor21 = 21; //2^21
        /// <summary>
        /// Exponent for 2^28 = 268435456. That is the raw full-scale divisor of the spectra and,
        /// divided by 1000, of the non-LIF 2D signals.
        /// </summary>
        private const int Factor28 = 28; //2^28
        /// <summary>
        /// Milliseconds Disconnect waits for each poll thread to end before interrupting it.
        /// </summary>
        private const int ThreadJoinTimeout = 1000;
        /// <summary>
        /// A poll loop processes data once more than this many milliseconds have passed since its
        /// last pass. With the 10 ms sleep, passes come roughly every 300 to 310 ms plus processing
        /// time.
        /// </summary>
        private const int Poll2DDataInterval = 300;
        private const int Poll3DDataInterval = 300;
        /// <summary>
        /// Fixed TimeStepDivisor of the 3D channel. With TimeStepFactor = 10000 / rate, the ratio
        /// factor/divisor equals 100 / rate, for example 2500 / 100 = 25 at 4 Hz.
        /// </summary>
        private const int TimeStepDivisor = 100;

        #endregion

        #region Properties

        /// <summary>
        /// Raised at the end of Property_OnSetProperty for every change routed there, after any
        /// cached spectral setting has been updated. Subscribers receive the unchanged DDK event
        /// args.
        /// </summary>
        internal event SetPropertyEventHandler OnSetProperty;

        /// <summary>
        /// Caches the spectrum rate and, when the 3D channel exists, recomputes its TimeStepFactor
        /// as (100 / rate) * 100, truncated. The cached value starts at 0, so the first legal rate
        /// (0.5 to 32) always differs by more than 0.1 and is applied.
        /// </summary>
        public double SpectralScanRate
        {
            set
            {
                // Only changes of SpectralScanRate >= 0.1 [Hz] are applied.
                if (Math.Abs(value - m_spectralScanRate) > 0.1)
                {
                    m_spectralScanRate = value;

                    if (Channel3D != null)
                    {
                        // The legal rates 0.5, 1, 2, 4, 8, 16 and 32 give 20000, 10000, 5000,
                        // 2500, 1250, 625 and 312 (312.5 truncated). This keeps the factor inside
                        // the 312..20000 range that Create3DChannel sets.
                        int timeStepFactor = (int)((100.0 / m_spectralScanRate) * 100);
                        Channel3D.TimeStepFactorProperty.Update(timeStepFactor);
                        Logger.Log(DebugLevel.Verbose, $"spectralScanRate={m_spectralScanRate} [Hz], timeStepFactor={timeStepFactor}");
                    }
                }
            }
        }

        /// <summary>
        /// Caches the lower spectral bound set through item 129 and mirrors it into the 3D
        /// channel's MinimumWavelengthProperty. CalculateDataPoints reads that property back for
        /// every spectrum. Without a 3D channel only the cache changes.
        /// </summary>
        public double MinWavelength
        {
            set
            {
                // Only changes of MinWavelength >= 0.1 [nm] are applied.
                if (Math.Abs(value - m_minWavelength) > 0.1)
                {
                    m_minWavelength = value;

                    if (Channel3D != null)
                    {
                        Channel3D.MinimumWavelengthProperty.Update(m_minWavelength);
                        Logger.Log(DebugLevel.Verbose, $"minWavelength={m_minWavelength} [nm]");
                    }
                }
            }
        }

        /// <summary>
        /// Caches the upper spectral bound set through item 130 and mirrors it into
        /// MaximumWavelengthProperty. CalculateDataPoints uses it as the inclusive end of the
        /// wavelength walk.
        /// </summary>
        public double MaxWavelength
        {
            set
            {
                // Only changes of MaxWavelength >= 0.1 [nm] are applied.
                if (Math.Abs(value - m_maxWavelength) > 0.1)
                {
                    m_maxWavelength = value;

                    if (Channel3D != null)
                    {
                        Channel3D.MaximumWavelengthProperty.Update(m_maxWavelength);
                        Logger.Log(DebugLevel.Verbose, $"maxWavelength={m_maxWavelength} [nm]");
                    }
                }
            }
        }

        /// <summary>
        /// Caches the bunch width set through item 131 and mirrors it into BunchWidthProperty.
        /// CalculateDataPoints passes it to GetActualWavelengths as the step in nm between
        /// requested wavelengths.
        /// </summary>
        public double BunchWidth
        {
            set
            {
                // Only changes of BunchWidth >= 0.1 [nm] are applied.
                if (Math.Abs(value - m_bunchWidth) > 0.1)
                {
                    m_bunchWidth = value;

                    if (Channel3D != null)
                    {
                        Channel3D.BunchWidthProperty.Update(m_bunchWidth);
                        Logger.Log(DebugLevel.Verbose, $"bunchWidth={m_bunchWidth} [nm]");
                    }
                }
            }
        }

        /// <summary>
        /// Set by ProcessXgmData as soon as one 2D record arrives, whether or not any channel is
        /// acquiring. Cleared only by ResetDataAcquisition.
        /// </summary>
        internal bool HasAcquiredXGMData { get; private set; }

        /// <summary>
        /// Set by ProcessScanData as soon as one spectrum arrives, even when the 3D channel is not
        /// acquiring. Cleared only by ResetDataAcquisition.
        /// </summary>
        internal bool HasAcquiredScanData { get; private set; }

        /// <summary>
        /// Assigned in Create. Both poll loops go through it to read data, and the run commands
        /// MonitorBaseline, AbortRun and StopDataCollection are issued through it.
        /// </summary>
        private ICommunicationLayer CommunicationLayer { get; set; }

        /// <summary>
        /// Method type from the last acquisition-on command that carried a RunContext.
        /// OnDataFinished uses it to choose between AbortRun and StopDataCollection.
        /// </summary>
        private InstrumentMethodTypeID CurrentInstrumentMethodType { get; set; }

        /// <summary>
        /// Set first in Create, because Create2DChannel reads it for the pressure unit and
        /// PRESSURE-convention items. ProcessXgmData converts PSI readings to this unit.
        /// </summary>
        private PressureUnit PressureUnit { get; set; }

        /// <summary>
        /// Channels switched on by an acquisition-on command that have not finished yet; each
        /// device appears at most once. Command handlers and the poll threads both change it, so
        /// every change is made under m_lockAcquiringChannels.
        /// </summary>
        private readonly List<IDevice> m_acquiringChannels = new List<IDevice>();
        private readonly object m_lockAcquiringChannels = new object();

        /// <summary>
        /// Spectrum index passed to UpdateData. Reset to 0 when the spectrum channel first
        /// registers as acquiring, and incremented after each spectrum written.
        /// </summary>
        private int m_numberOfSpectraReceived;
        /// <summary>
        /// Divisor for detector signals, set in Create. It is 2^28 / 1000 = 268435.456 for every
        /// detector but LIF, and 2^21 for LIF. A non-LIF raw value of 268435456 thus becomes 1000
        /// in the channel's mAU unit.
        /// </summary>
        private double m_powerFactor;
        /// <summary>
        /// 2^28 = 268435456: CalculateDataPoints scales this raw value to exactly OneAU.
        /// </summary>
        private readonly double m_powerFactor3D;
        private Thread m_poll3DDataThread;
        /// <summary>
        /// Stop signal for Poll3DData. As an AutoResetEvent it is cleared by the WaitOne(0) that
        /// sees it, so it can stop only one waiter, which matches the single thread it serves.
        /// </summary>
        private readonly AutoResetEvent m_poll3DDataThreadShouldStop = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once ProcessXgmData sets it on end of 2D data, every waiter sees it
        /// until ResetDataAcquisition clears it.
        /// </summary>
        internal readonly ManualResetEvent EndOfXGMData = new ManualResetEvent(false);
        /// <summary>
        /// Set by ProcessScanData on end of spectrum data. Like EndOfXGMData, it stays set until
        /// ResetDataAcquisition.
        /// </summary>
        internal readonly ManualResetEvent EndOfScanData = new ManualResetEvent(false);
        /// <summary>
        /// Last applied spectral settings. Each starts at 0 and changes only through the setters
        /// above, which ignore changes of 0.1 or less.
        /// </summary>
        private double m_spectralScanRate;
        private double m_minWavelength;
        private double m_maxWavelength;
        private double m_bunchWidth;
        /// <summary>
        /// Created only for DetectorType.PDA and null for other detectors, which is why the
        /// spectrum paths test it before use.
        /// </summary>
        internal IPDAChannel Channel3D { get; private set; }
        /// <summary>
        /// Filled by Create. ProcessXgmData and Channel_OnDataFinished look channels up by the
        /// ChannelType stored in each channel's CustomData.
        /// </summary>
        internal List<Channel2D> Channels2D { get; } = new List<Channel2D>();
        private Thread m_poll2DDataThread;
        /// <summary>
        /// Stop signal for Poll2DData, consumed by that thread's WaitOne(0) in the same way as the
        /// 3D one.
        /// </summary>
        private readonly AutoResetEvent m_poll2DDataThreadShouldStop = new AutoResetEvent(false);

        /// <summary>
        /// Supplies signal names per detector and channel type, and the UV filter wavelengths.
        /// </summary>
        private ConfigurationParser ConfigurationParser { get; }

        /// <summary>
        /// Item definitions searched by numeric ID. Every access goes through
        /// Constants.ItemDefinitions().
        /// </summary>
        private static ItemCollection ItemCollection => Constants.ItemDefinitions().ItemCollection;

        #endregion

        #region Constructors

        /// <summary>
        /// Stores only the parser and the fixed 3D divisor. No channel or thread exists until
        /// Create and Connect run.
        /// </summary>
        public Channels(ConfigurationParser configurationParser)
        {
            Logger.Log(DebugLevel.Verbose);

            ConfigurationParser = configurationParser;

            m_powerFactor3D = Math.Pow(2.0, Factor28);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases only the two poll stop events. Any exception while disposing is logged and
        /// rethrown.
        /// </summary>
        public void Dispose()
        {
            Logger.Log(DebugLevel.Verbose);

            try
            {
                m_poll2DDataThreadShouldStop?.Dispose();
                m_poll3DDataThreadShouldStop?.Dispose();
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates and starts a fresh pair of poll threads on each call. The fields keep only the
        /// newest pair, so Disconnect joins only those.
        /// </summary>
        public void Connect()
        {
            Logger.Log(DebugLevel.Verbose);

            try
            {
                // A stop signalled while no poll thread ran (a disconnect without threads) must
                // not end the new threads at once.
                m_poll2DDataThreadShouldStop.Reset();
                m_poll3DDataThreadShouldStop.Reset();
                // Both threads are constructed before either starts, so a failure while
                // constructing leaves no poll thread running.
                m_poll2DDataThread = new Thread(Poll2DData)
                {
                    Name = "Poll2DData thread"
                };

                m_poll3DDataThread = new Thread(Poll3DData)
                {
                    Name = "Poll3DData thread"
                };

                m_poll2DDataThread?.Start();
                m_poll3DDataThread?.Start();
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Signals both stop events first so the two threads wind down in parallel, then joins each
        /// for up to 1000 ms. The worst-case wait is therefore about two seconds.
        /// </summary>
        public void Disconnect()
        {
            Logger.Log(DebugLevel.Verbose);

            try
            {
                m_poll2DDataThreadShouldStop.Set();
                m_poll3DDataThreadShouldStop.Set();

                // Calling Join on a thread that was never started throws ThreadStateException, so
                // unstarted threads are skipped.
                if (m_poll2DDataThread != null && m_poll2DDataThread.ThreadState != System.Threading.ThreadState.Unstarted)
                {
                    bool joined = m_poll2DDataThread.Join(ThreadJoinTimeout);
                    if (!joined)
                    {
                        Logger.LogError(DebugLevel.Verbose, $"Timed out waiting for poll2DDataThread to finish after {ThreadJoinTimeout} ms.");
                        // Interrupt makes the thread's current or next Thread.Sleep throw
                        // ThreadInterruptedException, which its poll loop logs and rethrows.
                        m_poll2DDataThread.Interrupt();
                    }
                }

                if (m_poll3DDataThread != null && m_poll3DDataThread.ThreadState != System.Threading.ThreadState.Unstarted)
                {
                    bool joined = m_poll3DDataThread.Join(ThreadJoinTimeout);
                    if (!joined)
                    {
                        Logger.LogError(DebugLevel.Verbose, $"Timed out waiting for poll3DDataThread to finish after {ThreadJoinTimeout} ms.");
                        m_poll3DDataThread.Interrupt();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Tells the DDK that the channel will deliver no more points, choosing the call by the
        /// channel's interface. A device that is neither IChannel nor IPDAChannel is only logged.
        /// Reached only through OnDataFinished with endOfData true.
        /// </summary>
        private void NoMoreData(IDevice channel, string reason = "")
        {
            Logger.LogInfo(DebugLevel.Verbose, $"{channel.Name}, reason={reason}");

            IChannel seChannels = channel as IChannel;
            if (seChannels != null)
            {
                seChannels.NoMoreData();
            }
            else
            {
                IPDAChannel pdaChannel = channel as IPDAChannel;
                pdaChannel?.NoMoreData();
            }
        }

        /// <summary>
        /// Sets PressureUnit and the signal divisor first, because channel creation and later
        /// scaling read them. It then builds the channels. Voltage, Current, both temperatures,
        /// Pressure and Signal1 are always added. Signal2 is added for PDA and LIF. Signal3, Peak,
        /// Reference and the 3D channel are added for PDA only. A UV detector therefore gets six 2D
        /// channels, LIF seven, and PDA ten plus the spectrum.
        /// </summary>
        internal void Create(IDDK cmDDK, IDevice device, ICommunicationLayer communicationLayer, DetectorType detectorType, PressureUnit pressureUnit)
        {
            Logger.Log(DebugLevel.Verbose, $"detectorType={detectorType}");

            try
            {
                PressureUnit = pressureUnit;

                // 2^28 / 1000 = 268435.456, so a raw value of 2^28 becomes 1000 mAU. LIF overrides
                // it with 2^21, so 2^21 raw becomes 1 RFU.
                m_powerFactor = Math.Pow(2, Factor28) / 1000;
                if (detectorType == DetectorType.LIF)
                {
                    m_powerFactor = Math.Pow(2, Factor21);
                }

                CommunicationLayer = communicationLayer;

                // The monitoring channels (voltage, current, temperatures, pressure) are created
                // with needsIntegration false. The detector signals below pass true.
                Channels2D.Add(Create2DChannel(cmDDK, device, false, ChannelType.Voltage, detectorType));
                Channels2D.Add(Create2DChannel(cmDDK, device, false, ChannelType.Current, detectorType));
                Channels2D.Add(Create2DChannel(cmDDK, device, false, ChannelType.CartridgeTemperature, detectorType));
                Channels2D.Add(Create2DChannel(cmDDK, device, false, ChannelType.StorageTemperature, detectorType));
                Channels2D.Add(Create2DChannel(cmDDK, device, false, ChannelType.Pressure, detectorType));

                Channels2D.Add(Create2DChannel(cmDDK, device, true, ChannelType.Signal1, detectorType));

                if (detectorType == DetectorType.PDA || detectorType == DetectorType.LIF)
                {
                    Channels2D.Add(Create2DChannel(cmDDK, device, true, ChannelType.Signal2, detectorType));
                }

                if (detectorType == DetectorType.PDA)
                {
                    Channels2D.Add(Create2DChannel(cmDDK, device, true, ChannelType.Signal3, detectorType));
                    Channels2D.Add(Create2DChannel(cmDDK, device, true, ChannelType.SignalPeak, detectorType));
                    Channels2D.Add(Create2DChannel(cmDDK, device, true, ChannelType.SignalReference, detectorType));
                }

                if (detectorType == DetectorType.PDA)
                {
                    Channel3D = Create3DChannel(cmDDK, device);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Only logs the switched-off channel and its run context. Removal from the acquiring set
        /// happens when its data finish, in OnDataFinished.
        /// </summary>
        private void AcquisitionOffCommand_OnCommand(CommandEventArgs args)
        {
            // Create2DChannel and Create3DChannel store each channel's ChannelType in its
            // CustomData, so this cast tells which channel the command belongs to.
            ChannelType channelType = (ChannelType)args.Command.Device.CustomData;

            Logger.Log(DebugLevel.Verbose, $"Command.Device.Name={args.Command.Device.Name}, channelType={channelType}");

            Logger.Log(DebugLevel.Verbose, $"RunContext: IsExecution={args.RunContext?.IsExecution}, IsManual={args.RunContext?.IsManual}, IsSample={args.RunContext?.IsSample}, IsStandAlone={args.RunContext?.IsStandAlone}, CurrentMethodStage={args.RunContext?.CurrentMethodStage.DisplayStageName}, InstrumentMethodType={args.RunContext?.InstrumentMethodType}");
        }

        /// <summary>
        /// Registers a channel as acquiring. For the first channel of a run whose method type is
        /// InstrumentMethod, it first clears the end-of-data state and asks the instrument to
        /// monitor the baseline. Later channels only join m_acquiringChannels, and a repeated
        /// command for a channel already in the set changes nothing.
        /// </summary>
        private void AcquisitionOnCommand_OnCommand(CommandEventArgs args)
        {
            ChannelType channelType = (ChannelType)args.Command.Device.CustomData;

            Logger.Log(DebugLevel.Verbose, $"Command.Device.Name={args.Command.Device.Name}, channelType={channelType}");

            Logger.Log(DebugLevel.Verbose, $"RunContext: IsExecution={args.RunContext?.IsExecution}, IsManual={args.RunContext?.IsManual}, IsSample={args.RunContext?.IsSample}, IsStandAlone={args.RunContext?.IsStandAlone}, CurrentMethodStage={args.RunContext?.CurrentMethodStage.DisplayStageName}, InstrumentMethodType={args.RunContext?.InstrumentMethodType}");

            try
            {
                // Without a RunContext the previous method type is kept, and OnDataFinished later
                // uses that one.
                if (args.RunContext != null)
                {
                    CurrentInstrumentMethodType = args.RunContext.InstrumentMethodType;
                }

                bool noMoreAcquiringChannels;
                lock (m_lockAcquiringChannels)
                {
                    noMoreAcquiringChannels = m_acquiringChannels.Count == 0;
                }

                // Example: Signal1 and Voltage switched on in one instrument method. Signal1 finds
                // the set empty and starts baseline monitoring; Voltage finds Signal1 present and
                // skips it. A failed MonitorBaseline only logs a warning, and the channel is still
                // registered.
                if (noMoreAcquiringChannels && args.RunContext?.InstrumentMethodType == InstrumentMethodTypeID.InstrumentMethod)
                {
                    Logger.Log(DebugLevel.Verbose, "Calling MonitorBaseline()");

                    ResetDataAcquisition();

                    if (!CommunicationLayer.MonitorBaseline())
                    {
                        Logger.LogWarning(DebugLevel.Verbose, "Unable to start monitoring baseline.");
                    }
                }
                else
                {
                    Logger.Log(DebugLevel.Verbose, $"Skipping MonitorBaseline(). noMoreAcquiringChannels={noMoreAcquiringChannels}, InstrumentMethodType={args.RunContext?.InstrumentMethodType}");
                }

                lock (m_lockAcquiringChannels)
                {
                    if (!m_acquiringChannels.Contains(args.Command.Device))
                    {
                        if (channelType == ChannelType.Spectrum)
                        {
                            // A new spectrum acquisition numbers its spectra from 0 again. Because
                            // this happens only on first registration, a repeated on-command does
                            // not restart the count.
                            m_numberOfSpectraReceived = 0;
                        }
                        m_acquiringChannels.Add(args.Command.Device);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Clears both acquired-data flags and both end-of-data events, so waiters block until the
        /// next end of data. AcquisitionOnCommand_OnCommand calls it before baseline monitoring,
        /// and it is internal so other classes can call it too.
        /// </summary>
        internal void ResetDataAcquisition()
        {
            Logger.LogInfo(DebugLevel.Verbose);

            HasAcquiredScanData = false;
            HasAcquiredXGMData = false;
            EndOfScanData.Reset();
            EndOfXGMData.Reset();
        }

        /// <summary>
        /// Turns one raw diode array into values for the configured spectral range. It reads min,
        /// max and bunch width from the 3D channel properties (converted to int) and lists the
        /// distinct diode wavelengths with GetActualWavelengths. For each wavelength it picks the
        /// entry WaveToDiode maps it to. Example: 190..200 nm with bunch 2 gives 189, 191, ..., 199
        /// nm, that is diodes 1 to 6 and six values. dataPoints must reach the highest diode index,
        /// or the indexer throws.
        /// </summary>
        private int[] CalculateDataPoints(IList<int> dataPoints)
        {
            int[] result;

            try
            {
                int maximumWavelength = Convert.ToInt32(Channel3D.MaximumWavelengthProperty.Value);
                int minimumWavelength = Convert.ToInt32(Channel3D.MinimumWavelengthProperty.Value);
                int bunchWidth = Convert.ToInt32(Channel3D.BunchWidthProperty.Value);

                List<float> actualWavelengths = GetActualWavelengths(minimumWavelength, maximumWavelength, bunchWidth);

                Logger.Log(DebugLevel.Gory, ": Number of wavelengths to acquire: " + actualWavelengths.Count);

                // One output value per distinct wavelength, in ascending wavelength order.
                result = new int[actualWavelengths.Count];

                // Each value is raw / 2^28 * OneAU, rounded to int: a raw 134217728 gives half of
                // OneAU, and 536870912 gives twice OneAU. WaveToDiode(187 + 2d) returns d, so the
                // diode read is exactly the one the wavelength came from.
                for (int index = 0; index < actualWavelengths.Count; index++)
                {
                    // Scale the received values to [0.0, 2.0] AU.
                    result[index] = Convert.ToInt32(dataPoints[WaveToDiode(actualWavelengths[index])] / m_powerFactor3D * Channel3D.OneAU);
                    Logger.Log(DebugLevel.Gory, $"Wavelength={actualWavelengths[index]}, result={result[index]}");
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }

            return result;
        }

        /// <summary>
        /// Steps from scanFrom to scanTo inclusive by scanInterval nm, maps each step to its diode,
        /// and adds that diode's own wavelength once. Steps narrower than the 2 nm diode pitch
        /// therefore collapse. Example, interval 1 from 190 to 193: 190→diode 1 (189 nm), 191→diode
        /// 2 (191 nm), 192→diode 2 again (skipped), 193→diode 3 (193 nm). scanFrom above scanTo
        /// yields an empty list, and scanInterval must be positive for the loop to end.
        /// </summary>
        internal static List<float> GetActualWavelengths(int scanFrom, int scanTo, int scanInterval)
        {
            Logger.Log(DebugLevel.Verbose, $"scanFrom={scanFrom}, scanTo={scanTo}, scanInterval={scanInterval}");

            List<float> result = new List<float>();

            try
            {
                int lastDiode = 0;
                for (int wave = scanFrom; wave <= scanTo; wave += scanInterval)
                {
                    int currentDiode = (int)Math.Round((double)WaveToDiode(wave), 0);
                    // Only repeats of the previous diode are dropped. Wavelengths rise
                    // monotonically, so a diode never comes back later in the walk.
                    if (currentDiode != lastDiode)
                    {
                        float actualWavelength = DiodeToWave(currentDiode);
                        Logger.Log(DebugLevel.Gory, ": Diode [" + currentDiode + "] : " + actualWavelength);
                        result.Add(actualWavelength);
                        lastDiode = currentDiode;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }

            return result;
        }

        /// <summary>
        /// Shared target of the per-type DataFinished wrappers. It maps the ChannelType back to
        /// Channel3D or the matching Channels2D entry and passes it to OnDataFinished with
        /// endOfData false. The DDK's finish event therefore updates the acquiring set without a
        /// NoMoreData call.
        /// </summary>
        private void Channel_OnDataFinished(DataFinishedEventArgs args, ChannelType channelType)
        {
            Logger.Log(DebugLevel.Verbose, $"channelType={channelType}, DataFinishedTime={args.DataFinishedTime.Minutes} min");

            try
            {
                if (channelType == ChannelType.Spectrum)
                {
                    OnDataFinished(Channel3D, false);
                }
                else
                {
                    // Find returns the Channel2D whose CustomData holds this type, and .Channel is
                    // the DDK channel inside it.
                    IChannel channel = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == channelType).Channel;

                    if (channel != null)
                    {
                        OnDataFinished(channel, false);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// The wrappers below each bind one fixed ChannelType to the shared handler. Each channel
        /// subscribes to the wrapper for its own type.
        /// </summary>
        private void Channel1_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.Signal1);
        }

        private void Channel2_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.Signal2);
        }

        private void Channel3_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.Signal3);
        }

        private void ChannelCartridgeTemperature_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.CartridgeTemperature);
        }

        private void ChannelStorageTemperature_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.StorageTemperature);
        }

        private void ChannelCurrent_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.Current);
        }

        private void ChannelPeak_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.SignalPeak);
        }

        private void ChannelPressure_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.Pressure);
        }

        private void ChannelReference_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.SignalReference);
        }

        private void ChannelSpectrum_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.Spectrum);
        }

        private void ChannelVoltage_OnDataFinished(DataFinishedEventArgs args)
        {
            Channel_OnDataFinished(args, ChannelType.Voltage);
        }

        /// <summary>
        /// Builds one 2D channel of the requested type. Per type it chooses help text and unit,
        /// creates the channel, attaches the matching DataFinished wrapper and stores the type in
        /// CustomData, then adds detector-specific properties. Afterwards every channel gets the
        /// acquisition command handlers, its integration flag, signal factor 1 and a read-only time
        /// step fixed at 1/1. Spectrum, or any type without a case, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private Channel2D Create2DChannel(IDDK cmDDK, IDevice device, bool needsIntegration, ChannelType channelType, DetectorType detectorType)
        {
            Logger.Log(DebugLevel.Verbose, $"needsIntegration={needsIntegration}, channelType={channelType}");

            Channel2D channel2D = new Channel2D();

            try
            {
                // Shared value type for signal, voltage, current and pressure channels: full float
                // range, 6 digits. Its unit is set in each case below.
                ITypeDouble rhoLinMZeroOneAUType = cmDDK.CreateDouble(
                    float.MinValue,
                    float.MaxValue,
                    6);
                // Temperature channels use 2 digits and degrees Celsius.
                ITypeDouble temperatureType = cmDDK.CreateDouble(
                    float.MinValue,
                    float.MaxValue,
                    2);

                // Signal names come from the configuration, per detector and channel type.
                string signalName = ConfigurationParser.GetSignalName(detectorType, channelType);

                temperatureType.Unit = PA800PlusResources.Properties.Resources.DegreeCelcius;

                string helpText;
                switch (channelType)
                {
                    case ChannelType.Signal1:
                        helpText = PA800PlusResources.Properties.Resources.AcquireChannel1_HelpText;
                        rhoLinMZeroOneAUType.Unit = detectorType == DetectorType.LIF ? PA800PlusResources.Properties.Resources.Units_RFU : PA800PlusResources.Properties.Resources.Units_mAU;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += Channel1_OnDataFinished;
                        // CustomData has to be set before the Initialize calls below.
                        // InitializeUseReferenceChannelProperty and
                        // InitializeWavelengthAndBandwidthProperty read it back as the ChannelType
                        // and throw for types they do not handle.
                        channel2D.Channel.CustomData = channelType;
                        switch (detectorType)
                        {
                            case DetectorType.UV:
                                InitializeWavelengthChannel1(channel2D.Channel, cmDDK);
                                // For UV, the data rate property is created on this channel
                                // itself, with legal rates 0.5 to 32.
                                InitializeDataRateProperty(channel2D.Channel, cmDDK.CreateDouble(0.0, 32.0, 1), detectorType);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 97L);
                                break;
                            case DetectorType.PDA:
                                InitializeUseReferenceChannelProperty(channel2D.Channel);
                                // For PDA and LIF, the data rate property goes on the owning
                                // device instead of the channel. LIF restricts it to 0.5..16 both
                                // in the value type and in the legal values.
                                InitializeDataRateProperty(device, cmDDK.CreateDouble(0.0, 32.0, 1), detectorType);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 97L);
                                InitializeWavelengthAndBandwidthProperty(channel2D.Channel, cmDDK);
                                break;
                            case DetectorType.LIF:
                                InitializeDataRateProperty(device, cmDDK.CreateDouble(0.5, 16.0, 1), detectorType);
                                // LIF Signal1 gets the gain selector (item 257) plus four
                                // properties defined by items. Signal2 below uses its own set of
                                // item IDs.
                                InitializeDynamicRangeProperty(channel2D.Channel, cmDDK, 257L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 261L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 259L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 269L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 271L);
                                break;
                            default:
                                break;
                        }
                        break;
                    // Signal2 gets no data rate property of its own; the device-level one created
                    // for Signal1 covers it.
                    case ChannelType.Signal2:
                        helpText = PA800PlusResources.Properties.Resources.AcquireChannel2_HelpText;
                        rhoLinMZeroOneAUType.Unit = detectorType == DetectorType.LIF ? PA800PlusResources.Properties.Resources.Units_RFU : PA800PlusResources.Properties.Resources.Units_mAU;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += Channel2_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        switch (detectorType)
                        {
                            case DetectorType.PDA:
                                InitializeUseReferenceChannelProperty(channel2D.Channel);
                                InitializeWavelengthAndBandwidthProperty(channel2D.Channel, cmDDK);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 173L);
                                break;
                            case DetectorType.LIF:
                                InitializeDynamicRangeProperty(channel2D.Channel, cmDDK, 258L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 262L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 260L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 270L);
                                InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 272L);
                                break;
                            default:
                                break;
                        }
                        break;
                    // Signal3 exists only for PDA and gets the same reference switch, wavelength,
                    // bandwidth and item-defined property as the other PDA signals.
                    case ChannelType.Signal3:
                        helpText = PA800PlusResources.Properties.Resources.AcquireChannel3_HelpText;
                        rhoLinMZeroOneAUType.Unit = PA800PlusResources.Properties.Resources.Units_mAU;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += Channel3_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        if (detectorType == DetectorType.PDA)
                        {
                            InitializeUseReferenceChannelProperty(channel2D.Channel);
                            InitializeWavelengthAndBandwidthProperty(channel2D.Channel, cmDDK);
                            InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 174L);
                        }
                        break;
                    case ChannelType.SignalPeak:
                        helpText = PA800PlusResources.Properties.Resources.AcquirePeakChannel_HelpText;
                        rhoLinMZeroOneAUType.Unit = PA800PlusResources.Properties.Resources.Units_mAU;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += ChannelPeak_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        if (detectorType == DetectorType.PDA)
                        {
                            InitializeUseReferenceChannelProperty(channel2D.Channel);
                            InitializeWavelengthAndBandwidthProperty(channel2D.Channel, cmDDK);
                            InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 175L);
                        }
                        break;
                    // The reference channel gets wavelength, bandwidth and one item-defined
                    // property, but no Use_Reference_Channel switch.
                    case ChannelType.SignalReference:
                        helpText = PA800PlusResources.Properties.Resources.AcquireReferenceChannel_HelpText;
                        rhoLinMZeroOneAUType.Unit = PA800PlusResources.Properties.Resources.Units_mAU;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += ChannelReference_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        if (detectorType == DetectorType.PDA)
                        {
                            InitializeWavelengthAndBandwidthProperty(channel2D.Channel, cmDDK);
                            InitializeCustomChannelProperty(channel2D.Channel, cmDDK, 176L);
                        }
                        break;
                    // Voltage and current carry no extra properties. ProcessXgmData writes their
                    // readings without scaling.
                    case ChannelType.Voltage:
                        helpText = PA800PlusResources.Properties.Resources.AcquireVoltage_HelpText;
                        rhoLinMZeroOneAUType.Unit = PA800PlusResources.Properties.Resources.Units_KV;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += ChannelVoltage_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        break;
                    case ChannelType.Current:
                        helpText = PA800PlusResources.Properties.Resources.AcquireCurrent_HelpText;
                        rhoLinMZeroOneAUType.Unit = PA800PlusResources.Properties.Resources.Units_micro_amps;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += ChannelCurrent_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        break;
                    case ChannelType.CartridgeTemperature:
                        helpText = PA800PlusResources.Properties.Resources.AcquireCartridgeTemperature_HelpText;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, temperatureType);
                        channel2D.Channel.OnDataFinished += ChannelCartridgeTemperature_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        break;
                    case ChannelType.StorageTemperature:
                        helpText = PA800PlusResources.Properties.Resources.AcquireStorageTemperature_HelpText;
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, temperatureType);
                        channel2D.Channel.OnDataFinished += ChannelStorageTemperature_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        break;
                    case ChannelType.Pressure:
                        helpText = PA800PlusResources.Properties.Resources.AcquirePressure_HelpText;
                        // The unit text is the description of the configured PressureUnit, which
                        // matches the conversion ProcessXgmData applies to the PSI readings.
                        rhoLinMZeroOneAUType.Unit = PA800PlusResources.Enum.GetEnumDescription(PressureUnit);
                        channel2D.Channel = cmDDK.CreateChannel(signalName, helpText, rhoLinMZeroOneAUType);
                        channel2D.Channel.OnDataFinished += ChannelPressure_OnDataFinished;
                        channel2D.Channel.CustomData = channelType;
                        break;
                    default:
                        // Spectrum and any other type without a case have no 2D channel.
                        throw new ArgumentOutOfRangeException(nameof(channelType), channelType, null);
                }

                // On and off commands of every 2D channel go to the shared handlers, which recover
                // the channel type from CustomData.
                channel2D.Channel.AcquisitionOnCommand.OnCommand += AcquisitionOnCommand_OnCommand;
                channel2D.Channel.AcquisitionOffCommand.OnCommand += AcquisitionOffCommand_OnCommand;

                channel2D.Channel.NeedsIntegration = needsIntegration;

                channel2D.Channel.SignalFactorProperty.Update(1);

                // Factor and divisor are pinned to 1 and made read-only. Each 2D point carries its
                // own time in milliseconds through UpdateDataEx.
                channel2D.Channel.TimeStepFactorProperty.DataType.Minimum = 1;
                channel2D.Channel.TimeStepFactorProperty.DataType.Maximum = 1;
                channel2D.Channel.TimeStepFactorProperty.Writeable = false;
                channel2D.Channel.TimeStepFactorProperty.Update(1);

                channel2D.Channel.TimeStepDivisorProperty.DataType.Minimum = 1;
                channel2D.Channel.TimeStepDivisorProperty.DataType.Maximum = 1;
                channel2D.Channel.TimeStepDivisorProperty.Writeable = false;
                channel2D.Channel.TimeStepDivisorProperty.Update(1);

                channel2D.Channel.SetOwner(device);
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }

            return channel2D;
        }

        /// <summary>
        /// Builds the PDA spectrum channel. All four value types share one 6-digit mAU type, and
        /// data are written as partial scans in separate arrays. The rate property (item 69,
        /// 0.5..32) sits on the channel itself, and the wavelength range and bunch width come from
        /// items 129 to 131. The time base is derived from the default rate.
        /// </summary>
        private IPDAChannel Create3DChannel(IDDK cmDDK, IDevice device)
        {
            Logger.Log(DebugLevel.Verbose);

            IPDAChannel channel;

            try
            {
                ITypeDouble rhoLinMZeroOneAUType = cmDDK.CreateDouble(
                    float.MinValue,
                    float.MaxValue,
                    6);

                rhoLinMZeroOneAUType.Unit = PA800PlusResources.Properties.Resources.Units_mAU;

                string signalName = ConfigurationParser.GetSignalName(DetectorType.PDA, ChannelType.Spectrum);

                channel = cmDDK.CreatePDAChannel(
                    signalName,
                    PA800PlusResources.Properties.Resources.AcquireSpectrum_HelpText,
                    rhoLinMZeroOneAUType,
                    rhoLinMZeroOneAUType,
                    rhoLinMZeroOneAUType,
                    rhoLinMZeroOneAUType,
                    410,
                    PDAWriteMode.PartialScan | PDAWriteMode.SeparateArrays);

                // The returned default rate seeds TimeStepFactor. m_spectralScanRate stays 0 until
                // a rate is set through Property_OnSetProperty.
                double spectralScanRate = InitializeDataRateProperty(channel, cmDDK.CreateDouble(0.5, 32.0, 1), DetectorType.PDA, true);
                InitializePDAProperties(channel, cmDDK);

                channel.AcquisitionOnCommand.OnCommand += AcquisitionOnCommand_OnCommand;
                channel.AcquisitionOffCommand.OnCommand += AcquisitionOffCommand_OnCommand;
                channel.OnDataFinished += ChannelSpectrum_OnDataFinished;

                // Since the PA800Plus module cannot accept any fractions of Herz, we are using 100 divided by the
                // spectral scan rate. This information is used by Chromeleon to calculate RelativePointTime.
                int timeStepFactor = (int)((100.0 / spectralScanRate) * 100);

                // 312 and 20000 are the factors of the fastest (32 Hz, 312.5 truncated) and
                // slowest (0.5 Hz) legal rates. A default of 1 Hz gives 10000.
                channel.TimeStepFactorProperty.DataType.Minimum = 312;
                channel.TimeStepFactorProperty.DataType.Maximum = 20000;
                channel.TimeStepFactorProperty.Writeable = false;
                channel.TimeStepFactorProperty.Update(timeStepFactor);

                channel.TimeStepDivisorProperty.DataType.Minimum = 1;
                channel.TimeStepDivisorProperty.DataType.Maximum = TimeStepDivisor;
                channel.TimeStepDivisorProperty.Writeable = false;
                channel.TimeStepDivisorProperty.Update(TimeStepDivisor);

                channel.SignalFactorProperty.Update(1000);

                // Lets Channel_OnDataFinished and the acquisition handlers recognise this channel
                // as the spectrum channel.
                channel.CustomData = ChannelType.Spectrum;

                channel.SetOwner(device);
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }

            return channel;
        }

        /// <summary>
        /// Inverse of WaveToDiode: diode 0 is 187 nm and diode 6 is 199 nm. Since 187 plus an even
        /// number is odd, results are always odd nm values.
        /// </summary>
        internal static float DiodeToWave(int diode)
        {
            return DiodeWavelengthBase + 2 * diode;
        }

        /// <summary>
        /// Creates one DDK property on a channel from the item definition with the given ID. Name,
        /// description, range, unit, audit level, default and writeability all come from the item.
        /// The item ID is stored in CustomData as a long, which Property_OnSetProperty unboxes to
        /// identify the change. Boolean, execute, comment and plain list items produce no property,
        /// and an unhandled data type throws.
        /// </summary>
        [Localizable(false)]
        private void InitializeCustomChannelProperty(IDevice channel, IDDK cmDDK, long itemId)
        {
            Logger.Log(DebugLevel.Verbose, $"itemId={itemId}");

            try
            {
                // The ID must exist in the item definitions, because the name is read from the
                // found item right away.
                Item currentItem = ItemCollection.Find(it => it.ID == itemId);
                string signalName = Util.ChromeleonizedString(currentItem.Name);

                // The PA800 returns Signal_Channel_1, Signal_Channel_2 and
                // Signal_Channel_3, however, the Chromeleon convention
                // requires that these variables are numbered starting
                // from zero. Therefore, we need to remove these numbers.
                // We chromelonize strings when creating them.
                signalName = signalName.Replace("_Channel_1", "").Replace("_Channel_2", "").Replace("_Channel_3", "").Replace("_Peak_Channel", "").Replace("_Channel_Peak", "").Replace("_Channel_Reference", "");

                // A LIST item with entries and a non-boolean return type becomes a named-value
                // integer (LISTITEM). Any other LIST item is treated as its return type; for
                // example, an empty list returning FLOAT becomes a float property.
                DataType dataType;

                if (currentItem.DataType == DataType.LIST)
                {
                    if (currentItem.List.Count > 0 && currentItem.Return != DataType.BOOLEAN)
                    {
                        dataType = DataType.LISTITEM;
                    }
                    else
                    {
                        dataType = currentItem.Return;
                    }
                }
                else
                {
                    dataType = currentItem.DataType;
                }

                switch (dataType)
                {
                    case DataType.BOOLEAN:
                        // Skipped
                        Logger.Log(DebugLevel.Verbose, $"Skipped ItemID={currentItem.ID}, Name={signalName} because it has data type={dataType}");
                        break;
                    case DataType.EXECUTE:
                        // Skipped
                        Logger.Log(DebugLevel.Verbose, $"Skipped ItemID={currentItem.ID}, Name={signalName} because it has data type={dataType}");
                        break;
                    case DataType.INTEGER:
                        // Missing limits fall back to the full int range. Convert.ToInt32 of a
                        // string uses the current culture here.
                        int minInt = string.IsNullOrEmpty(currentItem.MinValue) ? int.MinValue : Convert.ToInt32(currentItem.MinValue);
                        int maxInt = string.IsNullOrEmpty(currentItem.MaxValue) ? int.MaxValue : Convert.ToInt32(currentItem.MaxValue);
                        ITypeInt atInt = cmDDK.CreateInt(minInt, maxInt);
                        atInt.Unit = currentItem.Units;
                        IIntProperty intProperty = channel.CreateProperty(signalName, currentItem.Description, atInt);
                        // Items defined as LIST are read-only unless DirectControl is set; all
                        // other items are writeable. Only writeable properties are routed to
                        // Property_OnSetProperty, and the same rule repeats in every branch below.
                        intProperty.Writeable = currentItem.DataType != DataType.LIST || currentItem.DirectControl;
                        if (intProperty.Writeable)
                        {
                            intProperty.OnSetProperty += Property_OnSetProperty;
                        }
                        intProperty.AuditLevel = Util.ParseAuditLevel(currentItem.AuditLevel);
                        intProperty.CustomData = currentItem.ID;
                        int defaultInt;
                        // A default that is not an integer leaves the property without an initial
                        // value.
                        if (int.TryParse(currentItem.DefaultValue, out defaultInt))
                        {
                            intProperty.Update(defaultInt);
                        }
                        break;
                    case DataType.FLOAT:
                        // Float limits and the default are parsed with the invariant culture, so
                        // '.' is the decimal separator regardless of system settings. Missing
                        // Digits means 0 decimals.
                        double minDouble = string.IsNullOrEmpty(currentItem.MinValue) ? double.MinValue : Convert.ToDouble(currentItem.MinValue, CultureInfo.InvariantCulture);
                        double maxDouble = string.IsNullOrEmpty(currentItem.MaxValue) ? double.MaxValue : Convert.ToDouble(currentItem.MaxValue, CultureInfo.InvariantCulture);
                        int digits = string.IsNullOrEmpty(currentItem.Digits) ? 0 : Convert.ToInt32(currentItem.Digits);
                        ITypeDouble atDouble = cmDDK.CreateDouble(
                            minDouble,
                            maxDouble,
                            digits);
                        string description;
                        // Pressure items are defined in PSI. Both the unit and any PSI text in the
                        // description are replaced by the configured PressureUnit description.
                        if (currentItem.ConventionType == ConventionType.PRESSURE)
                        {
                            atDouble.Unit = PA800PlusResources.Enum.GetEnumDescription(PressureUnit);
                            description = currentItem.Description.Replace(PA800PlusResources.Enum.GetEnumDescription(PressureUnit.PSI), PA800PlusResources.Enum.GetEnumDescription(PressureUnit));
                        }
                        else
                        {
                            atDouble.Unit = currentItem.Units;
                            description = currentItem.Description;
                        }
                        IDoubleProperty doubleProperty = channel.CreateProperty(
                            signalName,
                            description,
                            atDouble);
                        doubleProperty.Writeable = currentItem.DataType != DataType.LIST || currentItem.DirectControl;
                        if (doubleProperty.Writeable)
                        {
                            doubleProperty.OnSetProperty += Property_OnSetProperty;
                        }
                        doubleProperty.AuditLevel = Util.ParseAuditLevel(currentItem.AuditLevel);
                        doubleProperty.CustomData = currentItem.ID;
                        double defaultDouble;
                        // Only a leading sign and a decimal point are allowed: '-1.5' parses, but
                        // '1e3' and '1,000' do not, and the property then gets no default.
                        if (double.TryParse(currentItem.DefaultValue,
                                             NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                             CultureInfo.InvariantCulture,
                                             out defaultDouble))
                        {
                            doubleProperty.Update(defaultDouble);
                        }
                        break;
                    case DataType.STRING:
                        // String properties hold up to 30 characters, and the item's default text
                        // is always written into them.
                        ITypeString atString = cmDDK.CreateString(30);
                        IStringProperty stringProperty = channel.CreateProperty(
                            signalName,
                            currentItem.Description,
                            atString);
                        stringProperty.Writeable = currentItem.DataType != DataType.LIST || currentItem.DirectControl;
                        if (stringProperty.Writeable)
                        {
                            stringProperty.OnSetProperty += Property_OnSetProperty;
                        }
                        stringProperty.AuditLevel = Util.ParseAuditLevel(currentItem.AuditLevel);
                        stringProperty.CustomData = currentItem.ID;
                        stringProperty.Update(currentItem.DefaultValue);
                        break;
                    case DataType.LIST:
                        Logger.Log(DebugLevel.Verbose, $"Skipped ItemID={currentItem.ID}, Name={signalName} because it has data type={dataType}");
                        break;
                    case DataType.COMMENT:
                        // Skipped
                        Logger.Log(DebugLevel.Verbose, $"Skipped ItemID={currentItem.ID}, Name={signalName} because it has data type={dataType}");
                        break;
                    case DataType.LISTITEM:
                        // Named values are numbered upward from MinValue in list order: MinValue 0
                        // with entries A, B, C gives A=0, B=1, C=2. After the type is created,
                        // minEnum serves only as this running counter.
                        int minEnum = Convert.ToInt32(currentItem.MinValue);
                        int maxEnum = Convert.ToInt32(currentItem.MaxValue);
                        ITypeInt atEnum = cmDDK.CreateInt(minEnum, maxEnum);
                        atEnum.Unit = currentItem.Units;
                        foreach (ListItem listItem in currentItem.List)
                        {
                            string name = Util.ChromeleonizedString(listItem.Value);
                            atEnum.AddNamedValue(name, minEnum++);
                        }
                        IIntProperty enumProperty = channel.CreateProperty(
                            signalName,
                            currentItem.Description,
                            atEnum);
                        enumProperty.Writeable = currentItem.DataType != PA800PlusResources.DataType.LIST || currentItem.DirectControl;
                        if (enumProperty.Writeable)
                        {
                            enumProperty.OnSetProperty += Property_OnSetProperty;
                        }
                        enumProperty.AuditLevel = Util.ParseAuditLevel(currentItem.AuditLevel);
                        enumProperty.CustomData = currentItem.ID;
                        int defaultInteger;
                        if (int.TryParse(currentItem.DefaultValue, out defaultInteger))
                        {
                            enumProperty.Update(defaultInteger);
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Creates the LIF gain selector: an int property limited to 1, 10, 100 and 1000 and shown
        /// as x1, x10, x100 and x1000. It is always writeable, and it routes changes to
        /// Property_OnSetProperty with its item ID.
        /// </summary>
        private void InitializeDynamicRangeProperty(IDevice channel, IDDK cmDDK, long itemId)
        {
            Logger.Log(DebugLevel.Verbose, $"itemId={itemId}");

            try
            {
                Item currentItem = ItemCollection.Find(it => it.ID == itemId);
                string signalName = Util.ChromeleonizedString(currentItem.Name);

                // The PA800 returns Signal_Channel_1, Signal_Channel_2,
                // however, the Chromeleon convention requires that these
                // variables are numbered starting from zero. Therefore,
                // we need to remove these numbers.
                // We chromelonize strings when creating them.
                signalName = signalName.Replace("_Channel_1", "").Replace("_Channel_2", "");

                // The enum type for this property stores the
                // actual gain values in the legal values. The named values are set to a string representation of
                // these gain values for the user interface.
                List<int> legalValues = new List<int> { 1, 10, 100, 1000 };
                int minimum = legalValues[0];
                int maximum = legalValues[legalValues.Count - 1];

                ITypeInt atInt = cmDDK.CreateInt(minimum, maximum);

                atInt.LegalValues = legalValues.ToArray();
                atInt.EnforceLegalValues = true;

                foreach (int currentValue in legalValues)
                {
                    string namedValue = string.Format("x{0}", currentValue);
                    atInt.AddNamedValue(namedValue, currentValue);
                }

                IIntProperty intProperty = channel.CreateProperty(
                    signalName,
                    PA800PlusResources.Properties.Resources.DynamicRangeProperty_HelpText,
                    atInt);
                // The item's DefaultValue is an index into legalValues, so '2' selects 100. An
                // index outside 0..3 throws.
                int value = legalValues[Convert.ToInt32(currentItem.DefaultValue)];
                intProperty.Update(value);
                intProperty.Writeable = true;
                intProperty.OnSetProperty += Property_OnSetProperty;
                intProperty.CustomData = currentItem.ID;
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Creates the sampling-rate property on the given device from item 69 (spectra) or 70 (2D
        /// signal) and returns its default. Legal rates are powers of two from 0.5 to 32, capped at
        /// 16 for the LIF 2D rate. The default is the list entry that DefaultValue indexes;
        /// DefaultValue '2', for example, picks List[2]. A failure is written to the console and
        /// rethrown.
        /// </summary>
        private double InitializeDataRateProperty(IDevice device, ITypeDouble dcrType, DetectorType detectorType, bool isSpectralRate = false)
        {
            double defaultValue;

            try
            {
                // We arbitrarily chose this item ID as property name.
                Item currentItem = isSpectralRate ? ItemCollection.Find(it => it.ID == 69L) :
                                                    ItemCollection.Find(it => it.ID == 70L);

                double[] possibleValues;

                if (isSpectralRate)
                {
                    possibleValues = new[] { 0.5, 1, 2, 4, 8, 16, 32 };
                }
                else
                {
                    if (detectorType != DetectorType.LIF)
                    {
                        possibleValues = new[] { 0.5, 1, 2, 4, 8, 16, 32 };
                    }
                    else
                    {
                        possibleValues = new[] { 0.5, 1, 2, 4, 8, 16 };
                    }
                }

                // The passed type is reshaped here: minimum, maximum and legal values come from
                // possibleValues, whatever range the caller gave CreateDouble.
                dcrType.LegalValues = possibleValues;
                dcrType.EnforceLegalValues = true;
                dcrType.Maximum = possibleValues[possibleValues.Length - 1];
                dcrType.Minimum = possibleValues[0];
                dcrType.Unit = currentItem.Units;

                IDoubleProperty doubleProperty = device.CreateProperty(
                    Util.ChromeleonizedString(currentItem.Name),
                    currentItem.Description,
                    dcrType);

                // The entry text is parsed with the invariant culture, so a list value such as
                // '0.5' reads the same on every system.
                double value = Convert.ToDouble(currentItem.List[Convert.ToInt32(currentItem.DefaultValue)].Value, CultureInfo.InvariantCulture);
                doubleProperty.Update(value);
                doubleProperty.Writeable = true;
                doubleProperty.OnSetProperty += Property_OnSetProperty;
                doubleProperty.CustomData = currentItem.ID;

                defaultValue = value;
                Logger.Log(DebugLevel.Verbose, $"detectorType={detectorType}, Default scanRate={defaultValue} {currentItem.Units}");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            return defaultValue;
        }

        /// <summary>
        /// Configures the 3D channel's built-in minimum wavelength, maximum wavelength and bunch
        /// width properties from items 129, 130 and 131. Each gets its range and unit from the
        /// item, stores the item ID in CustomData, is writeable, and starts at the item default.
        /// Changes reach Property_OnSetProperty, whose setters mirror them into the cached spectral
        /// settings.
        /// </summary>
        private void InitializePDAProperties(
            IPDAChannel channel,
            IDDK cmDDK)
        {
            Logger.Log(DebugLevel.Verbose);

            try
            {
                // 3D minimum nm
                {
                    Item item = ItemCollection.Find(it => it.ID == 129L);
                    ITypeDouble atDouble = cmDDK.CreateDouble(Convert.ToDouble(item.MinValue, CultureInfo.InvariantCulture), Convert.ToDouble(item.MaxValue, CultureInfo.InvariantCulture), 0);
                    atDouble.Unit = item.Units;
                    channel.MinimumWavelengthProperty.DataType = atDouble;
                    channel.MinimumWavelengthProperty.CustomData = item.ID;
                    channel.MinimumWavelengthProperty.Writeable = true;
                    // DefaultValue must be an integer string, because Convert.ToInt32 of a string
                    // does not accept decimals.
                    channel.MinimumWavelengthProperty.Update(Convert.ToInt32(item.DefaultValue));
                    channel.MinimumWavelengthProperty.OnSetProperty += Property_OnSetProperty;
                }

                {
                    Item item = ItemCollection.Find(it => it.ID == 130L);
                    ITypeDouble atDouble = cmDDK.CreateDouble(Convert.ToDouble(item.MinValue, CultureInfo.InvariantCulture), Convert.ToDouble(item.MaxValue, CultureInfo.InvariantCulture), 0);
                    atDouble.Unit = item.Units;
                    channel.MaximumWavelengthProperty.DataType = atDouble;
                    channel.MaximumWavelengthProperty.CustomData = item.ID;
                    channel.MaximumWavelengthProperty.Writeable = true;
                    channel.MaximumWavelengthProperty.Update(Convert.ToInt32(item.DefaultValue));
                    channel.MaximumWavelengthProperty.OnSetProperty += Property_OnSetProperty;
                }

                {
                    // Bunch width is limited to the item's list entries. These are parsed with the
                    // current culture, unlike the invariant-culture range.
                    Item item = ItemCollection.Find(it => it.ID == 131L);
                    ITypeDouble atDouble = cmDDK.CreateDouble(Convert.ToDouble(item.MinValue, CultureInfo.InvariantCulture), Convert.ToDouble(item.MaxValue, CultureInfo.InvariantCulture), 0);
                    atDouble.Unit = item.Units;
                    List<double> possibleValues = new List<double>();
                    foreach (ListItem listItem in item.List)
                    {
                        possibleValues.Add(Convert.ToDouble(listItem.Value));
                    }
                    atDouble.LegalValues = possibleValues.ToArray();
                    atDouble.EnforceLegalValues = true;
                    channel.BunchWidthProperty.DataType = atDouble;
                    channel.BunchWidthProperty.CustomData = item.ID;
                    channel.BunchWidthProperty.Writeable = true;
                    channel.BunchWidthProperty.Update(Convert.ToInt32(item.DefaultValue));
                    channel.BunchWidthProperty.OnSetProperty += Property_OnSetProperty;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Adds a No/Yes switch named Use_Reference_Channel to a PDA signal channel, starting at No
        /// (0). The item ID chosen by channel type is what Property_OnSetProperty forwards.
        /// SignalReference and other types throw ArgumentOutOfRangeException, and Create2DChannel
        /// calls this only for Signal1, Signal2, Signal3 and SignalPeak.
        /// </summary>
        private void InitializeUseReferenceChannelProperty(IDevice channel)
        {
            Logger.Log(DebugLevel.Verbose);

            try
            {
                ChannelType channelType = (ChannelType)channel.CustomData;
                long itemId = 0;
                switch (channelType)
                {
                    case ChannelType.Signal1:
                        itemId = 135L;
                        break;
                    case ChannelType.Signal2:
                        itemId = 177L;
                        break;
                    case ChannelType.Signal3:
                        itemId = 178L;
                        break;
                    case ChannelType.SignalPeak:
                        itemId = 179L;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                IIntProperty property = channel.CreateBooleanProperty("Use_Reference_Channel", PA800PlusResources.Properties.Resources.SubtractReferenceChannelData_HelpText, PA800PlusResources.Properties.Resources.No, PA800PlusResources.Properties.Resources.Yes);
                const int value = 0;
                property.Update(value);
                property.OnSetProperty += Property_OnSetProperty;
                property.CustomData = itemId;
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Gives a PDA signal channel its standard CurrentWavelength and BandWidth properties. Each
        /// channel type has its own pair of item IDs; Signal2, for example, uses 107 and 108. Each
        /// property takes min, max, unit and default from its item and routes changes with its ID.
        /// Failures are written to the console and rethrown.
        /// </summary>
        private void InitializeWavelengthAndBandwidthProperty(IChannel channel, IDDK cmDDK)
        {
            Logger.Log(DebugLevel.Verbose);

            try
            {
                ChannelType channelType = (ChannelType)channel.CustomData;
                long wavelengthItemId = 0;
                long bandwidthItemId = 0;
                switch (channelType)
                {
                    case ChannelType.Signal1:
                        wavelengthItemId = 105L;
                        bandwidthItemId = 106L;
                        break;
                    case ChannelType.Signal2:
                        wavelengthItemId = 107L;
                        bandwidthItemId = 108L;
                        break;
                    case ChannelType.Signal3:
                        wavelengthItemId = 109L;
                        bandwidthItemId = 110L;
                        break;
                    case ChannelType.SignalPeak:
                        wavelengthItemId = 111L;
                        bandwidthItemId = 112L;
                        break;
                    case ChannelType.SignalReference:
                        wavelengthItemId = 113L;
                        bandwidthItemId = 114L;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // bandmin nm
                {
                    Item item = ItemCollection.Find(item2 => item2.ID == wavelengthItemId);
                    ITypeInt atInt = cmDDK.CreateInt(Convert.ToInt32(item.MinValue), Convert.ToInt32(item.MaxValue));
                    atInt.Unit = item.Units;
                    IIntProperty intProperty = channel.CreateStandardProperty(StandardPropertyID.CurrentWavelength, atInt);
                    intProperty.CustomData = wavelengthItemId;
                    intProperty.Update(Convert.ToInt32(item.DefaultValue));
                    intProperty.OnSetProperty += Property_OnSetProperty;
                }

                // bandwdt nm
                {
                    Item item = ItemCollection.Find(item2 => item2.ID == bandwidthItemId);
                    ITypeInt atInt = cmDDK.CreateInt(Convert.ToInt32(item.MinValue), Convert.ToInt32(item.MaxValue));
                    atInt.Unit = item.Units;
                    IIntProperty intProperty = channel.CreateStandardProperty(StandardPropertyID.BandWidth, atInt);
                    intProperty.CustomData = bandwidthItemId;
                    intProperty.Update(Convert.ToInt32(item.DefaultValue));
                    intProperty.OnSetProperty += Property_OnSetProperty;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Creates the UV channel's CurrentWavelength property, limited to the configured filter
        /// wavelengths above 0. Example: filters 214, 0 and 254 give legal values 214 and 254, and
        /// the property starts at 214. With no usable filter the only listed value is 0, which is
        /// not enforced, and the property starts at 0. A failure here is logged and not rethrown,
        /// so channel creation continues without the property.
        /// </summary>
        private void InitializeWavelengthChannel1(IDevice device, IDDK cmDDK)
        {
            Logger.Log(DebugLevel.Verbose);

            try
            {
                Item item = ItemCollection.Find(it => it.ID == 95L);
                ITypeInt atInt = cmDDK.CreateInt(Convert.ToInt32(item.MinValue), Convert.ToInt32(item.MaxValue));

                List<int> possibleValues = ConfigurationParser.GetUVFilters().FindAll(wl => wl > 0);

                if (possibleValues.Count > 0)
                {
                    atInt.LegalValues = possibleValues.ToArray();
                    atInt.EnforceLegalValues = true;
                }
                else
                {
                    atInt.LegalValues = new int[1];
                }

                atInt.Unit = item.Units;
                IIntProperty intProperty = device.CreateStandardProperty(StandardPropertyID.CurrentWavelength, atInt);
                intProperty.CustomData = item.ID;
                intProperty.Writeable = true;
                intProperty.Update(atInt.LegalValues[0]);
                intProperty.OnSetProperty += Property_OnSetProperty;
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
            }
        }

        /// <summary>
        /// Removes a finished channel from the acquiring set. If that emptied a set that was not
        /// empty before, it ends the run: AbortRun for an instrument method, StopDataCollection
        /// otherwise. Example: with {Signal1, Voltage}, Signal1 finishing only shrinks the set, and
        /// Voltage finishing triggers the stop. A channel not in the set, or a set that was already
        /// empty, triggers nothing. With endOfData true the DDK is also told that the channel has
        /// no more data.
        /// </summary>
        private void OnDataFinished(IDevice channel, bool endOfData)
        {
            string reason = endOfData ? "EndOfData signal" : "OnDataFinished event";
            Logger.LogInfo(DebugLevel.Verbose, $"{channel.Name}, reason={reason}");

            // Each call writes an audit trail entry, including repeated calls for the same
            // channel.
            channel.AuditMessage(AuditLevel.AuditTrailSystem, string.Format(PA800PlusResources.Properties.Resources.AuditMessage_OnDataFinished_called_for_channel, channel.Name));

            try
            {
                // The count before removal feeds removedLastChannel. This stops a finish on an
                // already empty set from stopping the instrument a second time.
                bool doIt = m_acquiringChannels.Count > 0;
                bool removedLastChannel;

                lock (m_lockAcquiringChannels)
                {
                    if (m_acquiringChannels.Contains(channel))
                    {
                        m_acquiringChannels.Remove(channel);
                    }
                    removedLastChannel = doIt && m_acquiringChannels.Count == 0;
                }

                if (removedLastChannel && CurrentInstrumentMethodType == InstrumentMethodTypeID.InstrumentMethod)
                {
                    Logger.Log(DebugLevel.Verbose, "Calling AbortRun()");
                    CommunicationLayer.AbortRun();
                }
                else if (removedLastChannel)
                {
                    Logger.Log(DebugLevel.Verbose, $"removedLastChannel=true, Calling StopDataCollection(). CurrentInstrumentMethodType={CurrentInstrumentMethodType}");
                    CommunicationLayer.StopDataCollection();
                }
                else
                {
                    Logger.Log(DebugLevel.Verbose, $"removedLastChannel=false, InstrumentMethodType={CurrentInstrumentMethodType}");
                }

                if (endOfData)
                {
                    NoMoreData(channel, reason);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// True only in the TestingSignal, ContinuousAcquisition or SynchronousAcquisition states.
        /// A missing state value counts as disabled, and other non-Inactive states are logged.
        /// Callers check Channel3D for null first.
        /// </summary>
        private bool IsChannel3DEnabled()
        {
            bool result;

            try
            {
                if (Channel3D.AcquisitionStateProperty?.Value != null)
                {
                    AcquisitionState state = (AcquisitionState)Channel3D.AcquisitionStateProperty.Value.Value;

                    result = state == AcquisitionState.TestingSignal ||
                             state == AcquisitionState.ContinuousAcquisition ||
                             state == AcquisitionState.SynchronousAcquisition;

                    if (!result && state != AcquisitionState.Inactive)
                    {
                        Logger.LogInfo(DebugLevel.Verbose, $"AcquisitionState={state}");
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Drains every spectrum waiting in the communication layer and writes each one to the 3D
        /// channel while that channel is acquiring. Spectra that arrive while it is not acquiring
        /// are read and dropped. When the layer reports end of data, it sets EndOfScanData and
        /// finishes the 3D channel with endOfData true.
        /// </summary>
        private void ProcessScanData()
        {
            Logger.Log(DebugLevel.Gory);

            try
            {
                bool endOfData;
                ScanData scanData;
                // endOfData is an out argument, so after the loop it holds the value from the last
                // call, including the call that returned false.
                while (CommunicationLayer.GetScanData(out endOfData, out scanData))
                {
                    HasAcquiredScanData = true;

                    Logger.Log(DebugLevel.Gory, ": Data Spectrum: TimeTick    : " + scanData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8));
                    Logger.Log(DebugLevel.Gory, ": Data Spectrum: Time (min)  : " + TicksToMinutes(scanData.timeTick));
                    Logger.Log(DebugLevel.Gory, ": Data Spectrum: Info        : " + scanData.info);
                    Logger.Log(DebugLevel.Gory, ": Data Spectrum: ScanFrom    : " + scanData.scanFrom);
                    Logger.Log(DebugLevel.Gory, ": Data Spectrum: ScanTo      : " + scanData.scanTo);
                    Logger.Log(DebugLevel.Gory, ": Data Spectrum: ScanInterval: " + scanData.scanInterval);
                    Logger.Log(DebugLevel.Gory, ": Data Spectrum: No Diodes   : " + scanData.diode?.Length);
                    if (scanData.diode != null)
                    {
                        for (int index = 0; index < scanData.diode.Length; index++)
                        {
                            Logger.Log(DebugLevel.Gory, $": Data Spectrum: Diodes[{index}]    : {scanData.diode[index]}");
                        }
                    }
                    Logger.Log(endOfData ? DebugLevel.Verbose : DebugLevel.Gory, $": Data Spectrum: endOfData   : {endOfData}");

                    // The scan is drained either way, so endOfData is seen; data points are computed
                    // only when the 3D channel exists, because CalculateDataPoints reads its
                    // properties.
                    if (Channel3D != null && IsChannel3DEnabled())
                    {
                        int[] dataPoints = CalculateDataPoints(scanData.diode);
                        try
                        {
                            // The post-increment numbers spectra 0, 1, 2 and so on since the
                            // spectrum channel was switched on. An InvalidOperationException from
                            // UpdateData drops only that spectrum, and the loop goes on.
                            Channel3D.UpdateData(false, m_numberOfSpectraReceived++, dataPoints);
                            Logger.Log(DebugLevel.Verbose, $"datapoint[0]={dataPoints[0]}, numberOfSpectraReceived={m_numberOfSpectraReceived}");
                        }
                        catch (InvalidOperationException e)
                        {
                            Logger.LogError(DebugLevel.Verbose, $"{e}");
                        }
                    }
                }

                // OnDataFinished then removes the 3D channel from the acquiring set and calls
                // NoMoreData on it.
                if (endOfData)
                {
                    EndOfScanData.Set();
                    if (Channel3D != null)
                    {
                        OnDataFinished(Channel3D, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Drains the waiting 2D records and forwards each value to its channel when that channel
        /// is acquiring. Channel lookups and enabled states are taken once per call, so a channel
        /// switched on during a call receives data from the next poll on. Detector signals are
        /// divided by m_powerFactor, voltage and current pass unchanged, and pressure is converted
        /// from PSI. All point times come from TicksToMilliseconds.
        /// </summary>
        private void ProcessXgmData()
        {
            Logger.Log(DebugLevel.Gory);

            try
            {
                bool endOfData;

                // Find yields null for types this detector lacks, such as Signal3 on UV.
                // IsChannel2DEnabled returns false for null, so those channels are never
                // dereferenced below.
                Channel2D channel1 = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.Signal1);
                Channel2D channel2 = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.Signal2);
                Channel2D channel3 = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.Signal3);
                Channel2D channelPeak = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.SignalPeak);
                Channel2D channelReference = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.SignalReference);
                Channel2D channelVoltage = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.Voltage);
                Channel2D channelCurrent = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.Current);
                Channel2D channelCartridgeTemperature = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.CartridgeTemperature);
                Channel2D channelStorageTemperature = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.StorageTemperature);
                Channel2D channelPressure = Channels2D.Find(chan => (ChannelType)chan.Channel.CustomData == ChannelType.Pressure);

                // Enabled states are sampled here, before the loop, and not rechecked for each
                // record.
                bool isChannel1_Enabled = IsChannel2DEnabled(channel1);
                bool isChannel2_Enabled = IsChannel2DEnabled(channel2);
                bool isChannel3_Enabled = IsChannel2DEnabled(channel3);
                bool isChannelPeakEnabled = IsChannel2DEnabled(channelPeak);
                bool isChannelReferenceEnabled = IsChannel2DEnabled(channelReference);
                bool isChannelVoltageEnabled = IsChannel2DEnabled(channelVoltage);
                bool isChannelCurrentEnabled = IsChannel2DEnabled(channelCurrent);
                bool isChannelCartridgeTemperatureEnabled = IsChannel2DEnabled(channelCartridgeTemperature);
                bool isChannelStorageTemperatureEnabled = IsChannel2DEnabled(channelStorageTemperature);
                bool isChannelPressureEnabled = IsChannel2DEnabled(channelPressure);

                XgmData xgmData;
                while (CommunicationLayer.GetXgmData(out xgmData, out endOfData))
                {
                    HasAcquiredXGMData = true;

                    Logger.Log(DebugLevel.Gory, $"xgmData : TimeInMinutes: {TicksToMinutes(xgmData.timeTick)}");

                    Logger.Log(DebugLevel.VeryVerbose, $"Channel1        : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.channel1.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannel1_Enabled)
                    {
                        // Example, non-LIF: raw 268435456 / 268435.456 = 1000. LIF: raw 2097152 /
                        // 2097152 = 1.0.
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), (xgmData.channel1 / m_powerFactor))
                        };
                        channel1.Channel.UpdateDataEx(dataPointEx);
                    }

                    Logger.Log(DebugLevel.VeryVerbose, $"Channel2        : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.channel2.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannel2_Enabled)
                    {
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), (xgmData.channel2 / m_powerFactor))
                        };
                        channel2.Channel.UpdateDataEx(dataPointEx);
                    }

                    Logger.Log(DebugLevel.VeryVerbose, $"Channel3        : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.channel3.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannel3_Enabled)
                    {
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), (xgmData.channel3 / m_powerFactor))
                        };
                        channel3.Channel.UpdateDataEx(dataPointEx);
                    }

                    Logger.Log(DebugLevel.VeryVerbose, $"ChannelPeak     : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.channelPeak.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannelPeakEnabled)
                    {
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), (xgmData.channelPeak / m_powerFactor))
                        };
                        channelPeak.Channel.UpdateDataEx(dataPointEx);
                    }

                    Logger.Log(DebugLevel.VeryVerbose, $"ChannelRef      : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.channelReference.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannelReferenceEnabled)
                    {
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), (xgmData.channelReference / m_powerFactor))
                        };
                        channelReference.Channel.UpdateDataEx(dataPointEx);
                    }

                    Logger.Log(DebugLevel.VeryVerbose, $"ChannelVoltage  : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.voltage.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannelVoltageEnabled)
                    {
                        // Voltage is written as received, without the power factor.
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), xgmData.voltage)
                        };
                        channelVoltage.Channel.UpdateDataEx(dataPointEx);
                    }

                    Logger.Log(DebugLevel.VeryVerbose, $"ChannelCurrent  : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.current.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannelCurrentEnabled)
                    {
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), xgmData.current)
                        };
                        channelCurrent.Channel.UpdateDataEx(dataPointEx);
                    }
                    // A temperature of exactly 0 is not forwarded, and its log line is written
                    // only when the value is forwarded.
                    if (xgmData.capillaryTemperature != default(float) && isChannelCartridgeTemperatureEnabled)
                    {
                        Logger.Log(DebugLevel.VeryVerbose, $"ChannelCapillary: TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.capillaryTemperature.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), xgmData.capillaryTemperature)
                        };
                        channelCartridgeTemperature.Channel.UpdateDataEx(dataPointEx);
                    }
                    if (xgmData.garageTemperature != default(float) && isChannelStorageTemperatureEnabled)
                    {
                        Logger.Log(DebugLevel.VeryVerbose, $"ChannelGarage   : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.garageTemperature.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), xgmData.garageTemperature)
                        };
                        channelStorageTemperature.Channel.UpdateDataEx(dataPointEx);
                    }

                    Logger.Log(DebugLevel.VeryVerbose, $"ChannelPressure : TimeTick: {xgmData.timeTick.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength8)}, Data: {xgmData.pressure.ToString(CultureInfo.InvariantCulture).PadLeft(PadLength12)}");
                    if (isChannelPressureEnabled)
                    {
                        // Pressure arrives in PSI and is converted to the configured PressureUnit
                        // before it is written.
                        DataPointEx[] dataPointEx = new[]
                        {
                            new DataPointEx(TicksToMilliseconds(xgmData.timeTick), Util.ConvertPSIToCurrentPressureUnit(xgmData.pressure, PressureUnit, 2))
                        };
                        channelPressure.Channel.UpdateDataEx(dataPointEx);
                    }
                }

                // On end of data every 2D channel is finished with endOfData true, and each one
                // gets NoMoreData. If a 2D channel empties the acquiring set, that call ends the
                // run.
                if (endOfData)
                {
                    EndOfXGMData.Set();
                    foreach (Channel2D channel2D in Channels2D)
                    {
                        OnDataFinished(channel2D.Channel, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Same state test as IsChannel3DEnabled, but null-safe along the whole chain. A missing
        /// channel, channel or state value gives false.
        /// </summary>
        private static bool IsChannel2DEnabled(Channel2D channel)
        {
            bool result;

            try
            {
                if (channel?.Channel?.AcquisitionStateProperty?.Value != null)
                {
                    AcquisitionState state = (AcquisitionState)channel.Channel.AcquisitionStateProperty.Value.Value;

                    result = state == AcquisitionState.TestingSignal ||
                             state == AcquisitionState.ContinuousAcquisition ||
                             state == AcquisitionState.SynchronousAcquisition;

                    if (!result && state != AcquisitionState.Inactive)
                    {
                        Logger.LogInfo(DebugLevel.Verbose, $"channel={channel.Channel.Name}, AcquisitionState={state}");
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Central handler for every property that subscribed here. It recovers the item ID from
        /// CustomData, which must be a boxed long or the cast throws, and the new value from the
        /// typed event args. It updates the cached spectral settings for items 69 (scan rate), 129
        /// and 130 (range) and 131 (bunch width), then raises OnSetProperty with the original args
        /// in every case. Args of an unexpected type leave the ID at 0, so only the forwarding
        /// happens.
        /// </summary>
        private void Property_OnSetProperty(SetPropertyEventArgs args)
        {
            try
            {
                long itemID = 0;
                object value = null;

                switch (args.Property.ValueType)
                {
                    case ITypeDouble _:
                        if (args.Property is IDoubleProperty doubleProperty)
                        {
                            if (!(args is SetDoublePropertyEventArgs doubleArgs))
                            {
                                break;
                            }

                            Logger.Log(DebugLevel.Verbose, $"ValueType={args.Property.ValueType}, ID={(long)doubleProperty.CustomData}, Name={doubleProperty.Name}, Owner={doubleProperty.Owner.Name}, Value={doubleArgs.NewValue}");
                            itemID = (long)(doubleProperty.CustomData);
                            value = doubleArgs.NewValue;
                        }
                        break;
                    case ITypeInt _:
                        if (args.Property is IIntProperty intProperty)
                        {
                            if (!(args is SetIntPropertyEventArgs intArgs))
                            {
                                break;
                            }

                            Logger.Log(DebugLevel.Verbose, $"ValueType={args.Property.ValueType}, ID={(long)intProperty.CustomData}, Name={intProperty.Name}, Owner={intProperty.Owner.Name}, Value={intArgs.NewValue}");
                            itemID = (long)(intProperty.CustomData);
                            value = intArgs.NewValue;
                        }
                        break;
                    case ITypeString _:
                        if (args.Property is IStringProperty stringProperty)
                        {
                            if (!(args is SetStringPropertyEventArgs stringArgs))
                            {
                                break;
                            }

                            Logger.Log(DebugLevel.Verbose, $"ValueType={args.Property.ValueType}, ID={(long)stringProperty.CustomData}, Name={stringProperty.Name}, Owner={stringProperty.Owner.Name}, Value={stringArgs.NewValue}");
                            itemID = (long)(stringProperty.CustomData);
                            value = stringArgs.NewValue;
                        }
                        break;
                }

                // Special handling for the SpectraSamplingRate and the SpectralRangeSettings.
                switch (itemID)
                {
                    // These four IDs belong to double properties, so the value is a boxed double.
                    // A null new value leaves the cached setting unchanged.
                    case 69L:
                        if (value != null)
                        {
                            SpectralScanRate = (double)value;
                        }
                        break;
                    case 129L:
                        if (value != null)
                        {
                            MinWavelength = (double)value;
                        }
                        break;
                    case 130L:
                        if (value != null)
                        {
                            MaxWavelength = (double)value;
                        }
                        break;
                    case 131L:
                        if (value != null)
                        {
                            BunchWidth = (double)value;
                        }
                        break;
                }

                // Forwarded for all items, including those without special handling above.
                OnSetProperty?.Invoke(args);
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Body of the 3D poll thread. It checks the stop event without blocking, runs
        /// ProcessScanData once more than 300 ms have passed, and sleeps 10 ms between checks, so a
        /// stop is noticed within about 10 ms plus one pass. A disposed stop event ends the thread
        /// quietly; other exceptions are logged and rethrown.
        /// </summary>
        private void Poll3DData()
        {
            Logger.Log(DebugLevel.Verbose);

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            try
            {
                while (!m_poll3DDataThreadShouldStop.WaitOne(0))
                {
                    if (sw.ElapsedMilliseconds > Poll3DDataInterval)
                    {
                        // The stopwatch restarts before processing, so the interval runs from one
                        // pass start to the next, and a slow pass shortens the wait that follows.
                        sw.Reset();
                        sw.Start();
                        ProcessScanData();
                    }
                    Thread.Sleep(10);
                }

                Logger.Log(DebugLevel.Verbose, "ScanDataPuller has finished");
            }
            catch (ObjectDisposedException e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }

        /// <summary>
        /// Ticks run at 32 per second, so 64 ticks is 2000 ms.
        /// </summary>
        private static double TicksToMilliseconds(int ticks)
        {
            return ticks / 32.0 * 1000;
        }

        /// <summary>
        /// 1920 ticks = 60 s = 1.0 min. The 1/60 factor is a float, so results carry float
        /// precision.
        /// </summary>
        private static double TicksToMinutes(int ticks)
        {
            return ticks / 32.0 * (1 / 60f);
        }

        /// <summary>
        /// Rounds to whole nm, subtracts 187 and halves with integer division. 199 nm gives 12 / 2
        /// = 6 and 200 nm gives 13 / 2 = 6, so each odd wavelength shares a diode with the even one
        /// above it.
        /// </summary>
        internal static int WaveToDiode(float waveLength)
        {
            return (((int)Math.Round(waveLength)) - DiodeWavelengthBase) / 2;
        }
        /// <summary>
        /// Body of the 2D poll thread, with the same timing and stop handling as Poll3DData, but it
        /// runs ProcessXgmData.
        /// </summary>
        private void Poll2DData()
        {
            Logger.Log(DebugLevel.Verbose);

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            try
            {
                while (!m_poll2DDataThreadShouldStop.WaitOne(0))
                {
                    if (sw.ElapsedMilliseconds > Poll2DDataInterval)
                    {
                        // As in Poll3DData, the restart marks the start of the pass, so the
                        // roughly 300 ms spacing includes processing time.
                        sw.Reset();
                        sw.Start();
                        ProcessXgmData();
                    }
                    Thread.Sleep(10);
                }

                Logger.Log(DebugLevel.Verbose, "XgmDataPuller has finished");
            }
            catch (ObjectDisposedException e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
            }
            catch (Exception e)
            {
                Logger.LogError(DebugLevel.Verbose, $"{e}");
                throw;
            }
        }
        #endregion
    }
}
