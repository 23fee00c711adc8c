/*
 * Pairs a channel with its range; protobuf-net registers ChannelInfo as its only subtype under tag
 * 10000.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.ChannelInfo")]
    public interface IChannelInfo {
        IChannel Channel { get; }
        IChannelRange Range { get; }
    }
}
