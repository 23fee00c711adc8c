using System.Threading;

namespace Obtarel.Pmu.Concentrator.C37_118
{
    /// <summary>
    /// Per-channel connection state shared across threads; the 64-bit timestamps use Interlocked so
    /// reads are never torn on 32-bit processes.
    /// </summary>
    public class C37118OutputChannelState : IC37118OutputChannelStateInternal, IC37118OutputChannelState
    {
        private Settings.PdcConnection _settings;
        private readonly C37117StreamInfo _dataStream = new C37117StreamInfo();
        private readonly C37117StreamInfo _cfgStream = new C37117StreamInfo();
        private readonly int _sourceId;
        private long _lastConnected;
        private long _lastDisconnected;

        public Settings.PdcConnection ConnectionSettings { get { return _settings; } set { _settings = value; } }
        public int SourceId { get { return _sourceId; } }
        /// <summary>
        /// Plain auto-property with no interlocking, unlike the timestamps.
        /// </summary>
        public bool Connected { get; set; }

        public C37117StreamInfo DataStreamInfo { get { return _dataStream; } }
        public C37117StreamInfo CfgStreamInfo { get { return _cfgStream; } }


        /// <summary>
        /// Interlocked.Read is needed because a long is not read atomically on 32-bit runtimes.
        /// </summary>
        public long TimeLastConnected { get { return Interlocked.Read(ref _lastConnected); } set { Interlocked.Exchange(ref _lastConnected, value); } }
        public long TimeLastDisconnected { get { return Interlocked.Read(ref _lastDisconnected); } set { Interlocked.Exchange(ref _lastDisconnected, value); } }

        public C37118OutputChannelState(int sourceId)
        {
            _sourceId = sourceId;

        }
    }

    /// <summary>
    /// Last send and receive times and endpoint details for one stream; only the times are read and
    /// written atomically.
    /// </summary>
    public class C37117StreamInfo
    {
        private long _lastTxTime, _lastRxTime;
        public string Tx { get; set; }
        public string Rx { get; set; }
        public long TxTime { get { return Interlocked.Read(ref _lastTxTime); } set { Interlocked.Exchange(ref _lastTxTime, value); } }
        public long RxTime { get { return Interlocked.Read(ref _lastRxTime); } set { Interlocked.Exchange(ref _lastRxTime, value); } }
        public string LocalPort { get; set; }
        public string RemotePort { get; set; }
    }
}
