using System;
using Obtarel.Pmu.Entities;
using Obtarel.Core;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Pmu.Concentrator.Watchdog;
using Obtarel.Pmu.Messages;
using System.Threading;
using System.Collections.Concurrent;
using Obtarel.Connections.Commands;
using Obtarel.Collections;

namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    /// <summary>
    /// Per-device communication state; the packet queue is concurrent so producers and consumers
    /// can run on different threads.
    /// </summary>
    public class CommStatus : ICommStatusInternal
    {
        private readonly ConcurrentQueue<IRawPacket> _packets = new ConcurrentQueue<IRawPacket>();

        /// <summary>
        /// Stored as DateTime.ToBinary so it can be read and written atomically with Interlocked; a
        /// DateTime field cannot be.
        /// </summary>
        long _lastFullFrameRequestTime;


        public IRawPacket LastPacket { get; set; }

        public IRawPacket LastOldPacket { get; set; }

        /// <summary>Sent command info</summary>
        public SentCommandInfo LastSentCommand { get; set; }

        /// <summary>Status flag raised when Frame?? request is being attended so we can avoid sending another while the DSP is busy.</summary>
        public bool IsFrameRequestActive { get; set; }

        public ConcurrentQueue<IRawPacket> Packets
        {
            get { return _packets; }
        }

        /// <summary>Gets and sets the last time the status page was refreshed by the user, so we only send FrameInfo?? command while it wasn't requested in a while.</summary>
        public DateTime LastTimeUserRequestedDetailedPackets
        {
            // Unset field is 0, which reads back as DateTime.MinValue.
            get { return DateTime.FromBinary(Interlocked.Read(ref _lastFullFrameRequestTime)); }
            set { Interlocked.Exchange(ref _lastFullFrameRequestTime, value.ToBinary()); }
        }
    }

}
