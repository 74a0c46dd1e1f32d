/*
 * Runs the driver over GPIB through the NI-488.2 API, with Rig owning setup and teardown. Rig
 * registers the installation, attaches an instrument at address 28, seeds its item values and
 * writes the driver configuration, then optionally calls Init with a Host. Tests use Send for the
 * GetConfig text protocol, plus Connect and Disconnect. They read results from the host's
 * Device_State property, its audit log and its channels. Dispose undoes in reverse only what was
 * started, then detaches the instrument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mivotor.Chromeleon.StandIn;
using NationalInstruments.NI4882;
using Error = TORSANO.PA800PlusResources.Error;
using TORSANO.PA800PlusResources.Enums;
using Xunit;
using HostedDriver = TORSANO.PA800Plus.Driver;
using Hosted = PA800Plus.Tests.Driver.Hosted;

namespace PA800Plus.Tests.RealLink
{
    /// <summary>
    /// The driver on the real link (Simulation=False), as example/RealLink.cs starts it: the NI-488.2
    /// stand-in's instrument answers at the configured GPIB address.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// The attached instrument answers at 28. GetConfig on 27 must return the fixed reply for
        /// an empty address.
        /// </summary>
        internal const int Address = 28, Empty = 27;   // Empty: no instrument there
        internal readonly Host Host = new Host();
        internal readonly HostedDriver Driver = new HostedDriver();
        internal readonly Instrument Instrument;
        /// <summary>
        /// These flags record what actually ran, so Dispose calls Disconnect and Exit only when
        /// Connect and Init were reached.
        /// </summary>
        private bool m_init, m_connected;

        internal Rig(bool init = true, bool simulation = false)
        {
            // Registration and seeding happen before the configuration is written and Init is
            // called, so anything the driver reads on start already holds these values.
            Installation.Register();
            Instrument = Instrument.Attach(Address);
            Instrument.DetectorType = 0;   // PDA, as configured
            foreach (var item in new[] { 155, 157 }) Instrument.SetValue(item, "6x6");
            foreach (var item in new[] { 156, 158 }) Instrument.SetValue(item, "6x8");
            foreach (var item in new[] { 17, 18, 29, 30, 65, 66, 19, 31, 67 }) Instrument.SetValue(item, "1");
            foreach (var item in new[] { 20, 32, 68 }) Instrument.SetValue(item, "3");
            foreach (var (item, value) in new[] { (129, "190"), (130, "600"), (131, "2") }) Instrument.SetValue(item, value);
            // Simulation is interpolated from a bool and becomes "True" or "False", the same form
            // the parser tests read as the simulation flag.
            Driver.Configuration = "<Configuration><Driver><Device name=\"PA 800 Plus\">" +
                                   "<Parameter name=\"Device Name\">PA800Plus</Parameter>" +
                                   $"<Parameter name=\"Simulation\">{simulation}</Parameter>" +
                                   $"<Parameter name=\"Address\">{Address}</Parameter>" +
                                   "<Parameter name=\"InstrumentType\">PA800Plus</Parameter>" +
                                   "<Parameter name=\"DetectorType\">PDA</Parameter>" +
                                   "<Parameter name=\"SerialNumber\">SN1</Parameter><Parameter name=\"PressureUnit\">PSI</Parameter>" +
                                   "</Device></Driver></Configuration>";
            // With init false only the configuration is set, which lets the GetConfig tests query
            // the instrument before Init.
            if (init) Driver.Init(Host);
            m_init = init;
        }

        /// <summary>
        /// Is null while the host property holds no value yet.
        /// </summary>
        internal int? State => ((IntProperty)Host.Find("PA800Plus.Device_State")).Value;
        internal string[] Audit => Host.AuditSnapshot();
        /// <summary>
        /// Connect compares this count before and after connecting, so a ready entry left from an
        /// earlier connect doesn't satisfy the wait.
        /// </summary>
        internal int Ready => Audit.Count(a => a.Contains("ready for operation"));

        internal string Send(string input)
        {
            // Passes the text through the driver's send and receive entry point and returns its
            // reply. Malformed input surfaces as an exception from this call.
            Driver.OnSendReceive(Host, input, out var output);
            return output;
        }

        internal void Connect()
        {
            // The count is taken before connecting, so the wait below needs a new ready entry.
            var ready = Ready;
            Driver.Connect();
            // The flag is set before the wait, so Dispose still disconnects if the wait assertion
            // fails.
            m_connected = true;
            // Initializing -> Idle: the post-init settings end with the "ready" audit.
            Assert.True(Hosted.WaitFor(() => State == (int)DeviceState.Idle && Ready > ready, 10000), $"state {State}: " + string.Join("\n", Audit));
        }

        internal void Disconnect()
        {
            Driver.Disconnect();
            m_connected = false;
        }

        public void Dispose()
        {
            // Disconnect comes before Exit, and Detach comes last, reversing the order of
            // construction.
            if (m_connected) Disconnect();
            if (m_init) Driver.Exit();
            Instrument.Detach(Address);
        }
    }

    public class RealLinkTests
    {
        /// <summary>
        /// Items 98 to 104 get twice their number, so 98 gives "196" and 104 gives "208". These
        /// match FilterPosition2 to FilterPosition8 in IdentityText.
        /// </summary>
        private static void Identity(Instrument instrument)
        {
            instrument.SerialNumber = "SN47110815";
            instrument.SetValue(90, "3.1");
            for (var item = 98; item <= 104; item++) instrument.SetValue(item, (item * 2).ToString());
        }

        /// <summary>
        /// The serial number and item 90's "3.1" come back as SerialNumber and FirmwareVersion. The
        /// seven filter values follow from Identity's doubling.
        /// </summary>
        private const string IdentityText = "InstrumentType=2;DetectorType=0;SerialNumber=SN47110815;FirmwareVersion=3.1;" +
            "FilterPosition2=196;FilterPosition3=198;FilterPosition4=200;FilterPosition5=202;FilterPosition6=204;FilterPosition7=206;FilterPosition8=208";

        /// <summary>Before Init (the host's configuration dialog) and on a configured, unconnected device.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetConfig_ReadsTheIdentityOfTheInstrumentAtTheAddress(bool init)
        {
            // Both cases leave the device unconnected. The reply must be the same whether or not
            // Init has run.
            using (var rig = new Rig(init))
            {
                Identity(rig.Instrument);
                Assert.Equal(IdentityText, rig.Send($"GetConfig;address={Rig.Address}"));
                // An address with no instrument still answers, with fixed values and
                // SerialNumber=N/A, instead of throwing.
                Assert.Equal("InstrumentType=4;DetectorType=5;SerialNumber=N/A", rig.Send($"GetConfig;address={Rig.Empty}"));
            }
        }

        /// <summary>
        /// Each input lacks one usable address: there is no key, no value, a non-numeric value, or
        /// the key given twice.
        /// </summary>
        [Theory]
        [InlineData("GetConfig")]                 // no address
        [InlineData("GetConfig;address")]         // no value
        [InlineData("GetConfig;address=one")]     // not a number
        [InlineData("GetConfig;address=28;address=28")]
        public void GetConfig_MalformedString_IsRefused(string input)
        {
            using (var rig = new Rig(false))
            {
                // ThrowsAny accepts any exception type, so the test doesn't fix which exception is
                // raised.
                Assert.ThrowsAny<Exception>(() => rig.Send(input));
            }
        }

        /// <summary>In simulation the instrument is read, and the simulated device stays the driver's device.</summary>
        [Fact]
        public void GetConfig_InSimulation_KeepsTheSimulatedDevice()
        {
            using (var rig = new Rig(simulation: true))
            {
                Identity(rig.Instrument);
                // GetConfig reads the instrument even while the driver is in simulation.
                Assert.Equal(IdentityText, rig.Send($"GetConfig;address={Rig.Address}"));
                // Driver.Connect is called directly, because rig.Connect would wait for Idle and a
                // ready audit. Here only LoadingConfig is awaited, and since m_connected is never
                // set, rig.Disconnect is called explicitly below.
                rig.Driver.Connect();
                // The simulator (not the instrument) answers: it reports Initializing first.
                Assert.True(Hosted.WaitFor(() => rig.State == (int)DeviceState.LoadingConfig, 3000));
                rig.Disconnect();
            }
        }

        /// <summary>Device_State follows the instrument from connect to disconnect, and a second connect works.</summary>
        [Fact]
        public void ConnectAndDisconnect_DeviceStateFollowsTheInstrument()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                // Item 71 holds the state text. Device_State must follow it to Rinse and back to
                // Idle.
                rig.Instrument.SetValue(71, "Rinse");
                Assert.True(Hosted.WaitFor(() => rig.State == (int)DeviceState.Rinse));
                rig.Instrument.SetValue(71, "Idle");
                Assert.True(Hosted.WaitFor(() => rig.State == (int)DeviceState.Idle));

                rig.Disconnect();
                ((Command)rig.Host.Find("PA800Plus.Home")).Run(null, RunContext.Manual());
                Assert.Contains(rig.Audit, a => a.StartsWith("[Condition]") && a.Contains("not connected"));
                // A second connect must again reach Idle with a fresh ready audit.
                rig.Connect();
            }
        }

        /// <summary>Each level of the instrument's service messages (the Error table of TORSANO.PA800PlusResources) audited by its meaning.</summary>
        [Theory]
        [InlineData(1, "[Info]")]         // Information
        [InlineData(23, "[Warning]")]     // Skip
        [InlineData(16, "[Info]")]        // TimeProgramFatal: the driver audits it as Info
        [InlineData(500, "[Clear]")]      // Unknown code
        [InlineData(4, null)]             // InstrumentFatal: shown, not audited
        public void ServiceMessage_LevelGivesTheAuditLevel(int id, string audit)
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                // The expected texts come from the same Error table the driver reads, so only the
                // level-to-audit mapping is under test.
                Error.GetErrorDescription(id, out _, out var longText, out var shortText);
                rig.Instrument.RaiseServiceMessage(id);
                // The audit is checked only after the short text has reached Service_Message.
                Assert.True(Hosted.WaitFor(() => ((StringProperty)rig.Host.Find("PA800Plus.Service_Message")).Value == shortText));
                // Entries are matched by the long text at their end and judged by their level
                // prefix. With a null audit level, no entry may end with that text.
                var audited = rig.Audit.Where(a => a.EndsWith(longText)).ToList();
                if (audit == null) Assert.Empty(audited);
                else Assert.Contains(audited, a => a.StartsWith(audit));
            }
        }

        /// <summary>
        /// A method run on the real link: the time program reaches the instrument, the data comes from it
        /// (its peak at 5 s). GetConfig first: the channels go on polling the device's own link.
        /// </summary>
        [Fact]
        public void MethodRun_TimeProgramDownloaded_DataFromTheInstrument()
        {
            using (var rig = new Rig())
            {
                // GetConfig runs before Connect, as the summary requires.
                rig.Send($"GetConfig;address={Rig.Address}");
                rig.Connect();
                var device = rig.Host.Devices[0];
                var method = InstrumentMethod.Read(device, new[]
                {
                    "0 Detector_Type = PDA",
                    "0 Inject Outlet_Position=BO:A1 Inject_Duration=2 Inject_Pressure=0.5",
                    "0 Separate Inlet_Position=BI:B1 Outlet_Position=BO:B1 Separation_Time=0.1 Separation_Voltage=15",
                    "0 Absorbance_1.AcquisitionOn",
                    "0.1 Absorbance_1.AcquisitionOff",
                    "0.1 End",
                });
                var report = new List<string>();
                // The run gives up after 20 seconds. Report lines are collected and shown if Run
                // returns false.
                var run = new MethodRun(device, method, new[] { "SI:A1" }) { Timeout = TimeSpan.FromSeconds(20), Report = report.Add };
                Assert.True(run.Run(), string.Join("\n", report));
                // Items 28 and 42 must be among the time program steps downloaded to the
                // instrument.
                Assert.Contains(rig.Instrument.TimeProgram, s => s.ItemId == 28);
                Assert.Contains(rig.Instrument.TimeProgram, s => s.ItemId == 42);
                var points = rig.Host.Channels.First(c => c.Name == "Absorbance_1").Points;
                // The highest point must fall within 0.5 s of the instrument's 5 s peak, that is
                // between 4500 and 5500 ms.
                Assert.InRange(points.OrderByDescending(p => p.Value).First().Milliseconds, 4500, 5500);
            }
        }
    }
}
