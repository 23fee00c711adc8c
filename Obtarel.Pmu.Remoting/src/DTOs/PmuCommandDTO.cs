/*
 * Names a command and stamps the time it was sent. Only the UTC tick count travels on the wire.
 */
using ProtoBuf;
using System;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ Serializable ]
    [ ProtoContract ]
    [ ProtoInterProc( 27 ) ]
    public class PmuCommandDTO : IInterProcMessage
    {
        [ ProtoMember( 1 ) ]
        public string CommandName { get; set; }

        /// <summary>
        /// The setter converts to UTC before it takes the ticks, so a local 12:00 in a UTC+2 zone
        /// is stored as 10:00 UTC. The getter always returns a DateTime with Kind Utc.
        /// </summary>
        public DateTime TimeSentUTC
        {
            get { return new DateTime( TimeSentTicksUTC, DateTimeKind.Utc ); }

            set { TimeSentTicksUTC = value.ToUniversalTime().Ticks; }
        }

        [ ProtoMember( 2 ) ]
        public long TimeSentTicksUTC { get; set; }
    }
}
