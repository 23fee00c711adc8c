/*
 * Carries a list of range requests as RangeRequestInfoDTO items.
 */
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc( 30 )]
    public class RangeRequestMapDTO : IInterProcMessage
    {

        private readonly List<RangeRequestInfoDTO> _map = new List<RangeRequestInfoDTO>();

        public RangeRequestMapDTO()
        {

        }

        /// <summary>
        /// Converts each status range with RangeRequestInfoDTO.From, keeping input order. A null
        /// item makes From throw when it reads r.Range.
        /// </summary>
        public RangeRequestMapDTO(IEnumerable<IStatusRange<IRangeRequestInfo>> items)
        {
            Map.AddRange(items.Select(i => RangeRequestInfoDTO.From(i)));
        }

        [ProtoMember(1)]
        public List<RangeRequestInfoDTO> Map
        {
            get { return _map; }
        }
    }
}
