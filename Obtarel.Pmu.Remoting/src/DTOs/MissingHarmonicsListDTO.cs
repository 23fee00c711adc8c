/*
 * Collects harmonics counter ranges into one message; the list is created with the object and
 * filled in place, by the constructor or by deserialisation.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    // ReSharper disable once InconsistentNaming
    [ProtoInterProc(22)]
    public class MissingHarmonicsListDTO : IInterProcMessage
    {
        [ProtoMember(1)]
        public List<HarmonicsListRangeDTO> Ranges { get { return _list; } }
        private readonly List<HarmonicsListRangeDTO> _list = new List<HarmonicsListRangeDTO>();

        public MissingHarmonicsListDTO() { }
        
        public MissingHarmonicsListDTO(IEnumerable<HarmonicsListRangeDTO> ranges)
        {
            _list.AddRange(ranges);
        }
    }
}
