/*
 * A channel range that exposes a ushort gain; SimpleChannelRange is its protobuf-net subtype under
 * tag 10000.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.SimpleChannelRange")]
    public interface IChannelRange {
        ushort Gain { get; }
    }
}
