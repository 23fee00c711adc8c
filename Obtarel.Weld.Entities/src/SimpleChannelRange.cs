/*
 * Channel range holding only a gain, serialized as field 1.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class SimpleChannelRange : IChannelRange
  {
    [ProtoMember(1)]
    public ushort Gain { get; set; }
  }
}
