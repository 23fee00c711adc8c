using System;
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class DataBlock : IBlock
  {
    /// <summary>
    /// This type is deserialized from FW values, where 5 is pulse and 6 wave.
    /// </summary>
    [ProtoMember(1)]
    public DataBlockType Type { get; set; }

    [ProtoMember(2)]
    public DateTime Time { get; set; }

    /// <summary>
    /// The time between this block and the next one, in microseconds
    /// </summary>
    [ProtoMember(3)]
    public int Length { get; set; }

    /// <summary>
    /// This is the channel number SPECIFIED BY FW. If range information is available,
    /// the definitive channel number should be derived from there.
    /// The point of this member is to provide data in case a search only provides
    /// the raw entries.
    /// </summary>
    /// <remarks>
    /// Series are converted from raw format by searching the range list.
    /// Explicitly storing a member which is already available somewhere else will
    /// mean serialization inefficiency (if we wish to store it), but at least I can
    /// get that information somewhere.
    /// </remarks>
    [ProtoMember(4)]
    public int ChannelNumber { get; set; }

    [ProtoMember(5)]
    public int NativeFlags { get; set; }
    [ProtoMember(6)]
    public decimal ArcDuration { get; set; }
    [ProtoMember(7)]
    public decimal Energy { get; set; }
    [ProtoMember(8)]
    public Measurement U { get; set; }
    [ProtoMember(9)]
    public Measurement I { get; set; }
    /// <summary>
    /// The native position inside the record
    /// </summary>
    [ProtoMember(10)]
    public int BlockNumber { get; set; }

    [ProtoMember(11, IsRequired = false)]
    public decimal? Power { get; set; }
  }
}
