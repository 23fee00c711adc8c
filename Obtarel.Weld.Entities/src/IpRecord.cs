/*
 * Serializable record made of a header, record properties and an array of blocks.
 */
using Obtarel.Collections;
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class IpRecord : IObtarelWeldRecord, IIpRecord
  {
    [ProtoMember(1)]
    public IRecordListEntry Header
    {
      get;
      set;
    }

    [ProtoMember(2)]
    public IRecordInfo Properties
    {
      get;
      set;
    }

    [ProtoMember(3)]
    public IBlock[] Blocks
    {
      get;
      set;
    }

    /// <summary>
    /// Header and properties start as empty objects and Blocks as a zero-length array, so no member
    /// is null right after construction.
    /// </summary>
    public IpRecord()
    {
      Header = new RecordListEntry();
      Properties = new RecordInfo();
      Blocks = new IBlock[0];
    }
  }
}
