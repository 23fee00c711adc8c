/*
 * Serializable summary of one measured quantity. Each value is nullable, so a missing value stays
 * distinct from zero.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class Measurement
  {
    [ProtoMember(1)]
    public decimal? Min { get; set; }
    [ProtoMember(2)]
    public decimal? Max { get; set; }
    [ProtoMember(3)]
    public decimal? RMS { get; set; }
    [ProtoMember(4)]
    public decimal? Mean { get; set; }
    [ProtoMember(5, IsRequired=false)]
    public decimal? Out { get; set; }
  }
}
