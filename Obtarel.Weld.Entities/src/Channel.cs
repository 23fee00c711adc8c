/*
 * Protocol Buffers contracts for a channel and its range, plus a converter that localizes
 * ChannelType values through this assembly's resources.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class ChannelInfo : IChannelInfo
  {
    /// <summary>
    /// The numbers are the serialized field tags; existing data reads back only while they stay the
    /// same.
    /// </summary>
    [ProtoMember(1)]
    public IChannel Channel { get; set; }

    [ProtoMember(2)]
    public IChannelRange Range { get; set; }
  }

  [ProtoContract]
  public class Channel : IChannel
  {
    [ProtoMember(1)]
    public int? TorchNumber { get; set; }

    [ProtoMember(2)]
    public QuantityType Quantity { get; set; }
  }

  public class ChannelTypeTypeConverter : Obtarel.TypeConverters.LocalizedEnumConverter
   {
     public ChannelTypeTypeConverter() : base( typeof(ChannelType), Resources.ResourceManager )
     {}
   }
}
