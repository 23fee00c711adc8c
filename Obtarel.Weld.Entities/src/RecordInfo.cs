/*
 * Serializable record of how a record was obtained: download time, who downloaded it, port
 * information and tool version, under fixed field tags.
 */
using System;
using ProtoBuf;

namespace Obtarel.Weld.Entities
{
  [ProtoContract]
  public class RecordInfo : IRecordInfo
  {
    [ProtoMember(1)]
    public DateTime TimeDownloaded { get; set; }

    [ProtoMember( 2 )]
    public string DownloadedBy { get; set; }

    [ProtoMember( 3 )]
    public string PortInformation { get; set; }

    [ProtoMember( 4 )]
    public string ToolVersion { get; set; }
  }
}
