// Stand-in for the capillary electrophoresis instrument on the GPIB bus (behind the NI-488.2
// Device stand-in). It answers each frame the host writes ([cmd][payload][u32 LE sum]) from its
// own settings and stored state; replies are [payload][u32 LE sum of payload]. Configure one per
// address with Instrument.Attach before the host connects; Detach removes it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NationalInstruments.NI4882
{
    public class Instrument
    {
        private static readonly Dictionary<(int, int), Instrument> s_bus = new Dictionary<(int, int), Instrument>();
        private const int TicksPerSecond = 32, TicksPerScan = 8, MaxXgm = 341, MaxScans = 15;
        private const byte Accepted = 0xA0, FileReceived = 0xA4, BadChecksum = 0x90, IllegalCommand = 0x93,
            NoMoreData = 0x94, EndOfData = 0x95, IllegalItem = 0x99;

        private readonly object m_lock = new object();
        private readonly Dictionary<int, string> m_values = new Dictionary<int, string>();
        private readonly Dictionary<int, string> m_durations = new Dictionary<int, string>();
        private readonly List<int> m_changed = new List<int>();
        private readonly Queue<int> m_serviceMessages = new Queue<int>();
        private readonly Stopwatch m_runClock = new Stopwatch();
        private byte[] m_reply;
        private bool m_downloading, m_running;
        private int m_xgmSent, m_scansSent, m_runTicks = -1, m_scanInfo;
        private bool m_xgmEnd, m_scanEnd;

        /// <summary>Banner byte 0 (MDQ=0, PA800=1, PA800Plus=2, CESI8000Plus=3).</summary>
        public byte InstrumentType { get; set; } = 2;
        /// <summary>Banner byte 1 (PDA=0, UV=1, LIF=2).</summary>
        public byte DetectorType { get; set; } = 1;
        public string SerialNumber { get; set; } = "SN00000001";
        public byte MajorVersion { get; set; } = 1;
        public byte MinorVersion { get; set; } = 0;
        /// <summary>Status bits 16 and 17: the cartridge is latched, the sample cover is closed.</summary>
        public bool CartridgeLatched { get; set; } = true;
        public bool CoverClosed { get; set; } = true;
        public int Board { get; private set; }
        public int Address { get; private set; }
        /// <summary>Item 71: the state text shown on the instrument.</summary>
        public string State { get { lock (m_lock) return Value(71); } }
        /// <summary>Time program steps received (time min, item id, duration, value bytes as int).</summary>
        public List<(float Time, int ItemId, float Duration, int Value)> TimeProgram { get; } = new List<(float, int, float, int)>();
        public bool TimeProgramLoaded { get; private set; }
        /// <summary>Item ids of execute commands (30) received, in order.</summary>
        public List<int> Executed { get; } = new List<int>();

        public static Instrument Attach(int address, int board = 0)
        {
            var instrument = new Instrument { Board = board, Address = address };
            instrument.m_values[71] = "Idle";
            lock (s_bus) s_bus[(board, address)] = instrument;
            return instrument;
        }

        public static void Detach(int address, int board = 0)
        {
            lock (s_bus) s_bus.Remove((board, address));
        }

        internal static Instrument At(int board, int address)
        {
            lock (s_bus) return s_bus.TryGetValue((board, address), out var i) ? i : null;
        }

        /// <summary>The stored value of an item ("0" if never set).</summary>
        public string Value(int itemId)
        {
            lock (m_lock) return m_values.TryGetValue(itemId, out var v) ? v : "0";
        }

        /// <summary>Sets an item on the instrument itself (front panel); it is reported as new.</summary>
        public void SetValue(int itemId, string value)
        {
            lock (m_lock) Store(itemId, value);
        }

        /// <summary>Raises a service message; status bit 6 stays set until the host reads it (5A).</summary>
        public void RaiseServiceMessage(int id)
        {
            lock (m_lock) m_serviceMessages.Enqueue(id);
        }

        /// <summary>Selected device clear: drops any pending reply; the state is reported anew.</summary>
        internal void DeviceClear()
        {
            lock (m_lock)
            {
                m_reply = null;
                Changed(71);
            }
        }

        internal byte[] Read(int max)
        {
            lock (m_lock)
            {
                var reply = m_reply;
                m_reply = null;
                return reply == null || reply.Length <= max ? reply : reply.Take(max).ToArray();
            }
        }

        internal void Write(byte[] frame)
        {
            lock (m_lock) m_reply = Answer(frame);
        }

        private byte[] Answer(byte[] frame)
        {
            if (frame.Length < 5 || BitConverter.ToInt32(frame, frame.Length - 4) != frame.Take(frame.Length - 4).Sum(b => b))
            {
                return Ack(BadChecksum);
            }
            var cmd = frame[0];
            var payload = frame.Skip(1).Take(frame.Length - 5).ToArray();
            var text = Encoding.ASCII.GetString(payload);
            switch (cmd)
            {
                case 0x52: return Frame(StatusBytes());
                case 0x58: return Frame(Banner());
                case 0x5A: return m_serviceMessages.Count == 0 ? Ack(NoMoreData) : Frame(Encoding.ASCII.GetBytes(m_serviceMessages.Dequeue().ToString(CultureInfo.InvariantCulture)));
                case 0x5B: return AllNewValues();
                case 0x5C: return ItemId(text, 4, out var id) ? Frame(Encoding.ASCII.GetBytes(Value(id) + (m_durations.TryGetValue(id, out var d) ? "\b" + d : ""))) : Ack(IllegalItem);
                case 0x2C:
                case 0x2D:
                    if (text.Length <= 4 || !ItemId(text.Substring(0, 4), 4, out id)) return Ack(IllegalItem);
                    if (cmd == 0x2C) Store(id, text.Substring(4)); else { m_durations[id] = text.Substring(4); Changed(id); }
                    return Ack(Accepted);
                case 0x30:
                    if (!ItemId(text, 4, out id)) return Ack(IllegalItem);
                    Executed.Add(id);
                    // Vial positioning (245): the set inlet/outlet vial and tray (65..68) become the current ones (75..78).
                    if (id == 245) foreach (var (current, set) in new[] { (75, 65), (76, 67), (77, 66), (78, 68) }) Store(current, Value(set));
                    return Ack(Accepted);
                case 0x78:
                    TimeProgram.Clear();
                    TimeProgramLoaded = false;
                    m_downloading = true;
                    return Ack(Accepted);
                case 0x79:
                    if (!m_downloading || payload.Length != 16) return Ack(IllegalCommand);
                    TimeProgram.Add((BitConverter.ToSingle(payload, 0), BitConverter.ToInt32(payload, 4), BitConverter.ToSingle(payload, 8), BitConverter.ToInt32(payload, 12)));
                    return Ack(FileReceived);
                case 0x7F:
                    if (!m_downloading) return Ack(IllegalCommand);
                    m_downloading = false;
                    TimeProgramLoaded = true;
                    return Ack(Accepted);
                case 0x55: return XgmRecords();
                case 0x5E: return ScanRecords();
                case 0xE2: StartRun("Run", true, 88); return Ack(Accepted);
                case 0xE7: StartRun("Preview", false, 88); return Ack(Accepted);   // monitor baseline: data until stopped
                case 0xEB: StartRun("Preview", false, 0); return Ack(Accepted);    // raw PDA spectra (info 0)
                case 0xE3:
                case 0xE9: StopRun(); return Ack(Accepted);
                default:
                    return cmd >= 0xE0 && cmd <= 0xED ? Ack(Accepted) : Ack(IllegalCommand);
            }
        }

        private static bool ItemId(string text, int minDigits, out int id)
        {
            id = 0;
            return text.Length >= minDigits && text.All(char.IsDigit) && int.TryParse(text, out id) && id > 0 && id < 1000;
        }

        private void Store(int id, string value)
        {
            m_values[id] = value;
            Changed(id);
        }

        private void Changed(int id)
        {
            if (!m_changed.Contains(id)) m_changed.Add(id);
        }

        private void SetState(string state) => Store(71, state);

        /// <summary>Starts data collection; a timed run ends at the time program's last step.</summary>
        private void StartRun(string state, bool timed, int scanInfo)
        {
            m_running = true;
            m_xgmSent = m_scansSent = 0;
            m_xgmEnd = m_scanEnd = false;
            m_scanInfo = scanInfo;
            // The run ends by itself at the last step of the time program (minutes), else on E3/E9.
            var end = !timed || TimeProgram.Count == 0 ? 0 : TimeProgram.Max(s => s.Time);
            m_runTicks = end > 0 ? (int)Math.Ceiling(end * 60 * TicksPerSecond) : -1;
            m_runClock.Restart();
            SetState(state);
        }

        private void StopRun()
        {
            if (!m_running) return;
            m_running = false;
            m_runClock.Stop();
            m_xgmEnd = true;
            m_scanEnd = DetectorType == 0;
            TimeProgramLoaded = false;
            SetState("Idle");
        }

        private int RunTicks()
        {
            var ticks = (int)(m_runClock.ElapsedMilliseconds * TicksPerSecond / 1000);
            if (m_running && m_runTicks >= 0 && ticks >= m_runTicks)
            {
                StopRun();
                return m_runTicks;
            }
            return m_runTicks >= 0 ? Math.Min(ticks, m_runTicks) : ticks;
        }

        private static readonly Dictionary<int, string> StepStates = new Dictionary<int, string>
            { [16] = "Rinse", [28] = "Inject", [42] = "Separate", [139] = "Programmed Wait" };

        /// <summary>Item 71 during a timed run: the last rinse, inject, separate or wait step begun, else "Run".</summary>
        private void FollowTimeProgram(int ticks)
        {
            var minutes = ticks / (60f * TicksPerSecond);
            var step = TimeProgram.LastOrDefault(s => s.Time <= minutes && StepStates.ContainsKey(s.ItemId));
            var state = step.ItemId == 0 ? "Run" : StepStates[step.ItemId];
            if (Value(71) != state) SetState(state);
        }

        private byte[] StatusBytes()
        {
            var ticks = RunTicks();
            if (m_running && m_runTicks >= 0) FollowTimeProgram(ticks);
            var status = new byte[16];
            status[0] = 0x01 | 0x02;                                                     // available, ready
            if (m_running) status[0] |= 0x10;                                            // time program running
            if (m_serviceMessages.Count > 0) status[0] |= 0x40;                          // bit 6
            if (m_changed.Count > 0) status[0] |= 0x80;                                  // bit 7
            status[2] = (byte)((CartridgeLatched ? 0x01 : 0) | (CoverClosed ? 0x02 : 0));  // bits 16, 17
            if (m_running || m_xgmEnd) status[1] |= (byte)(0x01 | (ticks > m_xgmSent || m_xgmEnd ? 0x04 : 0));              // bits 8, 10
            if (DetectorType == 0 && (m_running || m_scanEnd)) status[1] |= (byte)(0x10 | (ticks / TicksPerScan > m_scansSent || m_scanEnd ? 0x40 : 0)); // bits 12, 14
            return status;
        }

        private byte[] Banner()
        {
            var banner = new byte[16];
            banner[0] = InstrumentType;
            banner[1] = DetectorType;
            var serial = Encoding.ASCII.GetBytes(SerialNumber ?? "");
            Array.Copy(serial, 0, banner, 2, Math.Min(12, serial.Length));
            banner[14] = MajorVersion;
            banner[15] = MinorVersion;
            return banner;
        }

        private byte[] AllNewValues()
        {
            var records = m_changed.Select(id => id.ToString(CultureInfo.InvariantCulture) + "\b" + Value(id) + (m_durations.TryGetValue(id, out var d) ? "\b" + d : "")).ToList();
            m_changed.Clear();
            return Frame(Encoding.ASCII.GetBytes(string.Join("\t", records)));
        }

        private byte[] XgmRecords()
        {
            var ticks = RunTicks();
            var count = Math.Min(ticks - m_xgmSent, MaxXgm);
            if (count <= 0)
            {
                if (!m_xgmEnd) return Ack(NoMoreData);
                m_xgmEnd = false;
                return Ack(EndOfData);
            }
            var data = new List<byte>();
            for (var tick = m_xgmSent; tick < m_xgmSent + count; tick++)
            {
                var signal = Peak(tick);
                foreach (var v in new[] { tick, 0, signal, signal / 2, signal / 4, signal, 1 << 21 }) data.AddRange(BitConverter.GetBytes(v));
                foreach (var v in new[] { Number(1, 0f), Number(2, 0f), 25f, 15f, Number(3, 0f) }) data.AddRange(BitConverter.GetBytes(v));
            }
            m_xgmSent += count;
            return Frame(data.ToArray());
        }

        private byte[] ScanRecords()
        {
            var scans = RunTicks() / TicksPerScan;
            var count = Math.Min(scans - m_scansSent, MaxScans);
            if (DetectorType != 0 || count <= 0)
            {
                if (!m_scanEnd) return Ack(NoMoreData);
                m_scanEnd = false;
                return Ack(EndOfData);
            }
            var data = new List<byte>();
            for (var scan = m_scansSent; scan < m_scansSent + count; scan++)
            {
                var tick = scan * TicksPerScan;
                foreach (var v in new[] { 1, tick, m_scanInfo, 190, 600, 2 }) data.AddRange(BitConverter.GetBytes(v));
                for (var diode = 0; diode < 256; diode++) data.AddRange(BitConverter.GetBytes(Peak(tick) * (256 - diode) / 256));
            }
            m_scansSent += count;
            return Frame(data.ToArray());
        }

        /// <summary>A stored item value as a number (items 1..3 hold voltage, current, pressure here).</summary>
        private float Number(int itemId, float fallback) =>
            float.TryParse(Value(itemId), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : fallback;

        /// <summary>Detector signal: a baseline with one peak in the middle of the first ten seconds.</summary>
        private static int Peak(int tick)
        {
            var t = (tick - 5.0 * TicksPerSecond) / TicksPerSecond;
            return 1000 + (int)((1 << 20) * Math.Exp(-t * t));
        }

        private static byte[] Ack(byte code) => Frame(new[] { code });

        private static byte[] Frame(byte[] payload) =>
            payload.Concat(BitConverter.GetBytes(payload.Sum(b => (int)b))).ToArray();
    }
}
