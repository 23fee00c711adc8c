/*
 * Settable download metadata for a record: time, who downloaded it, port information and tool
 * version; RecordInfo is its protobuf-net subtype under tag 10000.
 */
using System;
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.RecordInfo")]
    public interface IRecordInfo {
        DateTime TimeDownloaded { get; set; }
        string DownloadedBy { get; set; }
        string PortInformation { get; set; }
        string ToolVersion { get; set; }
    }
}
