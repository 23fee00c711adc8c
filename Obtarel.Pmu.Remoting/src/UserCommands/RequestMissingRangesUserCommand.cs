/*
 * Command with id 18 that asks for a span of frame counters at a given frame rate and speed
 * policy, with the span kept as plain fields so protobuf can carry them.
 */
using System;
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Pmu.C37_118;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    [ProtoContract]
    [ProtoInterProc( 18 )]
    public class RequestMissingRangesUserCommand : IPacketTrackingUserCommand
    {
        [ProtoMember( 1 )]
        public uint StartCounter { get; set; }

        [ProtoMember( 2 )]
        public uint EndCounter { get; set; }
        
        [ProtoMember(3)]
        public byte Fps { get; set; }

        [ProtoMember(4)]
        public SpeedPolicy Policy { get; set; }
        
        public RequestMissingRangesUserCommand()
        {
        }

        /// <summary>
        /// Flattens the Range and Fps into plain fields; ToStatusRange rebuilds them, so Start, End
        /// and the Fps value survive the round trip.
        /// </summary>
        public RequestMissingRangesUserCommand( Range<UInt32> range, Fps speed, SpeedPolicy policy )
        {
            StartCounter = range.Start;
            EndCounter = range.End;
            Fps = speed.Value;
            Policy = policy;
        }

        /// <summary>
        /// The result is always tagged "User Request" with RequestPriority.UserRequest, whichever
        /// process sent the command.
        /// </summary>
        public StatusRange<RangeRequestInfo> ToStatusRange()
        {
            var range = Range.Create( StartCounter, EndCounter );
            var fps = new Fps( Fps );
            return new StatusRange<RangeRequestInfo>( range, new RangeRequestInfo( fps, Policy, "User Request", RequestPriority.UserRequest ) );
        }
}
}
