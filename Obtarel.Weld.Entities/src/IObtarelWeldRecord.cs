/*
 * Base record contract: the header is protobuf field 1 and the properties field 2; IpRecord and
 * WaveformRecord are subtypes under tags 10000 and 10001.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.IpRecord")]
    [ProtoInclude(10001, "Obtarel.Weld.Entities.WaveformRecord")]
    public interface IObtarelWeldRecord {
        [ProtoMember(1)]
        IRecordListEntry Header { get; }

        [ProtoMember(2)]
        IRecordInfo Properties { get; }
    }
}
