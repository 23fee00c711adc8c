using System;
using System.Diagnostics;
using Obtarel.Collections;
using log4net;

namespace Obtarel.Connections.Ports.Mock
{
    /// <summary>
    /// Mock implementation only for testing purposes. PortType="Mock".
    /// </summary>
    public class Port : IPort
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Port));
        /// <summary>
        /// The singleton comes from the nested holder, so the port is built when the holder's
        /// static constructor runs, not when an unrelated static member of this class is touched.
        /// </summary>
        private static readonly Port _instance = Nested.Instance;

        private class Nested
        {
            // ReSharper disable once UnusedMember.Local
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit.
            static Nested()
            {
                Instance = new Port();
            }

            /// <summary>
            /// Never used; the holder exists only for its static constructor and field.
            /// </summary>
            internal Nested()
            {
            }

            // ReSharper disable once InconsistentNaming
            internal static readonly Port Instance;
        }

        public static Port Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Starts with an empty handler so WriteData can raise the event without a null check even
        /// when no test subscribed.
        /// </summary>
        public event EventHandler<DataEventArgs> TxDataReceived = (a, b) => { };
        /// <summary>
        /// Replies a test queues through EnqueueRxData wait here until ReadData drains them all at
        /// once.
        /// </summary>
        private readonly BinaryQueue _queue = new BinaryQueue(16384);

        /// <summary>
        /// Private so the single shared Instance is the only mock port; every test shares its open
        /// state and queued data.
        /// </summary>
        private Port() { }

        private volatile bool _isOpen;

        public PortType PortType { get { return PortType.Mock; } }

        /// <summary>
        /// A new config object is returned on each call; its values are fixed and cannot be
        /// changed.
        /// </summary>
        public IPortConfiguration Config { get { return new DummyConfig(); } }

        public void Open()
        {
            if (Log.IsDebugEnabled)
            {
                // The stack trace shows which caller opened the shared mock; it is built only when
                // debug logging is on, because capturing it costs time.
                Log.Debug($"Opening Mock.Port from {new StackTrace()}");
            }

            _isOpen = true;
        }

        public void Close()
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"Closing Mock.Port from {new StackTrace()}");
            }

            _isOpen = false;
        }

        public bool IsOpen { get { return _isOpen; } }

        public void ClearBuffers()
        {
            // Drops queued reply data; this works whether the port is open or closed.
            _queue.Clear();
        }

        public byte[] ReadData()
        {
            if (!_isOpen)
            {
                throw new InvalidOperationException("Port is closed");
            }

            // Returns everything queued since the last read in one array, not one write's worth at
            // a time.
            return _queue.DequeueAll();
        }

        public void WriteData(byte[] data)
        {
            if (!_isOpen)
            {
                throw new InvalidOperationException("Port is closed");
            }

            // Sent bytes are not stored; they only reach the subscribers, who can answer through
            // EnqueueRxData.
            TxDataReceived(this, new DataEventArgs(data));
        }

        /// <summary>
        /// Enqueue data that should be returned from the mock port when ReadData is called.
        /// Should be always called from TxDataReceived event.
        /// </summary>
        /// <param name="data">Data to return next when ReadData is called.</param>
        public void EnqueueRxData(byte[] data)
        {
            _queue.Enqueue(data);
        }

        public override string ToString()
        {
            return string.Format("Mock port (testing)");
        }

        public class DummyConfig : IPortConfiguration
        {
            public int BaudRate { get { return 115200; } }
            public string PortName { get { return "MockPort"; } }
        }
    }
}
