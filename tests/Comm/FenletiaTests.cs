using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NationalInstruments.NI4882;
using TORSANO.PA800Plus.Comm;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;
using Xunit;
using Hosted = PA800Plus.Tests.Driver.Hosted;

namespace PA800Plus.Tests.Comm
{
    /// <summary>A FENLETIA connected, as the driver's CommunicationLayer does, to a stand-in instrument.</summary>
    internal sealed class Link : IDisposable
    {
        /// <summary>
        /// Interlocked.Increment hands out 2, 3, 4 and so on, so no two Links share an address,
        /// even when tests run in parallel. An Instrument left on the bus by another test therefore
        /// never answers here.
        /// </summary>
        private static int s_nextAddress = 1;
        internal readonly Instrument Instrument;
        internal readonly FENLETIA Fenletia = new FENLETIA();
        internal readonly int Address;
        /// <summary>
        /// These queues are filled by FENLETIA's event handlers and enumerated by the test inside
        /// WaitFor, so a concurrent queue lets both happen at once.
        /// </summary>
        internal readonly ConcurrentQueue<DeviceState> States = new ConcurrentQueue<DeviceState>();
        internal readonly ConcurrentQueue<string> Statuses = new ConcurrentQueue<string>();
        internal readonly ConcurrentQueue<bool> ReadyForInjection = new ConcurrentQueue<bool>();
        internal readonly ConcurrentQueue<ServiceMessageEventHandlerArgs> ServiceMessages = new ConcurrentQueue<ServiceMessageEventHandlerArgs>();
        internal bool Connected;

        /// <summary>
        /// With attach false, Instrument stays null and nothing listens at Address, which is the
        /// case Connect_WithNoInstrumentAtTheAddress_Fails relies on.
        /// </summary>
        internal Link(byte detector = 1, bool attach = true, string serial = "SN12345678")
        {
            Installation.Register();
            Address = Interlocked.Increment(ref s_nextAddress);
            if (attach)
            {
                Instrument = Instrument.Attach(Address);
                Instrument.DetectorType = detector;
                Instrument.SerialNumber = serial;
                Instrument.MajorVersion = 3;
                Instrument.MinorVersion = 1;
            }
            // The handlers are attached before Connect so that the states raised while connecting
            // are recorded. Connect_ReadsBannerAndReachesIdle looks for Idle among them.
            Fenletia.StatusChanged += (s, e) => { States.Enqueue(e.DeviceState); Statuses.Enqueue(e.Status); };
            Fenletia.ReadyForInjectionChanged += (s, e) => ReadyForInjection.Enqueue(e.IsReadyForInjection);
            Fenletia.ServiceMessage += (s, e) => ServiceMessages.Enqueue(e);
            // Connected keeps Connect's result, and the out value is discarded.
            Connected = Fenletia.Connect(Address, new List<long> { 90 }, out _);
        }

        internal bool WaitIdle() => Hosted.WaitFor(() => Fenletia.InstrumentStatus == DeviceState.Idle);

        public void Dispose()
        {
            Fenletia.Disconnect();
            Fenletia.Dispose();
            // Detach is static, so this line also works when attach was false and Instrument is
            // null. Removing an absent key from the bus is then a no-op.
            Instrument.Detach(Address);
        }
    }

    public class FenletiaTests
    {
        [Fact]
        public void Connect_ReadsBannerAndReachesIdle()
        {
            using (var link = new Link())
            {
                Assert.True(link.Connected);
                Assert.True(link.WaitIdle());
                Assert.Contains(DeviceState.Idle, link.States);
                Assert.True(link.Fenletia.IsConnected);
                // The banner items are only checked once item 5004 has arrived. Items 5000 to 5004
                // then read type 2 (the Instrument default), detector 1, the serial, major 3 and
                // minor 1.
                Assert.True(Hosted.WaitFor(() => "1".Equals(link.Fenletia.GetItem(5004))));
                Assert.Equal(new object[] { "2", "1", "SN12345678", "3", "1" },
                    Enumerable.Range(5000, 5).Select(id => link.Fenletia.GetItem(id)).ToArray());
            }
        }

        [Fact]
        public void SetItem_InstrumentHoldsItAndReportsItBack()
        {
            using (var link = new Link())
            {
                Assert.True(link.WaitIdle());
                Assert.True(link.Fenletia.SetItem(95, 254));
                // The first wait proves that the instrument stored the value. The second proves
                // that FENLETIA reads it back.
                Assert.True(Hosted.WaitFor(() => link.Instrument.Value(95) == "254"));
                Assert.True(Hosted.WaitFor(() => "254".Equals(link.Fenletia.GetItem(95))));
            }
        }

        [Fact]
        public void SendDirectCommand_Home_IsAccepted()
        {
            using (var link = new Link())
            {
                Assert.True(link.WaitIdle());
                Assert.True(link.Fenletia.SendDirectCommand((long)CommandType.HomeXYZ));
                Assert.True(Hosted.WaitFor(() => link.Instrument.Executed.Contains((int)CommandType.HomeXYZ)));
                // The pause gives a refusal status time to arrive before the test asserts that
                // there is none. The Executed list already shows that the command reached the
                // instrument.
                Thread.Sleep(100);
                Assert.DoesNotContain(link.Statuses, s => s.Contains(Refused));
                Assert.Equal(DeviceState.Idle, link.Fenletia.InstrumentStatus);
            }
        }

        /// <summary>
        /// This is text that appears in FENLETIA's status when the instrument refuses a command.
        /// </summary>
        private const string Refused = "not being set";

        [Fact]
        public void SendDirectCommand_RefusedByInstrument_IsReportedInTheStatus()
        {
            using (var link = new Link())
            {
                Assert.True(link.WaitIdle());
                // Item 0 fails the instrument's id check (it must be 1 to 999), so the instrument
                // answers with the illegal-item code.
                link.Fenletia.SendDirectCommand(0);   // the instrument knows no item 0
                Assert.True(Hosted.WaitFor(() => link.Statuses.Any(s => s.Contains("Item(0) - Command(") && s.Contains(Refused))));
            }
        }

        /// <summary>
        /// The program has two steps on item 95, at minute 0 and at minute end. The instrument ends
        /// a timed run at the largest step time.
        /// </summary>
        private static List<TimeProgramStep> Program(float end) => new List<TimeProgramStep>
        {
            new TimeProgramStep { Time = 0f, ItemId = 95, ItemData = 1 },
            new TimeProgramStep { Time = end, ItemId = 95, ItemData = "0,5" },
        };

        [Fact]
        public void SetTimeProgram_RaisesReadyForInjection()
        {
            using (var link = new Link())
            {
                Assert.True(link.WaitIdle());
                Assert.True(link.Fenletia.SetTimeProgram(Program(0.5f)));
                Assert.True(Hosted.WaitFor(() => link.ReadyForInjection.Contains(true)));
                Assert.True(link.Instrument.TimeProgramLoaded);
                // The step times reach the instrument unchanged and in order.
                Assert.Equal(new[] { 0f, 0.5f }, link.Instrument.TimeProgram.Select(s => s.Time));
            }
        }

        [Theory]
        [InlineData((byte)1, false)]  // UV: channel data only
        [InlineData((byte)0, true)]   // PDA: channel and scan data
        public void StartRun_StreamsDataUntilEndOfData(byte detector, bool scans)
        {
            using (var link = new Link(detector))
            {
                Assert.True(link.WaitIdle());
                // 0.02 min is 1.2 s, which gives ceil(1.2 × 32) = ceil(38.4) = 39 ticks for the
                // run.
                Assert.True(link.Fenletia.SetTimeProgram(Program(0.02f)));   // the run ends after 1.2 s
                Assert.True(Hosted.WaitFor(() => link.ReadyForInjection.Contains(true)));
                Assert.True(link.Fenletia.StartRun());

                var xgm = new List<XgmData>();
                var spectra = new List<ScanData>();
                // scanEnd starts true for UV, where the scan loop never runs and no end marker is
                // awaited.
                bool xgmEnd = false, scanEnd = !scans;
                Assert.True(Hosted.WaitFor(() =>
                {
                    // Records are drained until a call returns neither data nor the end flag. The
                    // end flag stops the loop. WaitFor repeats this until both streams have
                    // reported their end, with 6000 passed as its limit.
                    while (link.Fenletia.GetXgmData(out var data, out var end) || end)
                    {
                        if (end) { xgmEnd = true; break; }
                        xgm.Add(data);
                    }
                    while (scans && (link.Fenletia.GetScanData(out var end, out var data) || end))
                    {
                        if (end) { scanEnd = true; break; }
                        spectra.Add(data);
                    }
                    return xgmEnd && scanEnd;
                }, 6000));

                // The 39 ticks give one XGM record each, numbered 0 to 38.
                Assert.Equal(Enumerable.Range(0, 39), xgm.Select(x => x.timeTick));   // 32 ticks/s for 1.2 s
                // 39 ticks / 8 ticks per scan = 4 scans, produced only for the PDA detector (type
                // 0).
                Assert.Equal(scans ? 4 : 0, spectra.Count);
                // Each scan carries 256 diode values.
                Assert.All(spectra, s => Assert.Equal(256, s.diode.Length));
            }
        }

        [Fact]
        public void ServiceMessage_RaisedWithTheTablesLevelAndText()
        {
            using (var link = new Link())
            {
                Assert.True(link.WaitIdle());
                link.Instrument.RaiseServiceMessage(3);
                Assert.True(Hosted.WaitFor(() => !link.ServiceMessages.IsEmpty));
                // The expected level and texts come from the same error table, so the test checks
                // that they were passed through, not their wording.
                Error.GetErrorDescription(3, out var level, out var longText, out var shortText);
                link.ServiceMessages.TryPeek(out var message);
                Assert.Equal(3, message.ServiceId);
                Assert.Equal(level, message.Level);
                Assert.Equal(longText, message.LongDescription);
                Assert.Equal(shortText, message.ShortDescription);
            }
        }

        [Fact]
        public void Disconnect_ReportsDisconnected()
        {
            using (var link = new Link())
            {
                Assert.True(link.WaitIdle());
                link.Fenletia.Disconnect();
                Assert.False(link.Fenletia.IsConnected);
                // Disconnect raises Disconnected as the last status event.
                Assert.Equal(DeviceState.Disconnected, link.States.Last());
            }
        }

        [Fact]
        public void Connect_WithNoInstrumentAtTheAddress_Fails()
        {
            using (var link = new Link(attach: false))
            {
                // Connecting fails because the Device finds no listener at the address and throws
                // a GpibException.
                Assert.False(link.Connected);
                Assert.False(link.Fenletia.IsConnected);
            }
        }

        [Theory]
        [InlineData(5, "25")]          // the id's digits inside the value
        [InlineData(17, "1.17")]
        public void AllNewValues_KeepValuesContainingTheItemId(int itemId, string value)
        {
            using (var link = new Link())
            {
                Assert.True(link.WaitIdle());
                // SetValue marks the item as changed, so it comes back through the instrument's
                // all-new-values reply rather than through a direct read.
                link.Instrument.SetValue(itemId, value);
                Assert.True(Hosted.WaitFor(() => value.Equals(link.Fenletia.GetItem(itemId))));
            }
        }
    }
}
