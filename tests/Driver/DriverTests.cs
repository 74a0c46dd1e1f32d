/*
 * Exercises the PA 800 Plus driver through a Host object. Hosted builds the XML configuration and,
 * for a non-simulated driver, attaches an Instrument at a per-driver address and presets some of
 * its items; Init then registers the device and channels on the host. Tests reach symbols by
 * dotted path, set properties and run commands on that tree. They observe the effects through
 * device properties, the host's audit snapshot and the Instrument's executed items. The driver
 * works asynchronously, so assertions poll with WaitFor, and each Hosted must be disposed so that
 * the driver exits and the instrument is detached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PA800Plus.Tests.Method;
using Mivotor.Chromeleon.StandIn;
using NationalInstruments.NI4882;
using Xunit;
using HostedDriver = TORSANO.PA800Plus.Driver;
using Device = Mivotor.Chromeleon.StandIn.Device;

namespace PA800Plus.Tests.Driver
{
    /// <summary>The driver joined as example/Program.cs joins it: stand-in host, Driver, Configuration, Init.</summary>
    internal sealed class Hosted : IDisposable
    {
        // Each driver gets its own address (beyond those of the Comm tests), so a driver that is
        // still closing never talks to the next test's stand-in instrument.
        private static int s_nextAddress = 200;
        /// <summary>
        /// Interlocked.Increment returns the incremented value, so the first Hosted gets 201 and
        /// the next 202, and Hosted objects built at the same time never share an address.
        /// </summary>
        internal readonly int Address = Interlocked.Increment(ref s_nextAddress);
        internal readonly Host Host = new Host();
        internal readonly HostedDriver Driver = new HostedDriver();
        /// <summary>
        /// Null when simulation is true; otherwise the object attached at Address, which tests read
        /// for written item values and executed items.
        /// </summary>
        internal readonly Instrument Instrument;
        internal readonly string Configuration;
        /// <summary>
        /// m_connected decides whether Exit disconnects first; m_exited keeps Dispose from calling
        /// Exit again after a test has already called it.
        /// </summary>
        private bool m_connected, m_exited;

        internal Hosted(string detector, bool simulation, string extra = "")
        {
            // extra is spliced in just before </Device>, so a caller can add Parameter elements
            // such as a channel name. simulation is written by bool.ToString as "True" or "False".
            Configuration = "<Configuration><Driver><Device name=\"PA 800 Plus\">" +
                            "<Parameter name=\"Device Name\">PA800Plus</Parameter>" +
                            $"<Parameter name=\"Simulation\">{simulation}</Parameter>" +
                            $"<Parameter name=\"Address\">{Address}</Parameter>" +
                            "<Parameter name=\"InstrumentType\">PA800Plus</Parameter>" +
                            $"<Parameter name=\"DetectorType\">{detector}</Parameter>" +
                            "<Parameter name=\"SerialNumber\">SN1</Parameter>" +
                            "<Parameter name=\"PressureUnit\">PSI</Parameter>" + extra +
                            "</Device></Driver></Configuration>";
            // Registration, attaching and item presets apply only to a driver that talks to the
            // attached Instrument.
            if (!simulation)
            {
                Installation.Register();
                Instrument = Instrument.Attach(Address);
                // The detector name is parsed into the DetectorType enum and stored as a byte, so
                // the instrument reports the detector the configuration names; an unknown name
                // throws ArgumentException from Enum.Parse.
                Instrument.DetectorType = Convert.ToByte(Enum.Parse(typeof(TORSANO.PA800PlusResources.Enums.DetectorType), detector));
                // These item values are set before Init and Connect, so they are already in place
                // when the driver first talks to the instrument. The numbers are item ids, used as
                // given.
                foreach (var item in new[] { 155, 157 }) Instrument.SetValue(item, "6x6");
                foreach (var item in new[] { 156, 158 }) Instrument.SetValue(item, "6x8");
                foreach (var item in new[] { 17, 18, 29, 30, 65, 66, 19, 31, 67 }) Instrument.SetValue(item, "1");
                foreach (var item in new[] { 20, 32, 68 }) Instrument.SetValue(item, "3");
            }
            // Configuration must be assigned before Init, which builds the device from it; the
            // init test compares the device's copy with this exact string.
            Driver.Configuration = Configuration;
            Driver.Init(Host);
        }

        /// <summary>
        /// The PA 800 Plus device that Init registered first on the host.
        /// </summary>
        internal Device Device => Host.Devices[0];

        /// <summary>
        /// Walks a dotted path. If the first part names a host channel, the walk starts there and
        /// skips that part; otherwise it starts at the device and uses every part. For example,
        /// "Cartridge_Temperature.TemperatureSetpoint" with no such channel gives
        /// Device.Children["Cartridge_Temperature"].Children["TemperatureSetpoint"]. A missing
        /// child yields null and ends the loop. The result is also null when the symbol is not a T.
        /// </summary>
        internal T Get<T>(string path) where T : class
        {
            var parts = path.Split('.');
            Mivotor.Chromeleon.Symbols.ISymbol symbol = Host.Channels.FirstOrDefault(c => c.Name == parts[0]);
            int first = symbol == null ? 0 : 1;
            symbol = symbol ?? Device;
            for (int i = first; symbol != null && i < parts.Length; i++) symbol = symbol.Children[parts[i]];
            return symbol as T;
        }

        /// <summary>
        /// A path that resolves to nothing makes Get return null, so this throws instead of
        /// returning null.
        /// </summary>
        internal int? Int(string path) => Get<IntProperty>(path).Value;
        /// <summary>
        /// Returns the property's own accept or refuse result, which tests assert on, instead of
        /// throwing.
        /// </summary>
        internal bool Set(string path, string value) => Get<Property>(path).Set(value, RunContext.Manual());
        /// <summary>
        /// Each parameter is written "name=value" and split on '='. Only the first two pieces are
        /// used, so "a=b=c" binds "b". A name repeated in the list makes ToDictionary throw.
        /// </summary>
        internal bool Run(string command, params string[] parameters) =>
            Get<Command>(command).Run(parameters.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]), RunContext.Manual());
        /// <summary>
        /// AuditSnapshot is called on every access, so polling loops see entries added after the
        /// previous read.
        /// </summary>
        internal string[] Audit => Host.AuditSnapshot();

        internal void Connect()
        {
            Driver.Connect();
            m_connected = true;
        }

        /// <summary>
        /// Fails the test unless Device_State reaches 1 within 10 s. In this file it is used only
        /// for non-simulated drivers, since the simulator takes 20 s to initialize.
        /// </summary>
        internal void ConnectIdle()
        {
            Connect();
            Assert.True(WaitFor(() => Int("Device_State") == 1, 10000));
        }

        /// <summary>
        /// disconnect: false lets a test exit while still connected. m_connected is cleared either
        /// way, and m_exited then stops Dispose from exiting again.
        /// </summary>
        internal void Exit(bool disconnect = true)
        {
            if (m_connected && disconnect) Driver.Disconnect();
            m_connected = false;
            Driver.Exit();
            m_exited = true;
        }

        /// <summary>
        /// Polls every 20 ms until the deadline. The condition is checked before the deadline test,
        /// so an already-true condition returns true even with 0 ms. One more check runs after the
        /// deadline passes before false is returned. The default of 5000 ms gives about 250 checks.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Exit runs before Detach, so the driver stops using the address before the instrument
        /// leaves it.
        /// </summary>
        public void Dispose()
        {
            if (!m_exited) Exit();
            if (Instrument != null) Instrument.Detach(Address);
        }
    }

    public class DriverTests
    {
        /// <summary>
        /// Each row gives a detector, the commands its device must have beyond the common ones, and
        /// the commands it must lack. The extra parameter names the first channel Signal_A, so the
        /// channel lookup checks that the configuration reaches the channels.
        /// </summary>
        [Theory]
        [InlineData("PDA", new[] { "Calibrate_PDA", "Set_D2_Lamp" }, new[] { "Start_LIF_Calibration" })]
        [InlineData("UV", new[] { "Set_D2_Lamp" }, new[] { "Calibrate_PDA", "Start_LIF_Calibration" })]
        [InlineData("LIF", new[] { "Start_LIF_Calibration", "Set_LIF_CCF_Value" }, new[] { "Calibrate_PDA", "Set_D2_Lamp" })]
        public void Init_CreatesTheDeviceOfTheConfiguredDetector(string detector, string[] commands, string[] absent)
        {
            using (var hosted = new Hosted(detector, true, "<Parameter name=\"Channel1Name\">Signal_A</Parameter>"))
            {
                var device = hosted.Device;
                // The Detector property holds the enum's numeric value for the configured name.
                Assert.Equal((int)Enum.Parse(typeof(TORSANO.PA800PlusResources.Enums.DetectorType), detector), hosted.Int("Detector"));
                Assert.Equal("SN1", hosted.Get<StringProperty>("Serial_Number").Value);
                Assert.Equal(1, hosted.Int("Device_State"));
                foreach (var name in new[] { "Home", "Load", "AutoZero", "ExecuteVialPositioning", "SetChannelParams", "Rinse", "Separate", "Wait", "Inject" }.Concat(commands))
                    Assert.IsType<Command>(device.Children[name]);
                foreach (var name in absent) Assert.Null(device.Children[name]);
                Assert.True(hosted.Get<DoubleProperty>("Cartridge_Temperature.TemperatureSetpoint").Writeable);
                Assert.NotNull(device.InjectHandler);
                Assert.Contains(hosted.Host.Channels, c => c.Name == "Signal_A" && c.Owner == device);
                // Only the PDA detector produces a PDAChannel, and only LIF gets the calibration
                // error message property.
                Assert.Equal(detector == "PDA", hosted.Host.Channels.OfType<PDAChannel>().Any());
                Assert.Equal(detector == "LIF", hosted.Get<StringProperty>("LIF_Calibration_Error_Message") != null);
                // The device keeps the configuration text unchanged under this id.
                Assert.Equal(hosted.Configuration, device.GetString(293));
            }
        }

        [Fact]
        public void Driver_StartsFromItsEmbeddedDefaultConfiguration()
        {
            // Configuration is never assigned, so Init uses the driver's default, which must be a
            // simulated configuration.
            var driver = new HostedDriver();
            var host = new Host();
            driver.Init(host);
            Assert.Contains("<Parameter name=\"Simulation\">True</Parameter>", driver.Configuration);
            Assert.IsType<Command>(host.Devices[0].Children["Home"]);
            driver.Exit();
        }

        [Theory]
        [InlineData("MS", true)]   // a detector the driver has no items for: a device without detector items
        [InlineData("7", false)]   // no detector: Init fails instead of handing the host a half-built device
        public void Init_BuildsAllOrFails(string detector, bool builds)
        {
            // The detector goes only into the configuration here, since simulation is true. For
            // "7" it is the driver's Init that must throw; ThrowsAny also accepts subclasses of
            // ArgumentException.
            if (builds)
            {
                using (var hosted = new Hosted(detector, true))
                    Assert.IsType<Command>(hosted.Device.Children["Home"]);
            }
            else
            {
                Assert.ThrowsAny<ArgumentException>(() => new Hosted(detector, true));
            }
        }

        /// <summary>The simulator reports Initializing for 20 s after Connect (its own start-up time), then Idle.</summary>
        [Fact]
        public void Connect_SimulatorInitializesThenIdle_DisconnectAndConnectAgain()
        {
            using (var hosted = new Hosted("PDA", true))
            {
                hosted.Connect();
                // The 3 s window catches the Initializing state early, and 25 s leaves a margin
                // over the simulator's 20 s start-up.
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 37, 3000));   // Initializing
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 1, 25000));   // Idle
                // Initializing -> Idle ran the post-init settings: tray description and the ready message.
                Assert.True(Hosted.WaitFor(() => hosted.Audit.Any(a => a.Contains("ready for operation"))));
                // The post-init settings wrote these tray, vial, cartridge and cover values. The
                // tray and vial values are polled because they may land after the ready message.
                Assert.Contains("Tray SI", hosted.Get<StringProperty>("TrayDescription").Value);
                Assert.True(Hosted.WaitFor(() => hosted.Int("Inlet_Tray_Description") == 1 && hosted.Int("Outlet_Tray_Description") == 3));
                Assert.True(Hosted.WaitFor(() => hosted.Get<StringProperty>("Inlet_Vial_Description").Value == "A1"));
                Assert.Equal(1, hosted.Int("Cartridge_Latched"));
                Assert.Equal(1, hosted.Int("Sample_Cover_Closed"));

                // Disconnect goes straight to the driver. The following Connect sets m_connected
                // again, so Dispose also disconnects the second session.
                hosted.Driver.Disconnect();
                hosted.Connect();
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 37, 3000));
            }
        }

        [Fact]
        public void SetProperty_SendsTheCheckedValue_RefusesAValueOutOfRange()
        {
            using (var hosted = new Hosted("PDA", false))
            {
                hosted.ConnectIdle();
                // The accepted value is stored in the property and reaches instrument item 117.
                // That item is parsed with the invariant culture because the instrument writes the
                // value as text.
                Assert.True(hosted.Set("Cartridge_Temperature.TemperatureSetpoint", "30"));
                Assert.Equal(30, hosted.Get<DoubleProperty>("Cartridge_Temperature.TemperatureSetpoint").Value);
                Assert.True(Hosted.WaitFor(() => double.Parse(hosted.Instrument.Value(117), CultureInfo.InvariantCulture) == 30));

                // A refused value returns false, is audited as an error and leaves the earlier 30
                // in place.
                Assert.False(hosted.Set("Cartridge_Temperature.TemperatureSetpoint", "99"));
                Assert.Contains(hosted.Audit, a => a.StartsWith("[Error]") && a.Contains("TemperatureSetpoint = 99 refused"));
                Assert.Equal(30, hosted.Get<DoubleProperty>("Cartridge_Temperature.TemperatureSetpoint").Value);
            }
        }

        [Fact]
        public void SetProperty_NotConnected_IsAuditedAndNotApplied()
        {
            using (var hosted = new Hosted("PDA", true))
            {
                // Without a connection Set still returns true. The refusal shows only in the
                // audit, and the value stays unchanged.
                Assert.True(hosted.Set("Cartridge_Temperature.TemperatureSetpoint", "30"));
                Assert.Contains(hosted.Audit, a => a.Contains("not connected"));
                Assert.NotEqual(30, hosted.Get<DoubleProperty>("Cartridge_Temperature.TemperatureSetpoint").Value);
            }
        }

        [Fact]
        public void HomeAndLoad_AreExecutedByTheInstrument()
        {
            using (var hosted = new Hosted("PDA", false))
            {
                hosted.ConnectIdle();
                Assert.True(hosted.Run("Home"));
                Assert.True(hosted.Run("Load"));
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Executed.Contains(182)));
                // Where keeps the executed order, so this checks both that the three items ran and
                // that they ran in this order.
                Assert.Equal(new[] { 2, 232, 182 }, hosted.Instrument.Executed.Where(id => id == 2 || id == 232 || id == 182));
                // Connected and idle, neither command may log a condition entry; the unconnected
                // test below expects exactly such an entry.
                Assert.DoesNotContain(hosted.Audit, a => a.StartsWith("[Condition]"));
            }
        }

        [Fact]
        public void Home_NotConnected_IsAudited()
        {
            using (var hosted = new Hosted("PDA", true))
            {
                // Run still returns true; the unmet connection shows only as a [Condition] audit
                // entry that names Home.
                Assert.True(hosted.Run("Home"));
                Assert.Contains(hosted.Audit, a => a.StartsWith("[Condition]") && a.Contains("Home"));
            }
        }

        [Fact]
        public void PositionProperties_ThenExecuteVialPositioning()
        {
            using (var hosted = new Hosted("PDA", false))
            {
                hosted.ConnectIdle();
                var inlet = hosted.Get<IntProperty>("Set_Inlet_Position");
                // Named values carry a prefix before the vial, as in "SI:A1", so the B2 entry is
                // found by its suffix.
                var b2 = inlet.DataType.NamedValues.First(n => n.Name.EndsWith(":B2"));
                Assert.True(hosted.Set("Set_Inlet_Position", b2.Name));
                // Item 65 was preset to "1" in the constructor, so a change shows that setting the
                // position was written to the instrument.
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Value(65) != "1"));
                Assert.True(hosted.Run("ExecuteVialPositioning"));
                // The description follows only after positioning has executed.
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Executed.Contains(245)));
                Assert.True(Hosted.WaitFor(() => hosted.Get<StringProperty>("Inlet_Vial_Description").Value == "B2"));
            }
        }

        [Theory]
        [InlineData("PDA")]
        [InlineData("UV")]
        public void AutoZeroCalibrateLampAndChannelParameters(string detector)
        {
            using (var hosted = new Hosted(detector, false))
            {
                hosted.ConnectIdle();
                Assert.True(hosted.Run("AutoZero"));
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Executed.Contains(1)));
                if (detector == "PDA")
                {
                    Assert.True(hosted.Run("Calibrate_PDA"));
                    Assert.True(Hosted.WaitFor(() => hosted.Instrument.Executed.Contains(172)));
                }
                var lamp = hosted.Get<Command>("Set_D2_Lamp");
                // The last named value of the lamp's State parameter is sent by name. The
                // instrument's item 4 must then hold its number, formatted with the invariant
                // culture.
                var state = ((TypeInt)((Parameter)lamp.Children["State"]).ValueType).NamedValues.Last();
                Assert.True(hosted.Run("Set_D2_Lamp", "State=" + state.Name));
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Value(4) == state.Value.ToString(CultureInfo.InvariantCulture)));

                // A channel item changes (the filter, item 97): it is written, then SetChannelParams (123) commits it.
                var filter = (IntProperty)hosted.Host.Channels.First(c => c.Children["Filter"] != null).Children["Filter"];
                // The last named position is chosen and then checked back as its numeric value.
                var position = filter.DataType.NamedValues.Last();
                Assert.True(filter.Set(position.Name, RunContext.Manual()));
                Assert.True(Hosted.WaitFor(() => hosted.Instrument.Executed.Contains(123)));
                Assert.Equal(position.Value, filter.Value);
                Assert.DoesNotContain(hosted.Audit, a => a.StartsWith("[Abort]") || a.StartsWith("[Condition]"));
            }
        }

        [Fact]
        public void ServiceMessage_IsAuditedAndShown()
        {
            using (var hosted = new Hosted("PDA", false))
            {
                hosted.ConnectIdle();
                hosted.Instrument.RaiseServiceMessage(24);   // "Calibration Failed", Information
                Assert.True(Hosted.WaitFor(() => hosted.Get<StringProperty>("Service_Message").Value == "Calibration Failed"));
                // The audit carries the full message text with its number, while the property
                // shows only the short title.
                Assert.Contains(hosted.Audit, a => a.StartsWith("[Info]") && a.Contains("24: The Wavelength Calibration has failed."));
            }
        }

        [Fact]
        public void DetectorOtherThanConfigured_IsAuditedAndDisconnects()
        {
            using (var hosted = new Hosted("PDA", false))
            {
                // Replaces the byte set from "PDA" in the constructor before connecting, so the
                // instrument reports a different detector from the configured one.
                hosted.Instrument.DetectorType = 1;
                hosted.Connect();
                // The test waits for the driver to make the host disconnect once, and for a
                // warning to be audited.
                Assert.True(Hosted.WaitFor(() => hosted.Host.DisconnectCount == 1, 10000));
                Assert.Contains(hosted.Audit, a => a.StartsWith("[Warning]"));
            }
        }

        /// <summary>
        /// The property update thread, and the simulator's time program during a run, have ended
        /// before Exit closes the events they wait on.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Exit_WhileConnected_LeavesNoThreadOnClosedEvents(bool running)
        {
            // Exceptions on background threads would not fail the test, so any unhandled exception
            // in the process is collected here and asserted empty at the end.
            var faults = new List<object>();
            UnhandledExceptionEventHandler record = (sender, e) => faults.Add(e.ExceptionObject);
            AppDomain.CurrentDomain.UnhandledException += record;
            using (var hosted = new Hosted("PDA", true))
            {
                hosted.Connect();
                Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 37, 3000));
                if (running)
                {
                    // The run needs the post-init settings, so it waits for the ready message,
                    // which can take the simulator's full start-up time.
                    Assert.True(Hosted.WaitFor(() => hosted.Audit.Any(a => a.Contains("ready for operation")), 30000));
                    var run = Methods.Run(hosted, Methods.Short, "SI:A1");
                    // The run goes to the thread pool so that this thread can watch the state
                    // leave RunPrep while the program steps are running.
                    Task.Run(() => run.Run());
                    Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") == 33, 10000));   // RunPrep: equilibrating
                    Assert.True(Hosted.WaitFor(() => hosted.Int("Device_State") != 33, 15000));   // the program's steps
                }
                // Exiting without disconnecting leaves the update thread and the time program
                // running when Exit closes the events.
                hosted.Exit(disconnect: false);
                // The pause gives any thread left waiting on a closed event time to fault before
                // the handler is removed. It is longer after a run, whose time program may still
                // be stepping.
                Thread.Sleep(running ? 3500 : 500);
            }
            AppDomain.CurrentDomain.UnhandledException -= record;
            Assert.Empty(faults);
        }
    }
}
