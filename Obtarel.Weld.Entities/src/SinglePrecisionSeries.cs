/*
 * Serializable series of nullable float samples tied to its channel info. Samples are exposed as
 * nullable doubles, and Rescale builds a new scaled series.
 */
using System.Linq;
using Obtarel.Collections;
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class SinglePrecisionSeries : ISeries
  {
    [ProtoMember( 1 )]
    private readonly IChannelInfo _channelInfo;

    [ProtoMember( 2 )]
    private readonly float?[] _samples;

    public IChannelInfo ChannelInfo
    {
      get { return _channelInfo; }
    }

    /// <summary>
    /// Created on the first read of Samples and reused after that; it carries no serialization tag.
    /// </summary>
    private IIndexable<double?> _doubleProjection;

    public IIndexable<double?> Samples
    {
      get
      {
        return
          _doubleProjection ??
          ( _doubleProjection = _samples
              .AsIndexable()
              .SelectProjected( f => (double?)f )
          );
      }
    }

    public SinglePrecisionSeries( IChannelInfo channel, float?[] samples )
    {
      _channelInfo = channel;
      // The sample array is stored as given, without copying.
      _samples = samples;
    }

    /// <summary>
    /// Used by the deserializer
    /// </summary>
    public SinglePrecisionSeries()
    {
    }

    public ISeries Rescale( double factor )
    {
      // Null samples stay null; other values are multiplied in double precision and narrowed back
      // to float, so 2.5 with factor 2 gives 5. This series is not changed.
      var scaledSamples =
        _samples
          .Select( f => f.HasValue ? (float?)(f.Value * factor) : null )
          .ToArray();
      return new SinglePrecisionSeries( _channelInfo, scaledSamples );
    }
  }
}
