/*
 * Asks for detailed packets from one device. Only the device id and the last counter are sent, and
 * the receiver rebuilds a short request range that ends at that counter.
 */
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using System;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 13 )]
    public class DetailedRequestDTO : IInterProcMessage
    {
        [ ProtoMember( 1 ) ]
        public int PmuId { get; set; }

        [ ProtoMember( 2 ) ]
        public uint LastCounter { get; set; }

        /// <summary>
        /// Only the end of the source range is kept, and its start is recomputed on the other side.
        /// </summary>
        public static DetailedRequestDTO From(DetailedRequestInfo source)
        {
            return new DetailedRequestDTO {
                PmuId = source.PmuId,
                LastCounter = source.Range.End
            } ;
        }

        public DetailedRequestInfo ToEntity()
        {
            return new DetailedRequestInfo(PmuId, GetRequestRange(LastCounter));
        }

        /// <summary>
        /// The range starts at lastCounter minus 9, so 20 gives 11..20. Below 9 it starts at 0, so
        /// 5 gives 0..5 instead of wrapping around as uint subtraction would.
        /// </summary>
        private static Range<uint> GetRequestRange(uint lastCounter)
        {
            if (lastCounter < 9)
            {
                return new Range<uint>(0, lastCounter);
            }

            return new Range<uint>(lastCounter - 9, lastCounter);
        }
    }
}
