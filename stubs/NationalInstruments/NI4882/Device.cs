// Stand-in for NationalInstruments.NI4882.Device, TimeoutValue, GpibStatusFlags and GpibException
// (NI-488.2 .NET API, NationalInstruments.NI4882.dll): only the members the project calls. Each
// Device talks to the stand-in Instrument configured at its board/primary address (Instrument.cs).
using System;
using System.Threading.Tasks;

namespace NationalInstruments.NI4882
{
    /// <summary>I/O timeout settings (NI TNONE ... T1000s).</summary>
    public enum TimeoutValue
    {
        None = 0, T10us, T30us, T100us, T300us, T1ms, T3ms, T10ms, T30ms, T100ms, T300ms,
        T1s, T3s, T10s, T30s, T100s, T300s, T1000s
    }

    /// <summary>GPIB status word (ibsta bits).</summary>
    [Flags]
    public enum GpibStatusFlags
    {
        DeviceClearState = 0x1,
        DeviceTriggerState = 0x2,
        Listener = 0x4,
        Talker = 0x8,
        Attention = 0x10,
        ControllerInCharge = 0x20,
        Remote = 0x40,
        LockedOut = 0x80,
        IOComplete = 0x100,
        Asynchronous = 0x200,
        SerialPollActive = 0x400,
        IsRequestingService = 0x800,
        End = 0x2000,
        TimeOutExpired = 0x4000,
        Error = 0x8000,
    }

    /// <summary>A GPIB driver error (iberr), e.g. no listener at the device's address.</summary>
    public class GpibException : DriverException
    {
        public GpibException(string message) : base(message) { }
    }

    /// <summary>A GPIB device on a board; reads and writes go to the instrument at its address.</summary>
    public class Device : IDisposable
    {
        private readonly int m_board;
        private readonly byte m_address;
        private volatile bool m_aborted;

        /// <summary>
        /// The secondary address is ignored in this stub, and IOTimeout is only stored. A read with
        /// no pending reply fails at once here, whereas the NI class waits out the timeout first.
        /// </summary>
        public Device(int boardNumber, byte primaryAddress, byte secondaryAddress, TimeoutValue timeoutValue)
        {
            m_board = boardNumber;
            m_address = primaryAddress;
            IOTimeout = timeoutValue;
        }

        public int DefaultBufferSize { get; set; } = 4096;
        public TimeoutValue IOTimeout { get; set; }
        public bool ReaddressingEnabled { get; set; }
        public TimeoutValue SerialPollResponseTimeout { get; set; }
        public bool SetEndOnEndOfString { get; set; }
        public bool SetEndOnWrite { get; set; } = true;
        public bool TerminateReadOnEndOfString { get; set; }
        public bool UnaddressingEnabled { get; set; }
        public bool SynchronizeCallbacks { get; set; }
        public GpibStatusFlags LastStatus { get; private set; }

        public GpibStatusFlags GetCurrentStatus() => LastStatus;

        /// <summary>The listener at this address; a missing one fails like ENOL.</summary>
        private Instrument Listener()
        {
            var instrument = Instrument.At(m_board, m_address);
            if (instrument == null)
            {
                LastStatus = GpibStatusFlags.Error;
                throw new GpibException($"No listeners on the GPIB (board {m_board}, address {m_address}).");
            }
            return instrument;
        }

        /// <summary>Selected device clear (SDC).</summary>
        public void Clear()
        {
            Listener().DeviceClear();
            LastStatus = GpibStatusFlags.IOComplete;
        }

        /// <summary>Takes the device offline (ibonl 0); pending I/O is dropped.</summary>
        public void Reset()
        {
            m_aborted = true;
            LastStatus = GpibStatusFlags.IOComplete;
        }

        public void AbortAsynchronousIO()
        {
            m_aborted = true;
        }

        public IAsyncResult BeginWrite(byte[] data, AsyncCallback callback, object state)
        {
            m_aborted = false;
            var task = new Task<int>(s =>
            {
                try
                {
                    Listener().Write(data);
                    LastStatus = GpibStatusFlags.IOComplete;
                    return data.Length;
                }
                catch (GpibException)
                {
                    LastStatus = GpibStatusFlags.Error;
                    throw;
                }
            }, state);
            return Start(task, callback);
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
            ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public IAsyncResult BeginRead(AsyncCallback callback, object state)
        {
            m_aborted = false;
            var size = DefaultBufferSize;
            var task = new Task<byte[]>(s =>
            {
                try
                {
                    var reply = Listener().Read(size);
                    if (reply == null || m_aborted)
                    {
                        LastStatus = GpibStatusFlags.Error | GpibStatusFlags.TimeOutExpired;
                        throw new GpibException("Timeout: the device sent no data.");
                    }
                    LastStatus = GpibStatusFlags.IOComplete | GpibStatusFlags.End;
                    return reply;
                }
                catch (GpibException) when (LastStatus != (GpibStatusFlags.Error | GpibStatusFlags.TimeOutExpired))
                {
                    LastStatus = GpibStatusFlags.Error;
                    throw;
                }
            }, state);
            return Start(task, callback);
        }

        public byte[] EndReadByteArray(IAsyncResult asyncResult)
        {
            return ((Task<byte[]>)asyncResult).GetAwaiter().GetResult();
        }

        private static IAsyncResult Start<T>(Task<T> task, AsyncCallback callback)
        {
            if (callback != null)
            {
                task.ContinueWith(t => callback(t), TaskContinuationOptions.ExecuteSynchronously);
            }
            task.Start(TaskScheduler.Default);
            return task;
        }

        /// <summary>
        /// Dispose here only sets the abort flag. There is no driver handle to release, unlike the
        /// NI class, which takes the device offline.
        /// </summary>
        public void Dispose()
        {
            AbortAsynchronousIO();
        }
    }
}
