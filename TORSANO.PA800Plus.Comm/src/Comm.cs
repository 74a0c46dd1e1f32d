/*
 * Drives one instrument on a GPIB bus through the NationalInstruments.NI4882 Device class: it
 * opens the device at board 0 with a given primary address, turns MdqCommand requests into byte
 * frames, writes them and reads back the reply. SendCommand is the entry point. It hands each
 * command to a builder method that assembles a frame as a string of chars, narrows each char to a
 * byte and passes it to WriteByteArray. WriteByteArray starts an asynchronous write and blocks on
 * m_writeWaitHandle until OnWriteComplete signals it. GetCurrentStatus then checks the last GPIB
 * status and, on a plain IOComplete, ReadByteArray starts an asynchronous read and blocks on
 * m_readWaitHandle until OnReadComplete has raised ReadComplete with the reply bytes. m_deviceLock
 * guards m_gpibDevice and is held across both waits, while the two callbacks run without it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using NationalInstruments.NI4882;
using TORSANO.PA800Plus.Comm.structs;
using TORSANO.PA800PlusResources;

namespace TORSANO.PA800Plus.Comm
{
    /// <summary>
    /// One instance owns at most one device handle at a time; Connect, Disconnect, ReConnect and
    /// Dispose manage its life. IsConnected is a flag set by those methods and by failures anywhere
    /// in the I/O path, not a live query of the bus.
    /// </summary>
    internal class Comm : IDisposable
    {
        /// <summary>
        /// Applied to m_gpibDevice.DefaultBufferSize in OpenDevice: 16 * 1024 = 16384.
        /// </summary>
        private const int DefaultBufferSize = 16 * 1024;
        /// <summary>
        /// Milliseconds ReadByteArray waits for OnReadComplete before aborting the read: 10 * 1000
        /// = 10000 ms, the same span as the T10s IOTimeout set in OpenDevice.
        /// </summary>
        private const int ReadWaitTimeout = 10 * 1000;
        /// <summary>
        /// Milliseconds WriteByteArray waits for OnWriteComplete before aborting the write, 10000
        /// ms. After an abort, the shorter AbortedReadWaitTimeout is used on both the read handle
        /// and the write handle.
        /// </summary>
        private const int WriteWaitTimeout = 10 * 1000;
        /// <summary>
        /// Short wait used after aborting I/O, for the read or write callback to finish.
        /// </summary>
        private const int AbortedReadWaitTimeout = 1000;

        /// <summary>
        /// Guards m_gpibDevice and is taken by OpenDevice, Disconnect, Reset, GetCurrentStatus,
        /// ReadByteArray and WriteByteArray. ReadByteArray and WriteByteArray hold it while they
        /// wait for OnReadComplete and OnWriteComplete. So those callbacks read m_gpibDevice
        /// without it, and taking the lock there would stall each wait until its timeout.
        /// </summary>
        private readonly object m_deviceLock = new object();

        /// <summary>
        /// ReadComplete is raised from OnReadComplete with the bytes of each completed read, before
        /// m_readWaitHandle is set, so handlers finish before the waiting ReadByteArray resumes. It
        /// is the only way reply data leaves this class.
        /// </summary>
        internal delegate void ReadCompleteEventHandler(byte[] deviceBytes);
        internal event ReadCompleteEventHandler ReadComplete;

        /// <summary>
        /// Auto-reset event: each Set releases one WaitOne and then clears itself. It is set by
        /// OnReadComplete and Dispose, and waited on by ReadByteArray, Disconnect and Reset. A Set
        /// that arrives while no one waits stays latched, so the next WaitOne on this handle
        /// returns at once.
        /// </summary>
        private readonly AutoResetEvent m_readWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Same pattern for writes: set by OnWriteComplete and Dispose, and waited on only by
        /// WriteByteArray.
        /// </summary>
        private readonly AutoResetEvent m_writeWaitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Set by Dispose and never cleared; Disconnect checks it before its post-abort wait.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// Null until OpenDevice succeeds, and null again after Disconnect or a failed OpenDevice.
        /// Each method that uses it checks for null first.
        /// </summary>
        private NationalInstruments.NI4882.Device m_gpibDevice;
        /// <summary>
        /// Stored by Connect so that ReConnect can reopen the same address.
        /// </summary>
        private int PrimaryAddress { get; set; }
        /// <summary>
        /// Backing field for IsCollectingPDARawData. SendCommand sets it true after a successful
        /// CollectPDARaw and false after a successful StopDataCollection.
        /// </summary>
        private bool m_isCollectingPDARawData;

        /// <summary>
        /// Apart from Unknown, Reset and Home, which SendCommand handles differently, each value is
        /// written as the first byte of its frame. So every value must fit in one byte; the
        /// largest, 237, does.
        /// </summary>
        internal enum MdqCommand
        {
            /// <summary>
            /// Has no case in SendCommand, so it falls through the switch and returns false.
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// Never written to the device: SendCommand turns it into ReConnect.
            /// </summary>
            Reset = 1,
            /// <summary>
            /// Not sent as a command byte. SendCommand passes its value, 2, as the item number of
            /// an ExecuteCommandForItemNumber frame.
            /// </summary>
            Home = 2,
            ReceiveValueForItemNumber = 44,
            ReceiveDurationForItemNumber = 45,
            /// <summary>
            /// Has no case in SendCommand either, so sending it writes nothing and returns false.
            /// </summary>
            ReceiveASCIIValueForItemNumber = 46,
            ExecuteCommandForItemNumber = 48,
            AutoZeroReceive = 55,

            /// <summary>
            /// From here to 95, and from 224 onward, values go out through ExecuteImmediateCommand
            /// as a five-byte frame. The exception is SendValueForItemNumber (92), which has its
            /// own checksummed frame.
            /// </summary>
            SendElapsedTime = 68,
            SetParametersChangedBit = 69,
            SendTCS = 80,
            SendDeviceConfigurationStatus = 81,
            SendStatus = 82,
            SendXgmData = 85,
            SendBanner = 88,
            SendServiceMessage = 90,
            SendAllNewValues = 91,
            SendValueForItemNumber = 92,
            SendHighSpeedScanData = 94,
            SendAllChangedParameters = 95,

            /// <summary>
            /// Each of these has its own builder: DownloadFile, DownloadPacket and DownloadFileEof.
            /// Nothing in this class checks the order in which callers send them.
            /// </summary>
            DownloadFile = 120,
            DownloadPacket = 121,
            DownloadFileEOF = 127,

            EventMark = 224,
            AutoZero = 225,
            StartTimeProgram = 226,
            StopTimeProgram = 227,
            ReadyForInjection = 228,
            Hold = 229,
            Continue = 230,
            MonitorBaseline = 231,
            PanicStop = 232,
            StopDataCollection = 233,
            StopProcess = 234,
            CollectPDARaw = 235,
            CollectUVRaw = 236,
            CollectLIFRaw = 237,
        }

        /// <summary>
        /// Creates no device; Connect must succeed before any command reaches the bus.
        /// </summary>
        public Comm()
        {
            Logger.Log(DebugLevel.INFO, string.Empty);
        }

        /// <summary>
        /// A change is logged only when the value actually flips, so setting the same value again
        /// is silent.
        /// </summary>
        internal bool IsCollectingPDARawData
        {
            get { return m_isCollectingPDARawData; }

            set
            {
                if (value != m_isCollectingPDARawData)
                {
                    Logger.Log(DebugLevel.INFO, $"isCollectionPDARaw changed from {m_isCollectingPDARawData} to {value}");
                    m_isCollectingPDARawData = value;
                }
            }
        }

        /// <summary>
        /// Connect and GetCurrentStatus set it true. Disconnect, a failed open, a non-IOComplete
        /// status and most caught exceptions set it false.
        /// </summary>
        internal bool IsConnected { get; set; }

        /// <summary>
        /// Gets the number of read time outs because of AbortReadException
        /// </summary>
        public int NumberOfReadTimeouts { get; private set; }

        /// <summary>
        /// Gets the number of write time outs because of AbortWriteException
        /// </summary>
        /// <value> The write time outs.</value>
        public int NumberOfWriteTimeouts { get; private set; }

        /// <summary>
        /// m_disposed is set first so Disconnect skips its wait. The handles are closed only after
        /// Disconnect, so a callback fired by its abort can still signal them.
        /// Set releases any thread still blocked on a handle before it is closed.
        /// </summary>
        public void Dispose()
        {
            // An exception from Disconnect or from closing the handles is logged and swallowed,
            // and GC.SuppressFinalize is then skipped. A second call reaches Set on handles that
            // are already closed, and that exception is caught here too.
            Logger.Log(DebugLevel.INFO, string.Empty);
            try
            {
                m_disposed = true;
                m_readWaitHandle.Set();
                m_writeWaitHandle.Set();
                Disconnect();
                m_readWaitHandle.Close();
                m_writeWaitHandle.Close();
                GC.SuppressFinalize(this);
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }
        }

        /// <summary>
        /// Always uses GPIB board 0 and secondary address 0. The int address is narrowed with a
        /// byte cast that keeps only its low 8 bits, so under default unchecked arithmetic 257
        /// would open address 1. Returns OpenDevice's result and copies it into IsConnected; any
        /// exception yields false.
        /// </summary>
        internal bool Connect(int address)
        {
            bool result = false;
            Logger.Log(DebugLevel.INFO, $"address={address}");
            try
            {
                // Stored before the open, so ReConnect reuses this address even if the open fails.
                PrimaryAddress = address;
                // In this interpolated string, {0} prints a literal 0, matching the board and
                // secondary numbers passed below.
                Logger.Log(DebugLevel.INFO, $"OpenDevice(BoardNumber={0}, PrimaryAddress={PrimaryAddress}, SecondaryAddress={0})");
                result = OpenDevice(0, (byte)PrimaryAddress, 0);
                IsConnected = result;
            }
            catch (InvalidOperationException exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            Logger.Log(DebugLevel.INFO, $"End. result={result}");
            return result;
        }

        /// <summary>
        /// Aborts pending I/O, resets the device and forgets the handle. The inner finally clears
        /// m_gpibDevice and IsConnected and sets result true even when the abort, reset or wait
        /// throws. Such an exception is then caught by the outer catch, so Disconnect returns true
        /// whenever it acquires the lock.
        /// </summary>
        internal bool Disconnect()
        {
            bool result = false;
            Logger.Log(DebugLevel.INFO, string.Empty);
            try
            {
                lock (m_deviceLock)
                {
                    try
                    {
                        // The wait below gives a read callback triggered by the abort up to 1000
                        // ms to run before the handle is dropped.
                        m_gpibDevice?.AbortAsynchronousIO();
                        m_gpibDevice?.Reset();
                        // The wait ends early only if the handle is signaled. With no read
                        // outstanding and no latched Set, it runs the full 1000 ms and then logs a
                        // timeout.
                        if (!m_disposed && !m_readWaitHandle.WaitOne(AbortedReadWaitTimeout))
                        {
                            Logger.LogError(DebugLevel.INFO, $"Timed out waiting for OnReadComplete to finish after {AbortedReadWaitTimeout} ms.");
                        }
                    }
                    finally
                    {
                        // Cleared while the lock is still held, so later writes and reads see no
                        // device and return false. A callback that arrives after this finds the
                        // field null.
                        m_gpibDevice = null;
                        IsConnected = false;
                        result = true;
                    }
                }
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }
            finally
            {
                Logger.Log(DebugLevel.INFO, " -  result = true");
            }

            return result;
        }

        /// <summary>
        /// Works like Disconnect but keeps m_gpibDevice and IsConnected. It returns true only if
        /// m_readWaitHandle is signaled within 1000 ms after the abort and reset, so with no read
        /// outstanding and no latched Set it returns false. MdqCommand.Reset does not call it;
        /// SendCommand uses ReConnect for that.
        /// </summary>
        internal bool Reset()
        {
            bool result = false;
            Logger.Log(DebugLevel.INFO, string.Empty);

            try
            {
                lock (m_deviceLock)
                {
                    m_gpibDevice?.AbortAsynchronousIO();
                    m_gpibDevice?.Reset();
                    result = m_readWaitHandle.WaitOne(AbortedReadWaitTimeout);
                    if (!result)
                    {
                        Logger.LogError(DebugLevel.INFO, $"Timed out waiting for OnReadComplete to finish after {AbortedReadWaitTimeout} ms.");
                    }
                }
            }
            catch (Exception exception)
            {
                /* Could be any of many GPIB library exceptions, not just IO Errors */
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }
            finally
            {
                Logger.Log(DebugLevel.INFO, $" -  result = {result}");
            }

            return result;
        }

        /// <summary>
        /// Runs a full Disconnect, pauses a fixed 500 ms, then calls Connect with the saved
        /// address. A failed Disconnect is only logged; Connect still runs. Apart from any wait for
        /// the lock, this blocks up to about 1.5 s before Connect starts: up to 1000 ms in
        /// Disconnect plus the sleep.
        /// </summary>
        internal bool ReConnect()
        {
            bool result = false;
            Logger.Log(DebugLevel.INFO, string.Empty);

            try
            {
                if (!Disconnect())
                {
                    Logger.LogError(DebugLevel.INFO, $"Disconnect failed");
                }

                Thread.Sleep(500);
                // PrimaryAddress holds the value from the previous Connect; before any Connect it
                // is the default 0.
                result = Connect(PrimaryAddress);
            }
            catch (Exception exception)
            {
                /* Could be any of many GPIB library exceptions, not just IO Errors */
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return result;
        }

        /// <summary>
        /// Maps one MdqCommandType request to a builder method and returns whether its write, and
        /// the reply read that WriteByteArray chains after it, both succeeded. Commands without a
        /// case send nothing and return false. An exception escaping a builder sets IsConnected
        /// false and yields false.
        /// </summary>
        [SuppressMessage("ReSharper", "RedundantDefaultMemberInitializer", Justification = "Doesn't need to default. But explicit for clarity")]
        internal bool SendCommand(MdqCommandType mdqCommandType)
        {
            Logger.Log(DebugLevel.FUNCTION_END, "Begin");
            Logger.Log(DebugLevel.FUNCTION_END, $"Command={mdqCommandType.Command}, CommandType={mdqCommandType.CommandType}, ItemId={mdqCommandType.ItemId}");

            bool executionResult = false;

            try
            {
                switch (mdqCommandType.Command)
                {
                    // Reset never reaches the device as a command byte: it tears the connection
                    // down and reopens it.
                    case MdqCommand.Reset:
                        executionResult = ReConnect();
                        break;

                    // Home is sent as ExecuteCommandForItemNumber with item number 2, the enum's
                    // own value, rather than as an MdqCommand byte.
                    case MdqCommand.Home:
                        executionResult = ExecuteCommandForItemNumber((int)mdqCommandType.Command);
                        break;

                    case MdqCommand.ExecuteCommandForItemNumber:
                        executionResult = ExecuteCommandForItemNumber(mdqCommandType.ItemId);
                        break;

                    // ItemValue is passed as text and copied char by char into the frame and its
                    // checksum.
                    case MdqCommand.ReceiveValueForItemNumber:
                        executionResult = ReceiveValueForItemNumber(mdqCommandType.ItemId, mdqCommandType.ItemValue);
                        break;

                    case MdqCommand.ReceiveDurationForItemNumber:
                        executionResult = ReceiveDurationForItemNumber(mdqCommandType.ItemId, mdqCommandType.ItemValue);
                        break;

                    case MdqCommand.SendElapsedTime:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendTCS:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendDeviceConfigurationStatus:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendStatus:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendXgmData:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendBanner:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendServiceMessage:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendAllNewValues:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendValueForItemNumber:
                        executionResult = SendValueForItemNumber(mdqCommandType.ItemId);
                        break;

                    case MdqCommand.SendHighSpeedScanData:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.DownloadFile:
                        executionResult = DownloadFile(mdqCommandType.FileNumber);
                        break;

                    // ItemId becomes invariant-culture text because DownloadPacket takes all four
                    // fields as strings; Time, Duration and ItemValue are passed unchanged.
                    case MdqCommand.DownloadPacket:
                        executionResult = DownloadPacket(mdqCommandType.Time, mdqCommandType.ItemId.ToString(CultureInfo.InvariantCulture), mdqCommandType.Duration, mdqCommandType.ItemValue);
                        break;

                    case MdqCommand.DownloadFileEOF:
                        executionResult = DownloadFileEof();
                        break;

                    case MdqCommand.EventMark:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.AutoZero:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.AutoZeroReceive:
                        executionResult = AutoZeroReceive();
                        break;

                    case MdqCommand.StartTimeProgram:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.StopTimeProgram:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.ReadyForInjection:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.Hold:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.Continue:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.MonitorBaseline:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.PanicStop:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    // The PDA flag is cleared only if both the stop frame and its reply read
                    // succeeded; a failure leaves the flag set.
                    case MdqCommand.StopDataCollection:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        if (executionResult)
                        {
                            IsCollectingPDARawData = false;
                        }

                        break;

                    case MdqCommand.StopProcess:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    // The flag is set only on full success. CollectUVRaw and CollectLIFRaw below
                    // leave it alone.
                    case MdqCommand.CollectPDARaw:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        if (executionResult)
                        {
                            IsCollectingPDARawData = true;
                        }

                        break;

                    case MdqCommand.CollectUVRaw:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.CollectLIFRaw:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SetParametersChangedBit:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;

                    case MdqCommand.SendAllChangedParameters:
                        executionResult = ExecuteImmediateCommand(mdqCommandType.Command);
                        break;
                }

                Logger.Log(DebugLevel.FUNCTION_END, $"Result: {executionResult}");
                Logger.Log(DebugLevel.FUNCTION_END, "End");
            }
            catch (Exception exception)
            {
                // Most builders catch their own exceptions, so this catch sees the ones thrown
                // outside their try blocks, such as DownloadPacket's first log line.
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return executionResult;
        }

        /// <summary>
        /// The frame is byte 55 followed by DccBytesReceivedFormat(55). With no payload, the
        /// checksum is just the command value.
        /// </summary>
        private bool AutoZeroReceive()
        {
            var autoZeroReceiveSuccessful = false;

            try
            {
                var bytes = string.Empty;
                bytes += Convert.ToChar(MdqCommand.AutoZeroReceive);
                var arrayValue = Utility.DccBytesReceivedFormat(Convert.ToInt64(MdqCommand.AutoZeroReceive));
                foreach (var t in arrayValue)
                {
                    bytes += Convert.ToChar(t);
                }

                // Narrowing step shared by every builder: each char is cast to a byte, keeping its
                // low 8 bits. Command values and ASCII digits pass through unchanged.
                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                // The frame is logged after the write, so it appears in the log even when the
                // write fails.
                autoZeroReceiveSuccessful = WriteByteArray(byteWrite);

                var s1 = Utility.ConvertByteArrayToHexString(byteWrite);
                Logger.Log(DebugLevel.INFO, "byteWrite=" + s1);
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return autoZeroReceiveSuccessful;
        }

        /// <summary>
        /// The frame is byte 120, the file number as plain decimal digits, then
        /// DccBytesReceivedFormat of the checksum. The number is not padded, unlike the four-digit
        /// item numbers elsewhere. Example: file 12 gives '1' (49) and '2' (50), so checksum = 120
        /// + 49 + 50 = 219. A negative number adds '-' (45) to both the text and the checksum.
        /// </summary>
        private bool DownloadFile(int fileNumber)
        {
            bool downloadFileSuccessful = false;

            Logger.Log(DebugLevel.INFO, string.Empty);

            try
            {
                var bytes = string.Empty;
                bytes += Convert.ToChar(MdqCommand.DownloadFile);
                var checkSum = Convert.ToInt32(MdqCommand.DownloadFile);
                var arrayNumber = string.Format("{0:0}", fileNumber).ToCharArray();
                for (var i = 0; i < arrayNumber.Length; i++)
                {
                    // Adds the char code, not the digit's value: '7' contributes 55.
                    checkSum += arrayNumber[i];
                    bytes += arrayNumber[i];
                }

                // The checksum is formatted by DccBytesReceivedFormat, and each element of the
                // result is appended as a char after the payload.
                var arrayValue = Utility.DccBytesReceivedFormat(checkSum);
                for (var i = 0; i < arrayValue.Length; i++)
                {
                    bytes += Convert.ToChar(arrayValue[i]);
                }

                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                downloadFileSuccessful = WriteByteArray(byteWrite);
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return downloadFileSuccessful;
        }

        /// <summary>
        /// Same shape as AutoZeroReceive with command 127: one command byte, then
        /// DccBytesReceivedFormat(127).
        /// </summary>
        private bool DownloadFileEof()
        {
            bool downloadPacketSuccessful = false;
            Logger.Log(DebugLevel.INFO, string.Empty);

            try
            {
                var bytes = string.Empty;
                bytes += Convert.ToChar(MdqCommand.DownloadFileEOF);
                var arrayValue = Utility.DccBytesReceivedFormat(Convert.ToInt64(MdqCommand.DownloadFileEOF));
                foreach (var t in arrayValue)
                {
                    bytes += Convert.ToChar(t);
                }

                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                downloadPacketSuccessful = WriteByteArray(byteWrite);
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return downloadPacketSuccessful;
        }

        /// <summary>
        /// Unlike the other builders, this one first builds a hex text form. The command char goes
        /// through Utility.ConvertToHex; time, item number, duration and value are appended via
        /// ConvertDoubleToHex or ConvertIntToHex. Utility.HexAsciiConvert then turns that text into
        /// the chars used for the checksum and the written bytes. Fields are parsed in the order
        /// time, itemId, duration, value, and the first one that fails is logged and stops the
        /// method with false before anything is written.
        /// </summary>
        private bool DownloadPacket(string time, string itemId, string duration, string value)
        {
            bool downloadPacketSuccessful = false;
            // This line runs outside the try, so an exception from Convert.ToInt32 or
            // GetItemIdName leaves DownloadPacket and is handled by SendCommand's catch.
            Logger.Log(DebugLevel.INFO, "time=" + time + ", itemId=" + itemId + ", name=" + QaWorker.GetItemIdName(Convert.ToInt32(itemId)) + ", duration=" + duration + ", value=" + value);
            try
            {
                var checkSum = 0;
                var command = string.Empty;
                var bytes = string.Empty;

                bytes += Convert.ToChar(MdqCommand.DownloadPacket);
                bytes = Utility.ConvertToHex(bytes);

                // Time and duration are parsed as float in the current culture after
                // ReplaceDecimalPoint, then widened to double for ConvertDoubleToHex.
                if (float.TryParse(Utility.ReplaceDecimalPoint(time), out var floatTime))
                {
                    command += Utility.ConvertDoubleToHex(floatTime);
                    if (int.TryParse(itemId, out var intItemId))
                    {
                        command += Utility.ConvertIntToHex(intItemId);
                        if (float.TryParse(Utility.ReplaceDecimalPoint(duration), out var floatDuration))
                        {
                            command += Utility.ConvertDoubleToHex(floatDuration);
                            // The value is tried as an int first: "5" is encoded by
                            // ConvertIntToHex, while "5.5" falls through to the float branch.
                            if (int.TryParse(value, out var intValue))
                            {
                                command += Utility.ConvertIntToHex(intValue);
                            }
                            else if (float.TryParse(Utility.ReplaceDecimalPoint(value), out var floatValue))
                            {
                                command += Utility.ConvertDoubleToHex(floatValue);
                            }
                            else
                            {
                                // Clearing command marks the value as unparseable, and the check
                                // below then skips the write.
                                command = string.Empty;
                            }

                            if (command != string.Empty)
                            {
                                bytes += command;
                                // The checksum is the sum of the char codes that HexAsciiConvert
                                // produces for the command and fields, taken before the checksum
                                // itself is appended.
                                var tempString = Utility.HexAsciiConvert(bytes);
                                for (var i = 0; i < tempString.Length; i++)
                                {
                                    checkSum += tempString[i];
                                }

                                // The checksum is appended as hex text and the whole string is
                                // converted again, so the written bytes come from this second
                                // HexAsciiConvert call.
                                bytes += Utility.ConvertIntToHex(checkSum);
                                tempString = Utility.HexAsciiConvert(bytes);
                                var writeByteArray = tempString.ToCharArray();

                                var byteWrite = new byte[writeByteArray.Length];
                                for (var i = 0; i < writeByteArray.Length; i++)
                                {
                                    byteWrite[i] = (byte)writeByteArray[i];
                                }

                                var s = Utility.ConvertByteArrayToHexString(byteWrite);
                                Logger.Log(DebugLevel.INFO, " downloadPacket: " + s);
                                downloadPacketSuccessful = WriteByteArray(byteWrite);
                            }
                            else
                            {
                                Logger.LogError(DebugLevel.INFO, "Command is empty because value=" + value + " cannot be parsed to int or double.");
                            }
                        }
                        else
                        {
                            Logger.LogError(DebugLevel.INFO, "Unable to parse duration=" + duration + " to float");
                        }
                    }
                    else
                    {
                        Logger.LogError(DebugLevel.INFO, "Unable to parse itemId=" + itemId + " to integer");
                    }
                }
                else
                {
                    Logger.LogError(DebugLevel.INFO, "Unable to parse time=" + time + " to float");
                }
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return downloadPacketSuccessful;
        }

        /// <summary>
        /// The frame is byte 48, the item number as at least four digits, then
        /// DccBytesReceivedFormat of the checksum. Example for Home (item 2): the text is "0002",
        /// so checksum = 48 + 48 + 48 + 48 + 50 = 242.
        /// </summary>
        private bool ExecuteCommandForItemNumber(long itemID)
        {
            bool executeSucceeded = false;
            try
            {
                var bytes = string.Empty;
                bytes += Convert.ToChar(MdqCommand.ExecuteCommandForItemNumber);
                var checkSum = Convert.ToInt32(MdqCommand.ExecuteCommandForItemNumber);
                // "0000" pads to four digits but never truncates: 12345 gives five chars and -5
                // gives "-0005". Every char, sign included, is added to the checksum.
                var arrayNumber = string.Format("{0:0000}", itemID).ToCharArray();
                for (var i = 0; i < arrayNumber.Length; i++)
                {
                    checkSum += arrayNumber[i];
                    bytes += arrayNumber[i];
                }

                var arrayValue = Utility.DccBytesReceivedFormat(checkSum);
                for (var i = 0; i < arrayValue.Length; i++)
                {
                    bytes += Convert.ToChar(arrayValue[i]);
                }

                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                executeSucceeded = WriteByteArray(byteWrite);

                var s1 = Utility.ConvertByteArrayToHexString(byteWrite);
                Logger.Log(DebugLevel.INFO, $"byteWrite={s1}, itemID={itemID}");
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return executeSucceeded;
        }

        /// <summary>
        /// A fixed five-byte frame with no checksum: the command byte twice, then three zero bytes.
        /// SendStatus (82) is written as 52 52 00 00 00 in hex. Unlike most builders, its catch
        /// leaves IsConnected unchanged.
        /// </summary>
        private bool ExecuteImmediateCommand(MdqCommand command)
        {
            bool executeSucceeded = false;

            try
            {
                var bytes = string.Empty;
                bytes += Convert.ToChar(command);
                bytes += Convert.ToChar(command);
                bytes += Convert.ToChar(0);
                bytes += Convert.ToChar(0);
                bytes += Convert.ToChar(0);
                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                executeSucceeded = WriteByteArray(byteWrite);

                string s1 = Utility.ConvertByteArrayToHexString(byteWrite);
                Logger.Log(DebugLevel.INFO, $"byteWrite={s1}, command={(int)command}({command}), result={executeSucceeded}");
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return executeSucceeded;
        }

        /// <summary>
        /// Called only by WriteByteArray after a completed write. It reads LastStatus under the
        /// lock, then releases the lock before acting on it, so ReadByteArray can take the lock
        /// again. A read starts only when LastStatus equals IOComplete alone, and the method
        /// returns that read's outcome; for every other status it returns false.
        /// </summary>
        private bool GetCurrentStatus()
        {
            Logger.Log(DebugLevel.INFO, string.Empty);

            var readSucceeded = false;

            try
            {
                // Stays zero when there is no device; the method then returns false and leaves
                // IsConnected untouched.
                GpibStatusFlags lastStatus = 0;
                var gotStatus = false;

                lock (m_deviceLock)
                {
                    if (m_gpibDevice != null)
                    {
                        lastStatus = m_gpibDevice.LastStatus;
                        // The current status is only logged; every decision below uses lastStatus.
                        GpibStatusFlags currentStatus = m_gpibDevice.GetCurrentStatus();
                        gotStatus = true;
                        Logger.Log(DebugLevel.INFO, $"LastStatus={lastStatus}, currentStatus={currentStatus}");
                    }
                }

                if (gotStatus)
                {
                    string comment;
                    // GpibStatusFlags is a flags enum, and each case matches one exact value. A
                    // combination such as IOComplete with End matches none of them and falls to
                    // default.
                    switch (lastStatus)
                    {
                        case GpibStatusFlags.Error:
                            comment = "Error";
                            break;

                        case GpibStatusFlags.Asynchronous:
                            comment = "Asynchronous I/O is in progress";
                            break;

                        case GpibStatusFlags.DeviceClearState:
                            comment = "Device Clear State";
                            break;

                        case GpibStatusFlags.DeviceTriggerState:
                            comment = "Device Trigger State";
                            break;

                        case GpibStatusFlags.Listener:
                            comment = "Listen addressed (either LADS or LACS is active)";
                            break;

                        case GpibStatusFlags.Talker:
                            comment = "Interface is Talk addressed (that is, either TADS, SPAS, or TACS is active)";
                            break;

                        case GpibStatusFlags.Attention:
                            comment = "Attention is asserted";
                            break;

                        case GpibStatusFlags.ControllerInCharge:
                            comment = "Board is Controller-In-Charge";
                            break;

                        case GpibStatusFlags.Remote:
                            comment = "Interface is in the Remote state";
                            break;

                        case GpibStatusFlags.LockedOut:
                            comment = "Interface is in a lockout state";
                            break;

                        case GpibStatusFlags.IOComplete:
                            comment = "I/O complete";
                            // The reply is read here, inside the status check, so a command counts
                            // as successful only if its reply is read too.
                            readSucceeded = ReadByteArray();
                            break;

                        case GpibStatusFlags.IsRequestingService:
                            comment = "Device Requesting Service";
                            break;

                        case GpibStatusFlags.SerialPollActive:
                            comment = "SRQ line is asserted";
                            break;

                        case GpibStatusFlags.End:
                            comment = "END or end-of-string (EOS) detected";
                            break;

                        case GpibStatusFlags.TimeOutExpired:
                            comment = "Time limit exceeded";
                            break;

                        default:
                            comment = "Error";
                            break;
                    }

                    Logger.Log(readSucceeded ? DebugLevel.FUNCTION_END : DebugLevel.INFO, $"currentStatus={comment}");

                    // IsConnected uses the same exact-IOComplete test, so any other status,
                    // combined flags included, marks the connection down.
                    if (lastStatus == GpibStatusFlags.IOComplete)
                    {
                        IsConnected = true;
                    }
                    else
                    {
                        Logger.LogError(DebugLevel.INFO, $"Disconnected, reason={lastStatus}");
                        IsConnected = false;
                    }
                }
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return readSucceeded;
        }

        /// <summary>
        /// Logs and delegates to NationalInstrumentLoader; OpenDevice deals with a null result or
        /// an exception.
        /// </summary>
        private NationalInstruments.NI4882.Device LoadDevice(int boardNumber, byte primaryAddress, byte secondaryAddress, TimeoutValue timeOut)
        {
            Logger.Log(DebugLevel.INFO, $"Begin. (boardNumber={boardNumber}, primaryAddress={primaryAddress}, secondaryAddress={secondaryAddress}, timeOut={timeOut}");
            return NationalInstrumentLoader.GetDeviceInstance(boardNumber, primaryAddress, secondaryAddress, timeOut);
        }

        /// <summary>
        /// Callback method for read completion
        /// </summary>
        private void OnReadComplete(IAsyncResult result)
        {
            // Runs when the BeginRead started by ReadByteArray completes or is aborted. Every
            // path, including exceptions and a null device, ends by setting m_readWaitHandle so
            // the waiting thread is released.
            Logger.Log(DebugLevel.FUNCTION_END, "Begin");
            try
            {
                // The field is null after Disconnect. In that case the read is not ended and
                // ReadComplete is not raised, but the handle is still set.
                if (m_gpibDevice != null)
                {
                    /* All of the device's read data returned in one call */
                    byte[] deviceBytes = m_gpibDevice.EndReadByteArray(result);
                    // Reset on each successful read, so NumberOfReadTimeouts counts consecutive
                    // timeouts rather than a running total.
                    NumberOfReadTimeouts = 0;
                    ReadComplete?.Invoke(deviceBytes);
                }
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException is only logged; any other exception also marks the
                // connection down.
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }
            finally
            {
                m_readWaitHandle.Set();
            }

            Logger.Log(DebugLevel.FUNCTION_END, "End");
        }

        /// <summary>
        /// Callback method for write completion
        /// </summary>
        private void OnWriteComplete(IAsyncResult result)
        {
            // Counterpart of OnReadComplete for the BeginWrite in WriteByteArray: it ends the
            // write and always sets m_writeWaitHandle.
            Logger.Log(DebugLevel.FUNCTION_END, "Begin");
            try
            {
                // With a null device EndWrite is skipped, yet the counter below is still reset. If
                // EndWrite throws, the counter keeps its value.
                m_gpibDevice?.EndWrite(result);
                NumberOfWriteTimeouts = 0;
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }
            finally
            {
                m_writeWaitHandle.Set();
            }

            Logger.Log(DebugLevel.FUNCTION_END, "End");
        }

        /// <summary>
        /// Reuses m_gpibDevice if one exists and loads a new device only when it is null. The
        /// settings below are reapplied every time. AbortAsynchronousIO and Clear run last, and
        /// opened becomes true only if neither throws.
        /// </summary>
        private bool OpenDevice(int boardNumber, byte primaryAddress, byte secondaryAddress)
        {
            bool opened = false;
            Logger.Log(DebugLevel.INFO, $"Begin. (boardNumber={boardNumber}, primaryAddress={primaryAddress}, secondaryAddress={secondaryAddress})");
            try
            {
                lock (m_deviceLock)
                {
                    if (m_gpibDevice == null)
                    {
                        // Loaded with a 10 second timeout; IOTimeout is set to the same value
                        // again below.
                        m_gpibDevice = LoadDevice(boardNumber, primaryAddress, secondaryAddress, TimeoutValue.T10s);
                    }

                    if (m_gpibDevice != null)
                    {
                        Logger.Log(DebugLevel.INFO, "gpibDevice != null");
                        m_gpibDevice.DefaultBufferSize = DefaultBufferSize;
                        m_gpibDevice.IOTimeout = TimeoutValue.T10s;
                        m_gpibDevice.ReaddressingEnabled = true;
                        m_gpibDevice.SerialPollResponseTimeout = TimeoutValue.T30s;
                        m_gpibDevice.SetEndOnEndOfString = false;
                        m_gpibDevice.SetEndOnWrite = true;
                        m_gpibDevice.TerminateReadOnEndOfString = false;
                        m_gpibDevice.UnaddressingEnabled = false;
                        m_gpibDevice.SynchronizeCallbacks = true;
                        Logger.Log(DebugLevel.INFO, "gpibDevice.Clear");
                        // Cancels any I/O still pending on a reused device before clearing it.
                        m_gpibDevice.AbortAsynchronousIO();
                        m_gpibDevice.Clear();
                        opened = true;
                    }
                    else
                    {
                        Logger.LogError(DebugLevel.INFO, "LoadDevice failed");
                    }
                }
            }
            catch (InvalidOperationException exception)
            {
                // Both catch blocks drop the possibly half-configured device under the lock, so
                // the next Connect loads a fresh one.
                lock (m_deviceLock)
                {
                    m_gpibDevice = null;
                }

                opened = false;
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"exception={exception}");
            }
            catch (Exception exception)
            {
                lock (m_deviceLock)
                {
                    m_gpibDevice = null;
                }

                opened = false;
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"exception={exception}");
            }
            finally
            {
                Logger.Log(DebugLevel.INFO, "Result = " + opened);
            }

            return opened;
        }

        /// <summary>
        /// Starts an asynchronous read and blocks, while holding m_deviceLock, until OnReadComplete
        /// sets m_readWaitHandle or ReadWaitTimeout (10000 ms) passes. Returns true only if the
        /// wait succeeds and LastStatus is then exactly IOComplete together with End.
        /// </summary>
        private bool ReadByteArray()
        {
            Logger.Log(DebugLevel.FUNCTION_END, "Begin");

            var readSucceeded = false;
            try
            {
                lock (m_deviceLock)
                {
                    if (m_gpibDevice != null)
                    {
                        m_gpibDevice?.BeginRead(OnReadComplete, null);
                        // On timeout the read is aborted and its callback gets a further 1000 ms,
                        // but the result stays false either way. A callback that arrives even
                        // later leaves its Set latched, and the next wait on this handle consumes
                        // it.
                        if (!m_readWaitHandle.WaitOne(ReadWaitTimeout))
                        {
                            NumberOfReadTimeouts++;
                            Logger.LogError(DebugLevel.INFO, $"Timeout of readWaitHandle.WaitOne({ReadWaitTimeout} ms) gpibDevice.performing AbortAsynchronousIO");
                            m_gpibDevice?.AbortAsynchronousIO();
                            if (!m_readWaitHandle.WaitOne(AbortedReadWaitTimeout))
                            {
                                Logger.LogError(DebugLevel.INFO, $"Timeout of readWaitHandle.WaitOne({AbortedReadWaitTimeout} ms)");
                            }
                        }
                        else
                        {
                            GpibStatusFlags? lastStatus = m_gpibDevice?.LastStatus;
                            GpibStatusFlags? currentStatus = m_gpibDevice?.GetCurrentStatus();
                            // Compares the flags enum's text, so LastStatus must be exactly these
                            // two flags; an extra or missing flag fails the check.
                            if (lastStatus.ToString() == "IOComplete, End")
                            {
                                readSucceeded = true;
                            }
                            else
                            {
                                Logger.LogError(DebugLevel.INFO, $"currentStatus={currentStatus}, lastStatus={lastStatus}");
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            Logger.Log(DebugLevel.FUNCTION_END, "End");

            return readSucceeded;
        }

        /// <summary>
        /// Same frame as ReceiveValueForItemNumber but with command 45 and no comma-to-dot
        /// replacement: byte 45, a four-digit item, the value text, then the checksum. Example:
        /// item 7 with value "2,5". "0007" sums to 199 and "2,5" to 50 + 44 + 53 = 147, so checksum
        /// = 45 + 199 + 147 = 391.
        /// </summary>
        private bool ReceiveDurationForItemNumber(long itemId, string itemValue)
        {
            bool receiveSuccessful = false;
            try
            {
                var bytes = string.Empty;
                var checkSum = Convert.ToInt32(MdqCommand.ReceiveDurationForItemNumber);
                bytes += Convert.ToChar(MdqCommand.ReceiveDurationForItemNumber);
                var arrayNumber = string.Format("{0:0000}", itemId).ToCharArray();
                // A null itemValue throws here; the catch logs it and returns false without
                // changing IsConnected.
                var arrayValue = itemValue.ToCharArray();
                for (var i = 0; i < arrayNumber.Length; i++)
                {
                    checkSum += arrayNumber[i];
                    bytes += arrayNumber[i];
                }

                for (var i = 0; i < arrayValue.Length; i++)
                {
                    // A char above 255 is added to the checksum at its full code but written only
                    // as its low byte.
                    checkSum += arrayValue[i];
                    bytes += arrayValue[i];
                }

                var arrayCheckSum = Utility.DccBytesReceivedFormat(checkSum);
                for (var i = 0; i < arrayCheckSum.Length; i++)
                {
                    bytes += Convert.ToChar(arrayCheckSum[i]);
                }

                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                receiveSuccessful = WriteByteArray(byteWrite);

                var s1 = Utility.ConvertByteArrayToHexString(byteWrite);
                Logger.Log(DebugLevel.INFO, $"byteWrite={s1}, itemID={itemId}, itemValue={itemValue}");
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return receiveSuccessful;
        }

        /// <summary>
        /// Frame: byte 44, the item as at least four digits, the value text, then
        /// DccBytesReceivedFormat of the checksum. Example: item 12 with value "1,5". The value
        /// becomes "1.5"; "0012" sums to 195 and "1.5" to 49 + 46 + 53 = 148, so checksum = 44 +
        /// 195 + 148 = 387.
        /// </summary>
        private bool ReceiveValueForItemNumber(long itemId, string itemValue)
        {
            bool receiveSuccessful = false;
            try
            {
                // Commas become dots before framing, so the checksum covers the dot form as well.
                itemValue = itemValue.Replace(",", ".");
                var bytes = string.Empty;
                var checkSum = Convert.ToInt32(MdqCommand.ReceiveValueForItemNumber);
                bytes += Convert.ToChar(MdqCommand.ReceiveValueForItemNumber);
                var arrayNumber = string.Format("{0:0000}", itemId).ToCharArray();
                var arrayValue = itemValue.ToCharArray();
                for (var i = 0; i < arrayNumber.Length; i++)
                {
                    checkSum += arrayNumber[i];
                    bytes += arrayNumber[i];
                }

                for (var i = 0; i < arrayValue.Length; i++)
                {
                    checkSum += arrayValue[i];
                    bytes += arrayValue[i];
                }

                var arrayCheckSum = Utility.DccBytesReceivedFormat(checkSum);
                for (var i = 0; i < arrayCheckSum.Length; i++)
                {
                    bytes += Convert.ToChar(arrayCheckSum[i]);
                }

                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                // Here the frame is logged before the write, unlike the other builders.
                var s1 = Utility.ConvertByteArrayToHexString(byteWrite);
                Logger.Log(DebugLevel.INFO, $"byteWrite={s1}, itemID={itemId}, itemValue={itemValue}");

                receiveSuccessful = WriteByteArray(byteWrite);
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return receiveSuccessful;
        }

        /// <summary>
        /// Frame: byte 92, the item as at least four digits, then DccBytesReceivedFormat of the
        /// checksum. Example: item 123 gives "0123", which sums to 198, so checksum = 92 + 198 =
        /// 290.
        /// </summary>
        private bool SendValueForItemNumber(long itemId)
        {
            var sendValueSuccessful = false;
            try
            {
                var bytes = string.Empty;
                bytes += Convert.ToChar(MdqCommand.SendValueForItemNumber);
                var checkSum = Convert.ToInt32(MdqCommand.SendValueForItemNumber);
                var arrayNumber = string.Format("{0:0000}", itemId).ToCharArray();
                for (var i = 0; i < arrayNumber.Length; i++)
                {
                    checkSum += arrayNumber[i];
                    bytes += arrayNumber[i];
                }

                var arrayValue = Utility.DccBytesReceivedFormat(checkSum);
                for (var i = 0; i < arrayValue.Length; i++)
                {
                    bytes += Convert.ToChar(arrayValue[i]);
                }

                var writeByteArray = bytes.ToCharArray();

                var byteWrite = new byte[writeByteArray.Length];
                for (var i = 0; i < writeByteArray.Length; i++)
                {
                    byteWrite[i] = (byte)writeByteArray[i];
                }

                sendValueSuccessful = WriteByteArray(byteWrite);

                var s1 = Utility.ConvertByteArrayToHexString(byteWrite);
                Logger.Log(DebugLevel.INFO, $"byteWrite={s1}, itemID={itemId}");
            }
            catch (Exception exception)
            {
                IsConnected = false;
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            return sendValueSuccessful;
        }

        /// <summary>
        /// Every builder writes through this method. Under m_deviceLock it calls BeginWrite and
        /// waits up to 10000 ms for OnWriteComplete. If the callback arrives in time, the lock is
        /// released and GetCurrentStatus checks the status and reads the reply, whose outcome
        /// becomes the result. With no device, nothing is written and false is returned.
        /// </summary>
        private bool WriteByteArray(byte[] byteWrite)
        {
            Logger.Log(DebugLevel.FUNCTION_END, "Begin");

            var writeSucceeded = false;
            try
            {
                var timeout = false;
                lock (m_deviceLock)
                {
                    if (m_gpibDevice != null)
                    {
                        IAsyncResult asyncResult = m_gpibDevice.BeginWrite(byteWrite, OnWriteComplete, null);

                        // Despite its name, timeout is true when the callback signaled in time and
                        // false when the wait expired.
                        timeout = m_writeWaitHandle.WaitOne(WriteWaitTimeout);
                        if (!timeout)
                        {
                            NumberOfWriteTimeouts++;
                            Logger.LogError(DebugLevel.INFO, $"BeginWrite.Result={asyncResult}");
                            Logger.LogError(DebugLevel.INFO, $"Timeout of writeWaitHandle.WaitOne({WriteWaitTimeout} ms)");
                            // After an abort the result stays false. The extra wait lets a
                            // callback that arrives within 1000 ms be consumed here rather than by
                            // the next write.
                            m_gpibDevice?.AbortAsynchronousIO();
                            if (!m_writeWaitHandle.WaitOne(AbortedReadWaitTimeout))
                            {
                                Logger.LogError(DebugLevel.INFO, $"Timeout of writeWaitHandle.WaitOne({AbortedReadWaitTimeout} ms)");
                            }
                        }

                        writeSucceeded = timeout;
                    }
                }

                // The lock is already released at this point; GetCurrentStatus and ReadByteArray
                // each take it again.
                if (writeSucceeded)
                {
                    writeSucceeded = GetCurrentStatus();
                }
                else
                {
                    Logger.LogError(DebugLevel.INFO, "writeSucceeded=False");
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(DebugLevel.INFO, $"{exception}");
            }

            Logger.Log(DebugLevel.FUNCTION_END, "End");

            return writeSucceeded;
        }
    }
}
