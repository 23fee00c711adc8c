/*
 * Holds connection statistics for one device: times of the last connect, disconnect, received
 * items and sent request, plus counts of disconnects and of new, old and lost packets.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ ProtoContract ]
    [ ProtoInterProc( 28 ) ]
    public class PmuStatisticsDTO : IInterProcMessage
    {
        /// <summary>
        /// Times are plain long values, and whoever fills them sets their unit and epoch; this
        /// class does not.
        /// </summary>
        [ ProtoMember( 1 ) ]
        public long TimeLastConnected { get; set; }
        [ ProtoMember( 2 ) ]
        public long TimeLastDisconnected { get; set; }
        [ ProtoMember( 3 ) ]
        public long TimeLastNewItemReceived { get; set; }
        [ ProtoMember( 4 ) ]
        public long TimeLastOldItemReceived { get; set; }
        [ ProtoMember( 5 ) ]
        public long TimeLastTooOldItemReceived { get; set; }
        [ ProtoMember( 6 ) ]
        public long TimeLastRequestSent { get; set; }
        [ ProtoMember( 7 ) ]
        public long NumberOfTimesDisconnected { get; set; }
        [ ProtoMember( 8 ) ]
        public long NumberOfNewPackets { get; set; }
        [ ProtoMember( 9 ) ]
        public long NumberOfOldPackets { get; set; }
        [ ProtoMember( 10 ) ]
        public long NumberOfLostPackets { get; set; }
    }
}
