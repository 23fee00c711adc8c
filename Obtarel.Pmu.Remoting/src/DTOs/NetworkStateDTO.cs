/*
 * Reports link quality figures: total drop count and impact, a connection quality percentage, and
 * the most frames that may be requested.
 */
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc( 24 )]
    public class NetworkStateDTO : IInterProcMessage
    {
        [ProtoMember( 1 )]
        public int TotalDropCount { get; set; }

        [ProtoMember( 2 )]
        public int TotalDropImpact { get; set; }

        [ProtoMember ( 3 )]
        public double ConnectionQualityPercent { get; set; }

        [ProtoMember ( 4 )]
        public double MaxNumberOfFramesToRequest { get; set; }
    }
}
