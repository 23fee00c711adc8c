/*
 * Wraps a port that raises data events and keeps every arriving chunk in one receive queue,
 * reporting it to a listener. Every Send overload converts its value to bytes and goes through
 * Send(byte[]), which writes to the port and reports to the listener. The Wait methods poll the
 * shared queue on the caller's thread until enough bytes arrive or time runs out. They then match,
 * decode or drain the data. Bytes stay queued until a method skips or dequeues them. Dispose
 * unsubscribes from the port.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Log4Net;
using Obtarel.Parsing;

namespace Obtarel.Connections
{
    public class SimplePortWrapper : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SimplePortWrapper));

        /// <summary>
        /// When this is true (the default), a timeout or mismatch in WaitSpecific or
        /// WaitData&lt;T&gt; throws SimplePortWrapperException carrying the Result. When it is
        /// false, those methods return Timeout, DataWasDifferent or default(T) instead.
        /// </summary>
        public bool ThrowIfNotSuccess { get => _throwIfNotSuccess; set => _throwIfNotSuccess = value; }
        /// <summary>
        /// A null value sends arrays unchanged. Otherwise its output is what gets written, reported
        /// and logged.
        /// </summary>
        public Func<byte[], byte[]> CommandWrapper { get; set; }

        private readonly Ports.INotifyPort _port;
        private readonly ICommListener _listener;

        private bool _throwIfNotSuccess = true;
        
        /// <summary>
        /// The port event handler fills this queue and the read methods drain it. Unmatched or
        /// unread bytes carry over into the next wait unless ClearBuffer is called.
        /// </summary>
        private BinaryQueue _receiveBuffer = new BinaryQueue(8192);
        /// <summary>
        /// Set by WaitDataOrTimeout, WaitUntil and WaitAny.
        /// </summary>
        private long _lastWaitingTimeMs;

        public SimplePortWrapper(Ports.INotifyPort port, ICommListener listener)
        {
            _port = port;
            _listener = listener;
            // Data is buffered from construction onward. Dispose is needed to remove the
            // subscription.
            AttachHandlers();
        }

        /// <summary>
        /// Uses the shared no-op listener, so traffic is only buffered and logged.
        /// </summary>
        public SimplePortWrapper(Ports.INotifyPort port) : this(port, DummyCommListener.Instance)
        {
        }

        private void AttachHandlers()
        {
            _port.NewDataReceived += _port_NewRawDataReceived;
        }

        private void DetachHandlers()
        {
            _port.NewDataReceived -= _port_NewRawDataReceived;
        }

        private void _port_NewRawDataReceived(object sender, DataEventArgs e)
        {
            // Runs on whatever thread the port raises its event on. The chunk is queued first and
            // then passed to the listener.
            _receiveBuffer.Enqueue(e.Buffer);
            _listener.BytesReceived(e.Buffer);
        }

        public void Send(params char[] chars)
        {
            // With ASCII encoding, characters above 127 are sent as '?'.
            Send(Encoding.ASCII.GetBytes(chars));
        }

        public void Send(string chars)
        {
            Send(Encoding.ASCII.GetBytes(chars));
        }

        public void Send(byte singleByte)
        {
            Send(new byte[]{singleByte});
        }
        
        public void Send(uint uInt32)
        {
            // Numbers default to little-endian. For example, 0x12345678 is sent as 78 56 34 12.
            Send(uInt32, Endianness.LittleEndian);
        }

        public void Send(ushort uInt16)
        {
            Send(uInt16, Endianness.LittleEndian);
        }

        public void Send(ushort uInt16, Endianness endiannes)
        {
            Send(Conversion.Endian.Instance(endiannes).GetBytes(uInt16));
        }
        
        public void Send(uint uInt32, Endianness endiannes)
        {
            Send(Conversion.Endian.Instance(endiannes).GetBytes(uInt32));
        }

        public void Send(byte[] array)
        {
            if (this.CommandWrapper != null)
            {
                array = this.CommandWrapper(array);
            }
            this._port.WriteData(array);
            _listener.BytesSent(array);
            int len = array.Length;

            // Only the first 32 bytes are dumped. A 40-byte send logs 32 bytes followed by "...".
            if (Log.IsDebugEnabled) Log.Debug("Sent " + len + " bytes:\r\n" + array.Take(32).ToArray().DumpHexData() + (len > 32 ? "..." : ""));
        }

        public long LastWaitingTimeMs
        {
            get { return _lastWaitingTimeMs; }
        }

        /// <summary>
        /// Spins with Thread.Sleep(0), which yields only to threads that are ready to run, so it
        /// can keep a core busy until the timeout. It consumes nothing. A timeout of zero or less
        /// skips the loop.
        /// </summary>
        private bool WaitDataOrTimeout(int count, int milliseconds)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            while (stopWatch.ElapsedMilliseconds < milliseconds
                   && _receiveBuffer.Length < count)
            {
                Thread.Sleep(0);
            }

            _lastWaitingTimeMs = stopWatch.ElapsedMilliseconds;
            Log.Debug("Elapsed time: " + _lastWaitingTimeMs + " ms");

            // The buffer is checked again here because bytes may arrive right as the loop times
            // out.
            return _receiveBuffer.Length >= count;
        }

        public Result WaitSpecific(byte singleByte, int milliseconds)
        {
            return WaitSpecific(new[] {singleByte}, milliseconds);
        }

        public Result WaitSpecific(char ch, int milliseconds)
        {
            // The cast keeps only the low 8 bits of the char.
            return WaitSpecific((byte) ch, milliseconds);
        }

        public Result WaitSpecific(ushort word, Endianness endiannes, int milliseconds)
        {
            return WaitSpecific(Endian.Instance(endiannes).GetBytes(word), milliseconds);
        }

        public Result WaitSpecific(ushort word, int milliseconds)
        {
            return WaitSpecific(word, Endianness.LittleEndian, milliseconds);
        }

        /// <summary>
        /// First waits until at least as many bytes as expected are buffered, then checks the start
        /// of the buffer. A match skips the expected bytes and leaves the rest. A mismatch consumes
        /// nothing.
        /// </summary>
        public Result WaitSpecific(byte[] array, int milliseconds)
        {
            if (!WaitDataOrTimeout(array.Length, milliseconds))
            {
                if (ThrowIfNotSuccess)
                {
                    var s =
                        string.Format("More than {0}ms elapsed while waiting for:\r\n",
                            milliseconds) + array.DumpHexData();
                    throw new SimplePortWrapperException(Result.Timeout, s);
                }
                return Result.Timeout;
            }

            // Captured once and used for both the debug log and the mismatch message.
            var length = _receiveBuffer.Length;
            if (length > 0)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Received data: " + _receiveBuffer.Take(length).DumpHexData());
                }
            }
            
            // For example, when expecting 06 and the buffer holds 06 41, the call succeeds, skips
            // one byte and leaves 41 queued.
            if (_receiveBuffer.StartsWith(array))
            {
                _receiveBuffer.Skip(array.Length);
                return Result.Success;
            }
            if (ThrowIfNotSuccess)
            {
                var s =
                    "Expected:\r\n" + array.DumpHexData() +
                    "\r\nBut received:\r\n" + _receiveBuffer.Take(length).DumpToFormattedHexString(16) + "";
                throw new SimplePortWrapperException(Result.DataWasDifferent, s);
            }
            return Result.DataWasDifferent;
        }

        public T WaitData<T>(int milliseconds)
        {
            // Marshal.SizeOf gives T's unmanaged size, so T must be marshalable. A struct of two
            // ushorts needs 4 bytes.
            int size = Marshal.SizeOf(typeof (T));

            if (!WaitDataOrTimeout(size, milliseconds))
            {
                if (ThrowIfNotSuccess)
                {
                    throw new SimplePortWrapperException(Result.Timeout, String.Format("No data was received within {0}ms", milliseconds));
                }
                return default(T);
            }

            T result = _receiveBuffer.Take(size).Deserialize<T>();
            // Any result for which IsNullOrDefault is true is rejected just like a mismatch.
            if (result.IsNullOrDefault())
            {
                if (ThrowIfNotSuccess)
                {
                    throw new SimplePortWrapperException(Result.DataWasDifferent,
                        String.Format("Expected '{0}' but received ", typeof(T)) +
                        _receiveBuffer.Take(64).ToHexString());
                }
                return default(T);
            }
            _receiveBuffer.Skip(size);
            return result;
        }

        /// <summary>
        /// Never throws, whatever ThrowIfNotSuccess is set to, and returns at most count bytes.
        /// With count 10 and 4 bytes buffered at timeout, it returns 4. With 15 buffered, it
        /// returns 10 and leaves 5.
        /// </summary>
        public byte[] WaitData(int count, int milliseconds)
        {
            WaitDataOrTimeout(count, milliseconds);
            int size = _receiveBuffer.Length;
            if (size > count)
            {
                size = count;
            }
            return _receiveBuffer.Dequeue(size);
        }

        /// <summary>
        /// The condition is polled repeatedly and then once more at the end, so it becoming true
        /// right at the deadline still counts.
        /// </summary>
        public bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            while (stopWatch.ElapsedMilliseconds < milliseconds
                   && !condition())
            {
                Thread.Sleep(0);
            }

            _lastWaitingTimeMs = stopWatch.ElapsedMilliseconds;
            Log.Info("Elapsed time: " + _lastWaitingTimeMs + " ms");
            
            // Logs the unconsumed buffer as ASCII without draining it.
            Log.Info("Buffer: " + PeekString());

            return condition();
        }

        public string GetResponse()
        {
            // Drains the whole buffer immediately, without waiting.
            return Encoding.ASCII.GetString(_receiveBuffer.DequeueAll());
        }

        public byte[] Peek()
        {
            // Copies the buffered bytes without consuming them.
            return _receiveBuffer.Take(_receiveBuffer.Length).ToArray();
        }

        public string PeekString()
        {
            if (_receiveBuffer.Length == 0)
            {
                return "";
            }

            return Encoding.ASCII.GetString(Peek());
        }

        public byte[] WaitAny(int milliseconds)
        {
            Log.Info("Waiting any data");
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            //just wait
            WaitDataOrTimeout(1, milliseconds);
            long restToWait = stopWatch.ElapsedMilliseconds;
            // The caller normally waits the full time even if data came early. With 500 ms and a
            // first byte at 120 ms, it sleeps about 380 ms more, so later bytes of the reply are
            // collected too.
            if (restToWait < milliseconds)
            {
                Log.Info("will wait for another " + (milliseconds-restToWait) +" ms");
                Thread.Sleep((int)(milliseconds-restToWait));
            }
            _lastWaitingTimeMs = stopWatch.ElapsedMilliseconds;
            Log.Info("Elapsed time: " + _lastWaitingTimeMs + " ms");

            // Everything received during the wait, plus anything left over from earlier, is
            // returned.
            byte[] rec = _receiveBuffer.DequeueAll();

            if (Log.IsDebugEnabled)
            {
                Log.Debug("Received data: " + rec.DumpHexData());
            }

            return rec;
        }

        public void ClearBuffer()
        {
            // After this, a wait compares only bytes that arrive later.
            _receiveBuffer.Clear();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only unsubscribes from the port. The port itself is not closed here and remains
            // owned by the caller.
            DetachHandlers();
        }

        /// <summary>
        /// Sees every outgoing array after CommandWrapper has run, and every incoming chunk as the
        /// port delivered it.
        /// </summary>
        public interface ICommListener
        {
            void BytesSent(byte[] bytes);
            void BytesReceived(byte[] bytes);
        }

        public enum Result
        {
            Success,
            DataWasDifferent,
            Timeout,
            CommunicationError
        }
   
        /// <summary>
        /// Stateless no-op singleton. The private constructor makes Instance the only object of
        /// this type.
        /// </summary>
        public class DummyCommListener : ICommListener
        {
            private static readonly DummyCommListener _instance = new DummyCommListener();
            public static DummyCommListener Instance
            {
                get { return _instance;}
            }
            public void BytesSent(byte[] bytes)
            {
            }

            public void BytesReceived(byte[] bytes)
            {
            }

            private DummyCommListener()
            {
            }
        }
    }
}
