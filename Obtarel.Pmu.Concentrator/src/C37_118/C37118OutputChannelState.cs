/*
 * Tracks the live state of one C37.118 output channel, made of its settings, its connected flag,
 * its connect and disconnect times, and one traffic record for each of its two streams, and turns
 * the states held by all data stores into console DTOs. Writers update the same shared stream
 * objects in place, and CreateStatuses reads them without copying first.
 */
using System.Linq;
using System.Threading;
using Obtarel.Pmu.Remoting.DTOs;

namespace Obtarel.Pmu.Concentrator.C37_118
{
    public class C37118OutputChannelState : IC37118OutputChannelStateInternal, IC37118OutputChannelState
    {
        private Settings.PdcConnection _settings;
        /// <summary>
        /// Both stream records are readonly and built once, so every writer and reader works on the
        /// same instance for the whole life of the channel.
        /// </summary>
        private readonly C37117StreamInfo _dataStream = new C37117StreamInfo();
        private readonly C37117StreamInfo _cfgStream = new C37117StreamInfo();
        private readonly int _sourceId;
        private long _lastConnected;
        private long _lastDisconnected;

        public Settings.PdcConnection ConnectionSettings { get { return _settings; } set { _settings = value; } }
        public int SourceId { get { return _sourceId; } }
        public bool Connected { get; set; }

        public C37117StreamInfo DataStreamInfo { get { return _dataStream; } }
        public C37117StreamInfo CfgStreamInfo { get { return _cfgStream; } }


        /// <summary>
        /// Interlocked makes each 64-bit read and write atomic even in a 32-bit process, so a
        /// reader on another thread never sees half of an old tick value and half of a new one.
        /// </summary>
        public long TimeLastConnected { get { return Interlocked.Read(ref _lastConnected); } set { Interlocked.Exchange(ref _lastConnected, value); } }
        public long TimeLastDisconnected { get { return Interlocked.Read(ref _lastDisconnected); } set { Interlocked.Exchange(ref _lastDisconnected, value); } }

        public C37118OutputChannelState(int sourceId)
        {
            _sourceId = sourceId;

        }

        /// <summary>
        /// The state of each C37.118 output channel that has started, as the console draws it.
        /// </summary>
        public static C37118OutputStatusesDTO CreateStatuses(IDataStoreFactory dataStoreFactory)
        {
            var statuses = new C37118OutputStatusesDTO();
            // The null-conditional skips stores that have no output status, and the settings test
            // drops statuses with no settings, which also keeps the Pmus access below from meeting
            // a null.
            statuses.Channels.AddRange(dataStoreFactory.GetAllStores().Select(s => s.C37118OutputStatus).Where(s => s?.ConnectionSettings != null)
                .Select(s => new C37118OutputChannelsStatusDTO
                {
                    SourceId = s.SourceId,
                    Connected = s.Connected,
                    LastTimeConnected = s.TimeLastConnected,
                    LastTimeDisconnected = s.TimeLastDisconnected,
                    Devices = s.ConnectionSettings.Pmus.Select(p => (int)p.TargetId).ToArray(),
                    DataStream = CreateStatus(s.DataStreamInfo),
                    CfgStream = CreateStatus(s.CfgStreamInfo),
                }));
            return statuses;
        }

        private static C37117StreamInfoDTO CreateStatus(C37117StreamInfo stream)
        {
            // The times go through the Interlocked getters, while the strings are taken as they
            // stand at that moment.
            return new C37117StreamInfoDTO
            {
                Tx = stream.Tx, Rx = stream.Rx, LastTxTime = stream.TxTime, LastRxTime = stream.RxTime,
                LocalPort = stream.LocalPort, RemotePort = stream.RemotePort,
            };
        }
    }

    public class C37117StreamInfo
    {
        /// <summary>
        /// These fields are read and written only through Interlocked, for the same reason as the
        /// channel times.
        /// </summary>
        private long _lastTxTime, _lastRxTime;
        public string Tx { get; set; }
        public string Rx { get; set; }
        public long TxTime { get { return Interlocked.Read(ref _lastTxTime); } set { Interlocked.Exchange(ref _lastTxTime, value); } }
        public long RxTime { get { return Interlocked.Read(ref _lastRxTime); } set { Interlocked.Exchange(ref _lastRxTime, value); } }
        public string LocalPort { get; set; }
        public string RemotePort { get; set; }
    }
}
