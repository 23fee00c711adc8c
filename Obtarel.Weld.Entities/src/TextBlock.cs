using System;
using System.Text;
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class TextBlock : IBlock
  {
    /// <remarks>
    /// This type is deserialized from FW values,
    /// where
    /// value 0 -> error
    /// 1 -> text
    /// 2 -> summary
    /// </remarks>
    [ProtoMember(1)]
    public TextBlockType Type { get; set; }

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
    [ProtoMember(2)]
    public int ChannelNumber { get; set; }

    [ProtoMember(3)] 
    [Obsolete("This property is used for backward compatibility only. Use BlockText to store all lines in this block")]
    public string[] Lines { get; set; }

    [ProtoMember(4)]
    public int BlockNumber { get; set; }

    [ProtoMember(5)]
    public string BlockText { get; set; }

    public string Text
    {
      get
      {
        #pragma warning disable 618
        if (Lines!=null)
        #pragma warning restore 618
        {
          var concatenator = new StringBuilder();
          #pragma warning disable 618
          foreach (var line in Lines )
          #pragma warning restore 618
          {
            concatenator.AppendLine( line ?? "" );
          }
          return concatenator.ToString();
        }
        return BlockText ?? "";
      }
    }
  }
}
