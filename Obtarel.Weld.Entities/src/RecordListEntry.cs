using System;
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class RecordListEntry : IRecordListEntry
  {
    [ProtoMember(1)]
    public ushort RecordNumberNative { get; set; }

    [ProtoMember(2)]
    public ConnectionType ConnectionType { get; set; }

    [ProtoMember(3)]
    public IChannelRange RangeI { get; set; }

    [ProtoMember(4)]
    public IChannelRange RangeU { get; set; }

    [ProtoMember(5)]
    public DateTime StartTime { get; set; }

    [ProtoMember(6)]
    public DateTime StopTime { get; set; }

    /// <remarks>
    /// Guess this will have to be ulong when LDR evolves, possibly.
    /// </remarks>
    [ProtoMember(7)]
    public uint RawStartAddress { get; set; }

    [ProtoMember(8)]
    public uint RawEndAddress { get; set; }

    [ProtoMember(9)]
    public ushort RecordDataCrc { get; set; }

    [ProtoMember(10)]
    public RecordType RecordType { get; set; }

    [ProtoMember(11)]
    public int TorchNumber { get; set; }

    [ProtoMember(12)]
    public ushort FWBuildRaw { get; set; }

    /// <remarks>
    /// Contains four channel configurations, and a special channel value for WPRs
    /// </remarks>
    [ProtoMember(13)]
    public ChannelType ChannelType { get; set; }

    /// <remarks>
    /// This member is only relevant to weld records and waveform snapshot
    /// records. It's unused for all other records.
    /// </remarks>
    public RecordListExtendedInfo ExtendedInfo { get; set; }

    public RecordFlags RecordFlags { get; set; }

    [ProtoMember(14)]
    public long RecordFlagsRaw
    {
      get { return (int)RecordFlags; }
      set
      {
        var flagValue = (int)value;
        var flags = RecordFlags.None;
        foreach (RecordFlags flag in Enum.GetValues( typeof(RecordFlags) ))
        {
          if ((flagValue & (int)flag) != 0)
          {
            flags |= flag;
          }
        }
        RecordFlags = flags;
      }
    }

    public override string ToString()
    {
      return
        "Rec.{0} (Type: {1}, Torch {2}, Start time: {3:yyyy-MM-dd HH:mm:ss}, Stop time: {4:yyyy-MM-dd HH:mm:ss})".FormatWith(
          this.GetFriendlyRecordNumber(), RecordType, TorchNumber, StartTime, StopTime );
    }
  }
}
