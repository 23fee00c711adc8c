/*
 * Converts one range of packet counters and its packet status into a wire form and back. From
 * flattens an IStatusRange of PacketInfo into plain fields, and ToPacketInfoStatusRange rebuilds
 * the range and the PacketInfo from those fields.
 */
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc( 25 )]
    public class PacketStatusRangeDTO
    {
        [ProtoMember( 1 )]
        public uint StartCounter { get; set; }

        [ProtoMember( 2 )]
        public uint EndCounter { get; set; }

        public PacketStatus Status { get; set; }

        // Carried as its 64-bit value: protobuf-net writes an enum as a 32-bit number.
        [ProtoMember( 3 )]
        private long StatusValue { get => (long)Status; set => Status = (PacketStatus)value; }

        [ProtoMember( 4 )]
        public byte Fps { get; set; }
        
        [ProtoMember( 5 )]
        public byte RequestSpeed { get; set; }

        [ProtoMember( 6 )]
        public long TimeToCounterDelta { get; set; }

        /// <summary>
        /// RequestSpeed is written as 0 when no request is active, so this one byte carries both
        /// whether a request runs and its speed.
        /// </summary>
        public static PacketStatusRangeDTO From(IStatusRange<PacketInfo> r)
        {
            return new PacketStatusRangeDTO
            {
                StartCounter =  r.Range.Start,
                EndCounter = r.Range.End,
                Status = r.Status.Status,
                Fps = r.Status.Speed.Value,
                RequestSpeed = r.Status.IsRequestActive ? r.Status.RequestSpeed.Value : (byte)0,
                TimeToCounterDelta = r.Status.CounterToTimeOffset,
            };
        }


        /// <summary>
        /// Both speeds are wrapped in Fps again. A RequestSpeed of 0, which was written because no
        /// request was active, comes back as Fps 0.
        /// </summary>
        public IStatusRange<PacketInfo> ToPacketInfoStatusRange ()
        {
            return new StatusRange<PacketInfo>
            ( Range.Create<uint>(StartCounter, EndCounter) ,
            new PacketInfo(Status, new Fps( Fps),TimeToCounterDelta,  new Fps(RequestSpeed)));
        }

        public override string ToString()
        {
            return "(StartCnt:{0},EndCnt:{1},Delta:{2})".FormatWith(StartCounter, EndCounter, TimeToCounterDelta);
        }
    }
}
