/*
 * A channel with a nullable torch number and a measured quantity; protobuf-net registers Channel
 * as its subtype under tag 10000.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.Channel")]
    public interface IChannel {
        int? TorchNumber { get; }
        QuantityType Quantity { get; }
    }
}
