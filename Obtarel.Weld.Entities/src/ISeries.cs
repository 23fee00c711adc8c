/*
 * A sample series bound to its channel info, with nullable double samples; Rescale takes a factor
 * and returns an ISeries.
 */
using ProtoBuf;
using Obtarel.Collections;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.SinglePrecisionSeries")]
    public interface ISeries {
        IChannelInfo ChannelInfo { get; }
        IIndexable<double?> Samples { get; }

        ISeries Rescale(double factor);
    }
}
