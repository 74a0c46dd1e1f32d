/*
 * Runs instrument methods and manual commands through the hosted driver against the simulator or
 * the GPIB test instrument. The checks cover the audit trail, the program the driver sent, the
 * instrument's items and the acquired data. A method run goes through StartSequence and
 * BatchPreflight, then PreflightEnd, TransferPreflightToRun and Execute for each sample; Run does
 * all of this, and Abort stops it. MethodRunTests share one connected simulator, so each test
 * returns it to Idle and restores any status it changed. Tests that need another driver state
 * build their own Hosted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Mivotor.Chromeleon.StandIn;
using PA800Plus.Tests.Driver;
using TORSANO.PA800Plus.Comm;
using Xunit;
using Xunit.Abstractions;
using HostedDriver = TORSANO.PA800Plus.Driver;

namespace PA800Plus.Tests.Method
{
    /// <summary>
    /// One simulated PDA instrument, connected and Idle, for the tests of a class. The simulator's
    /// own start-up takes 20 s; every test leaves it Idle.
    /// </summary>
    public sealed class ConnectedSimulator : IDisposable
    {
        /// <summary>
        /// true selects the simulator; the fixture owns it and disposes of it after the class's
        /// last test.
        /// </summary>
        internal readonly Hosted Hosted = new Hosted("PDA", true);

        public ConnectedSimulator()
        {
            Hosted.Connect();
            // Idle alone is not enough; the audit line shows start-up has finished. The 30 s limit
            // covers the simulator's 20 s.
            Assert.True(Hosted.WaitFor(() => Hosted.Int("Device_State") == 1 && Hosted.Audit.Any(a => a.Contains("ready for operation")), 30000));
        }

        /// <summary>
        /// Disposing of the Hosted ends the simulator shared by the class.
        /// </summary>
        public void Dispose() => Hosted.Dispose();
    }

    internal static class Methods
    {
        // A separation of 0.05 min after a 4 s injection: the shortest run the simulator plays
        // (10 s equilibration, 3 s before the injection and before the separation).
        internal const string Short =
            "0 Detector_Type = PDA\n" +
            "0 Cartridge_Temperature.TemperatureSetpoint = 25\n" +
            "0 Inject Outlet_Position=BO:A1 Inject_Type=Pressure Inject_Duration=4 Inject_Pressure=0.5\n" +
            "0 Separate Inlet_Position=BI:B1 Outlet_Position=BO:B1 Separation_Time=0.05 Separation_Voltage=15\n" +
            "0 Absorbance_1.AcquisitionOn\n" +
            "0 Voltage_Channel.AcquisitionOn\n" +
            "0 Spectrum.AcquisitionOn\n" +
            "0.04 StopDataCollection\n" +
            "0.05 Absorbance_1.AcquisitionOff\n" +
            "0.05 Voltage_Channel.AcquisitionOff\n" +
            "0.05 Spectrum.AcquisitionOff\n" +
            "0.05 End\n";

        /// <summary>
        /// Each position string makes one sample. The text is split into lines and read against the
        /// device before the run is built.
        /// </summary>
        internal static MethodRun Run(Hosted hosted, string text, params string[] positions) =>
            new MethodRun(hosted.Device, InstrumentMethod.Read(hosted.Device, text.Split('\n')), positions) { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>The time program the simulated instrument received.</summary>
        internal static List<TimeProgramStep> Sent(HostedDriver driver)
        {
            // Reads a private instance field by name. A renamed field makes GetField return null,
            // and the chain then fails with a NullReferenceException.
            object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
            // Follows the driver to its device and communication layer and returns the program it
            // last sent, so after several transfers this is the last sample's program.
            return (List<TimeProgramStep>)Field(Field(Field(driver, "m_pa800PlusDevice"), "m_communicationLayer"), "m_timeProgram");
        }

        /// <summary>
        /// Item data can be numbers or text; invariant formatting keeps a decimal point for
        /// comparison.
        /// </summary>
        internal static string Data(TimeProgramStep step) => Convert.ToString(step.ItemData, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// xUnit creates the fixture once and hands the same simulator to every test of the class.
    /// </summary>
    public class MethodRunTests : IClassFixture<ConnectedSimulator>
    {
        private readonly Hosted m_hosted;
        private readonly ITestOutputHelper m_output;

        public MethodRunTests(ConnectedSimulator simulator, ITestOutputHelper output) { m_hosted = simulator.Hosted; m_output = output; }

        /// <summary>
        /// The audit grows across the shared instance, so each test records its length first and
        /// reads only the later lines.
        /// </summary>
        private string[] AuditSince(int start) => m_hosted.Audit.Skip(start).ToArray();

        [Fact]
        public void BatchPreflight_ComputesEachSamplesVials_IncrementsIncluded()
        {
            var run = Methods.Run(m_hosted,
                "0 Detector_Type = PDA\n" +
                "0 Inject Outlet_Position=BO:A1 Outlet_Vial_Increment=2 Inject_Duration=4\n" +
                "0 Separate Inlet_Position=BI:A1 Outlet_Position=BO:B1 Inlet_Vial_Increment=1 Outlet_Vial_Increment=0\n", "SI:A1", "SI:A3", "SI:B2");
            int start = m_hosted.Audit.Length;
            // Preflight and transfer run for each sample without Execute, so no instrument run
            // time is needed.
            Assert.True(run.StartSequence() && run.BatchPreflight());
            foreach (var sample in run.Samples)
                Assert.True(run.PreflightEnd(sample) && run.TransferPreflightToRun(sample));

            // Inject: the sample's own vial; outlet moves on every 2nd sample. Separate: inlet moves on every sample.
            var audit = AuditSince(start);
            // Samples 1 and 2 keep the outlet BO:A1; with an increment of 2, sample 3 moves to
            // BO:A2. The inject inlet is each sample's own position.
            Assert.Contains(audit, a => a.EndsWith("Sample #1, Command Inject using Inlet Position SI:A1 and Outlet Position BO:A1."));
            Assert.Contains(audit, a => a.EndsWith("Sample #3, Command Inject using Inlet Position SI:B2 and Outlet Position BO:A2."));
            // The separation inlet BI:A1 with an increment of 1 gives BI:A2 to sample 2 and BI:A3
            // to sample 3. An outlet increment of 0 keeps BO:B1.
            Assert.Contains(audit, a => a.EndsWith("Sample #2, Command Separate using Inlet Position BI:A2 and Outlet Position BO:B1."));
            Assert.Contains(audit, a => a.EndsWith("Sample #3, Command Separate using Inlet Position BI:A3 and Outlet Position BO:B1."));
            // The last sample's program carries its vials: inject inlet 10 (SI:B2) of the sample tray (2), separation inlet vial 3.
            var sent = Methods.Sent(m_hosted.Driver);
            // Item 17 is the inject inlet vial, 19 its tray and 29 the separation inlet vial, all
            // from sample 3's transfer.
            Assert.Equal("10", Methods.Data(sent.Single(s => s.ItemId == 17)));
            Assert.Equal("2", Methods.Data(sent.Single(s => s.ItemId == 19)));
            Assert.Equal("3", Methods.Data(sent.Single(s => s.ItemId == 29)));
        }

        [Theory]
        // Inlet vial 36 (F6) moves on by one: the second sample's vial 37 is beyond the 6x6 tray.
        [InlineData("0 Separate Inlet_Position=BI:F6 Outlet_Position=BO:A1 Inlet_Vial_Increment=1\n", "[Warning]", "Invalid inlet vial")]
        // A wait without positions has no tray to check.
        [InlineData("0 Wait Wait_Time=0.1\n", "[Warning]", "Invalid inlet tray type None")]
        // 5 psi for 2 s is more than a pressure injection may use.
        [InlineData("0 Inject Outlet_Position=BO:A1 Inject_Type=Pressure Inject_Pressure=5 Inject_Duration=2\n", "[Error]", "Invalid injection (sample 1)")]
        public void BatchPreflight_InvalidVialTrayOrPressureDuration_IsAuditedAndStopsTheBatch(string step, string level, string text)
        {
            // Two samples, so an increment that runs off the tray shows up on the second.
            var run = Methods.Run(m_hosted, "0 Detector_Type = PDA\n" + step, "SI:A1", "SI:A2");
            var reports = new List<string>();
            // The report lines are collected to check at which stage the run stopped.
            run.Report = reports.Add;
            int start = m_hosted.Audit.Length;
            // Run returns false when the batch preflight stops it.
            Assert.False(run.Run());
            // Vial and tray problems are audited as warnings, and a pressure beyond the limit as
            // an error; either one stops the batch.
            Assert.Contains(AuditSince(start), a => a.StartsWith(level) && a.Contains(text));
            Assert.Contains("batch preflight: batch stopped", reports);
            // No sample preflight starts after a stopped batch.
            Assert.DoesNotContain(reports, r => r.StartsWith("preflight of sample"));
        }

        [Theory]
        [InlineData("Cartridge_Latched", "No cartridge")]
        [InlineData("Sample_Cover_Closed", "cover")]
        [InlineData(null, "detector type")]
        public void PreflightEnd_NoCartridgeCoverOpenOrNoDetectorTypeStep_GivesTheAbortMessage(string bit, string text)
        {
            // Without a bit, the program lacks a Detector_Type step. With a bit, the full Short
            // method runs, so only the cleared bit can make it fail.
            var run = Methods.Run(m_hosted, bit == null ? "0 Inject Inject_Duration=4 Outlet_Position=BO:A1\n" : Methods.Short, "SI:A1");
            // The property stays null when no bit is cleared.
            var property = bit == null ? null : m_hosted.Get<IntProperty>(bit);
            int start = m_hosted.Audit.Length;
            try
            {
                // Sets the bit's property to 0, the value the instrument reports when the
                // cartridge is unlatched or the cover open.
                property?.Update(0);   // as the instrument reports it
                Assert.True(run.StartSequence());
                Assert.False(run.PreflightEnd(run.Samples[0]));
            }
            finally
            {
                // The bit is restored in finally, since later preflights on the shared simulator
                // need the cartridge latched and the cover closed.
                property?.Update(1);
            }
            // The messages differ in letter case between the cases, so the match ignores case.
            Assert.Contains(AuditSince(start), a => a.StartsWith("[Abort]") && a.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Jobs 3 to 5 in one run: transfer, inject through the inject handler, data.</summary>
        [Fact]
        public void SampleRun_TransfersTheProgram_InjectsOnceSeparating_AcquiresData()
        {
            var run = Methods.Run(m_hosted, Methods.Short, "SI:A2");
            run.Report = m_output.WriteLine;
            var channels = m_hosted.Host.Channels;
            // The counts are taken first, so data from earlier tests on the shared simulator are
            // not counted.
            var points = channels.ToDictionary(c => c.Name, c => c.Points.Count);
            var spectra = channels.OfType<PDAChannel>().Single();
            // Spectra and inject responses are counted first for the same reason.
            int spectraBefore = spectra.Spectra.Count, responses = m_hosted.Device.InjectHandler.InjectResponses;
            Assert.True(run.StartSequence() && run.BatchPreflight() && run.PreflightEnd(run.Samples[0]) && run.TransferPreflightToRun(run.Samples[0]));

            // The program: property steps before time 0, the command parameters, then the command.
            var sent = Methods.Sent(m_hosted.Driver).Select(s => (s.Time, s.ItemId, Methods.Data(s))).ToList();
            // Property and command-parameter steps are at -1, before the program's time 0; the
            // Inject goes at -1 and the Separate at 0.
            Assert.Contains((-1f, 117L, "25.0"), sent);            // cartridge temperature set point
            Assert.Contains((-1f, 17L, "2"), sent);              // inject inlet vial: the sample's
            Assert.Contains((-1f, 21L, "4.0"), sent);              // inject duration
            Assert.Contains((-1f, 28L, "1"), sent);              // Inject
            Assert.Contains((0f, 33L, "0.05"), sent);            // separation time
            Assert.Contains((0f, 42L, "1"), sent);               // Separate, at time zero
            Assert.Contains((0.04f, 144L, "1"), sent);           // StopDataCollection
            Assert.Contains((0.05f, 143L, "1"), sent);           // End
            // A command's parameters come before the command in the sent list.
            Assert.True(sent.FindIndex(s => s.ItemId == 21) < sent.FindIndex(s => s.ItemId == 28));
            // Ready stays 0 until Execute.
            Assert.Equal(0, m_hosted.Int("Ready"));

            // Execute; watch the device while the instrument injects.
            var execution = Task.Run(() => run.Execute(run.Samples[0]));
            // The state is polled every 20 ms on this thread while Execute runs on another.
            bool readySeen = false, respondedWhileInjecting = false;
            while (!execution.IsCompleted)
            {
                // Ready has to reach 1 at some point during the execution.
                readySeen |= m_hosted.Int("Ready") == 1;
                // State 14 is InjectPressure; no inject response may be counted while it lasts.
                if (m_hosted.Int("Device_State") == 14) respondedWhileInjecting |= m_hosted.Device.InjectHandler.InjectResponses > responses;   // InjectPressure
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(execution.Result);
            Assert.True(readySeen);
            Assert.False(respondedWhileInjecting);
            // Exactly one inject response is counted for the run's one Inject.
            Assert.Equal(responses + 1, m_hosted.Device.InjectHandler.InjectResponses);

            // Acquiring channels got data, the others none; the instrument's end of data finished them.
            foreach (var name in new[] { "Absorbance_1", "Voltage_Channel" })
                Assert.True(channels.Single(c => c.Name == name).Points.Count > points[name], name);
            // Current_Channel has no AcquisitionOn in Short, so its count stays the same.
            Assert.Equal(points["Current_Channel"], channels.Single(c => c.Name == "Current_Channel").Points.Count);
            Assert.True(spectra.Spectra.Count > spectraBefore);
            // The end of data reaches the channels after Execute returns, so the test waits for
            // it.
            Assert.True(Hosted.WaitFor(() => channels.All(c => c.NoMoreDataReceived)));
            Assert.False(m_hosted.Device.DelayTermination);
            // The test ends with the simulator Idle, ready for the next test.
            Assert.True(Hosted.WaitFor(() => m_hosted.Int("Device_State") == 1));
        }

        [Fact]
        public void Abort_DuringARun_StopsTheInstrumentAtOnce()
        {
            var run = Methods.Run(m_hosted, Methods.Short, "SI:A1");
            int responses = m_hosted.Device.InjectHandler.InjectResponses;
            // The whole batch runs on another task, so the test can abort it mid-run.
            var sequence = Task.Run(() => run.Run());
            // State 33 is RunPrep, during equilibration before the inject, so no inject has
            // happened yet.
            Assert.True(Hosted.WaitFor(() => m_hosted.Int("Device_State") == 33, 10000));   // RunPrep: equilibrating
            run.Abort();
            // After Abort the instrument is back at Idle within 2 s.
            Assert.True(Hosted.WaitFor(() => m_hosted.Int("Device_State") == 1, 2000));
            Assert.True(sequence.Wait(5000));
            Assert.False(sequence.Result);
            Assert.True(run.Aborted);
            Assert.Equal(0, m_hosted.Int("Ready"));
            // The inject was never reached, so no response was counted.
            Assert.Equal(responses, m_hosted.Device.InjectHandler.InjectResponses);
            Assert.False(m_hosted.Device.DelayTermination);
        }

        [Fact]
        public void ManualInject_InSimulation_GetsItsInjectResponse()
        {
            int responses = m_hosted.Device.InjectHandler.InjectResponses;
            // A manual Inject is answered through the same inject handler as a run's.
            Assert.True(m_hosted.Run("Inject", "Position=SI:A2", "Outlet_Position=BO:A1", "Inject_Duration=4"));
            Assert.True(Hosted.WaitFor(() => m_hosted.Device.InjectHandler.InjectResponses == responses + 1, 3000));
            // The driver looks for further pending responses 500 ms after each one; a run's inject
            // counted in that time would be answered at once.
            System.Threading.Thread.Sleep(600);
        }

        /// <summary>
        /// A fresh driver the host disconnects before it ever connected, then connects: a manual Run
        /// before any preflight runs an empty program, and the channels still get data.
        /// </summary>
        [Fact]
        public void FreshDriver_DisconnectFirst_ManualRunBeforeAnyPreflight_ThenDataStillFlows()
        {
            // This test uses its own UV simulator rather than the shared one, so its first call
            // can be a Disconnect.
            using (var fresh = new Hosted("UV", true))
            {
                // Disconnect on a driver that never connected must still leave it able to connect.
                fresh.Driver.Disconnect();
                fresh.Connect();
                Assert.True(Hosted.WaitFor(() => fresh.Int("Device_State") == 37, 3000));   // Initializing
                Assert.True(Hosted.WaitFor(() => fresh.Int("Device_State") == 1, 30000));
                // A manual Run before any preflight, when the driver holds no program from a
                // method.
                Assert.True(fresh.Run("Run"));
                Assert.True(Hosted.WaitFor(() => fresh.Int("Device_State") == 33, 3000));   // RunPrep
                // The empty run passes through RunPrep and ends Idle with Ready at 1.
                Assert.True(Hosted.WaitFor(() => fresh.Int("Ready") == 1 && fresh.Int("Device_State") == 1, 15000));

                var run = Methods.Run(fresh, "0 Absorbance_1.AcquisitionOn\n0.05 Absorbance_1.AcquisitionOff\n", "SI:A1");
                // Execute without StartSequence or preflight still delivers data to the channel.
                Assert.True(run.Execute(run.Samples[0]));
                var channel = fresh.Host.Channels.Single(c => c.Name == "Absorbance_1");
                Assert.NotEmpty(channel.Points);
                Assert.True(Hosted.WaitFor(() => channel.NoMoreDataReceived));
            }
        }
    }

    public class ManualCompositeCommandTests
    {
        /// <summary>The simulator ignores item values, so the GPIB stand-in instrument shows what was sent.</summary>
        [Fact]
        public void ManualSeparateRinseInjectWait_SendTheirParametersThenTheCommand()
        {
            using (var hosted = new Hosted("PDA", false))
            {
                hosted.ConnectIdle();
                Assert.True(hosted.Run("Rinse", "Inlet_Position=BI:A2", "Outlet_Position=BO:A3", "Rinse_Duration=0.5", "Rinse_Pressure=20"));
                Assert.True(hosted.Run("Separate", "Inlet_Position=BI:B1", "Outlet_Position=BO:B2", "Separation_Time=2.5", "Separation_Voltage=15"));
                Assert.True(hosted.Run("Inject", "Position=SI:A3", "Outlet_Position=BO:A1", "Inject_Duration=4", "Inject_Pressure=0.5"));
                Assert.True(hosted.Run("Wait", "Inlet_Position=BI:A4", "Outlet_Position=BO:A5", "Wait_Time=0.2"));
                // Wait's command (139) runs last, so once it appears, all four commands have been
                // executed.
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Executed.Contains(139)));
                // Filtered to the four command ids, the executed list keeps the call order: Rinse
                // 16, Separate 42, Inject 28, Wait 139.
                Assert.Equal(new[] { 16, 42, 28, 139 }, hosted.Instrument.Executed.Where(id => id == 16 || id == 42 || id == 28 || id == 139));
                var expected = new Dictionary<int, string>
                {
                    [8] = "2", [10] = "1", [9] = "3", [11] = "3", [12] = "0.5", [15] = "20.0",     // Rinse: inlet vial, tray, outlet vial, tray
                    [29] = "7", [31] = "1", [30] = "8", [32] = "3", [33] = "2.5", [38] = "15.0",   // Separate
                    [17] = "3", [19] = "2", [18] = "1", [20] = "3", [21] = "4.0", [25] = "0.5",    // Inject from the sample tray (2)
                    [220] = "4", [219] = "1", [222] = "5", [221] = "3", [223] = "0.2",              // Wait
                };
                // Each item is waited for separately, and a failure reports the value found. For
                // example, BI:B1 is sent as vial 7 on tray 1 and BO:B2 as vial 8 on tray 3.
                foreach (var pair in expected)
                    Assert.True(Hosted.WaitFor(() => hosted.Instrument.Value(pair.Key) == pair.Value), $"item {pair.Key} = {hosted.Instrument.Value(pair.Key)}, expected {pair.Value}");
            }
        }
    }

    public class FatalServiceMessageTests
    {
        /// <summary>A fatal message with no LIF calibration under way fails none; a PDA has no LIF message properties.</summary>
        [Fact]
        public void FatalServiceMessage_WithNoLifCalibration_IsShownAndFailsNone()
        {
            // The GPIB test instrument is used so that a service message can be raised on it.
            using (var hosted = new Hosted("PDA", false))
            {
                hosted.ConnectIdle();
                // The status is read before the message so the test can show it stays unchanged.
                var lifStatus = hosted.Int("LIF_Calibration_Status");
                hosted.Instrument.RaiseServiceMessage(6);   // "No Cartridge", InstrumentFatal
                Assert.True(Hosted.WaitFor(() => hosted.Get<StringProperty>("Service_Message").Value == "No Cartridge"));
                Assert.Equal(lifStatus, hosted.Int("LIF_Calibration_Status"));   // no calibration to fail
                // Home is still accepted after the fatal message, and its item 232 is executed.
                Assert.True(hosted.Run("Home"));
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Executed.Contains(232)));
            }
        }
    }

    public class MethodPreflightTests
    {
        [Fact]
        public void PreflightEnd_NotConnectedOrNotIdle_GivesTheAbortMessage()
        {
            // A simulator that is not yet connected, so both refusals can be reached in turn.
            using (var hosted = new Hosted("PDA", true))
            {
                var run = Methods.Run(hosted, Methods.Short, "SI:A1");
                // StartSequence succeeds without a connection; only PreflightEnd checks for one.
                Assert.True(run.StartSequence());
                Assert.False(run.PreflightEnd(run.Samples[0]));
                Assert.Contains(hosted.Audit, a => a.StartsWith("[Abort]") && a.Contains("not connected"));

                hosted.Connect();
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 37, 3000));   // Initializing
                // While the state is Initializing (37), the same check refuses the run as not
                // idle.
                Assert.False(run.PreflightEnd(run.Samples[0]));
                Assert.Contains(hosted.Audit, a => a.StartsWith("[Abort]") && a.Contains("not idle"));
            }
        }
    }
}
