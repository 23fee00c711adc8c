/*
 * A block contract with a settable number; protobuf-net registers DataBlock and TextBlock as its
 * subtypes under tags 10000 and 10001.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.DataBlock")]
    [ProtoInclude(10001, "Obtarel.Weld.Entities.TextBlock")]
    public interface IBlock {
        int BlockNumber { get; set; }
    }
}
