/*
 * Snapshot of one burst request: its detailed request info, whether it has completed, and the
 * packets collected for it.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Concentrator.BurstRequests
{
    public class BurstRequestStatus
    {
        private readonly DetailedRequestInfo _info;
        private readonly bool _isCompleted;
        private readonly IList<IRawPacket> _packets; 

        public DetailedRequestInfo RequestInfo
        {
            get { return _info; }
        }

        public bool IsCompleted
        {
            get { return _isCompleted; }
        }

        public IList<IRawPacket> Packets
        {
            get { return _packets; }
        }

        public BurstRequestStatus(DetailedRequestInfo info, bool completed, IEnumerable<IRawPacket> packets)
        {
            _info = info;
            _isCompleted = completed;
            // The packets are copied into a new list, so later changes to the source sequence do
            // not reach the snapshot; the list itself can still be changed through Packets.
            _packets = new List<IRawPacket>(packets);
        }
    }
}
