/*
 * Holds a snapshot of a port's traffic: receive and transmit byte totals, plus indexable
 * collections of per-message-type statistics for each direction.
 */
using System.Collections.Concurrent;
using log4net;
using ProtoBuf;
using ProtoBuf.Meta;
using Obtarel.Connections.Ports;
using Obtarel.Diagnostics;
using Obtarel.Collections;
using Obtarel.MathExt.Filters;
using Obtarel.Parsing;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Remoting.Parsers;
using
    Obtarel.Threading;

namespace Obtarel.Pmu.Remoting.Dispatch
{
    public class PortDispatchStatistics
    {
        private readonly IIndexable<MessageDispatchStatistics> _txStats;
        private readonly IIndexable<MessageDispatchStatistics> _rxStats;
        private readonly long _rxBytes;
        private readonly long _txBytes;

        public IIndexable<MessageDispatchStatistics> TxStats
        {
            get { return _txStats; }
        }

        public IIndexable<MessageDispatchStatistics> RxStats
        {
            get { return _rxStats; }
        }

        public long RxBytes
        {
            get { return _rxBytes; }
        }

        public long TxBytes
        {
            get { return _txBytes; }
        }

        /// <summary>
        /// The byte totals are fixed at construction, but the statistics collections hold whatever
        /// objects the caller passes. PortMessageDispatcher passes its live
        /// MessageDispatchStatistics instances, so their figures keep changing after the snapshot
        /// is taken.
        /// </summary>
        public PortDispatchStatistics(long rx, long tx, IIndexable<MessageDispatchStatistics> rxStats, IIndexable<MessageDispatchStatistics> txStats)
        {
            _txBytes = tx;
            _rxBytes = rx;

            _txStats = txStats;
            _rxStats = rxStats;
        }
    }
}
