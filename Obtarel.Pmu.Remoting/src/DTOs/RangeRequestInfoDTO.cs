/*
 * Wire form of a single frame request over a counter range, carrying speed, speed policy and
 * priority. It converts to and from an IStatusRange of IRangeRequestInfo.
 */
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc( 29 )]
    public class RangeRequestInfoDTO
    {
        [ProtoMember( 1 )]
        public uint StartCounter { get; set; }

        [ProtoMember( 2 )]
        public uint EndCounter { get; set; }

        [ProtoMember( 3 )]
        public byte Fps { get; set; }

        [ProtoMember( 4 )]
        public SpeedPolicy Policy { get; set; }

        [ProtoMember ( 5 )]
        public RequestPriority Priority { get; set; }

        /// <summary>
        /// The source description is not part of the message, so the receiver has to supply it when
        /// it rebuilds the request.
        /// </summary>
        public IStatusRange<IRangeRequestInfo> ToRangeRequestStatusRange(string sourceInfo)
        {
            return new StatusRange<IRangeRequestInfo>(new Range<uint>(StartCounter,EndCounter), new RangeRequestInfo(new Fps(Fps), Policy, sourceInfo,Priority));
        }


        /// <summary>
        /// Copies only the range ends, the speed value, the policy and the priority. Any source
        /// information on the input is dropped.
        /// </summary>
        public static RangeRequestInfoDTO From(IStatusRange<IRangeRequestInfo> r)
        {
            return new RangeRequestInfoDTO
            {
                StartCounter = r.Range.Start,
                EndCounter = r.Range.End,
                Fps = r.Status.Fps.Value,
                Policy = r.Status.Policy,
                Priority = r.Status.Priority
            };
        }
    }
}
