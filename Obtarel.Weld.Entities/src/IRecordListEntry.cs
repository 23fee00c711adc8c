/*
 * Read-only header of one recorded entry: record type, torch number, connection type, RangeI and
 * RangeU channel ranges, raw start and end addresses, data CRC, native record number, start and
 * stop times, channel type and flags. It inherits FWBuildRaw from IDeviceFirmwareInfo and maps
 * protobuf-net tag 10000 to RecordListEntry.
 */
using System;
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.RecordListEntry")]
    public interface IRecordListEntry : IDeviceFirmwareInfo {
        RecordType RecordType { get; }
        int TorchNumber { get; }
        ConnectionType ConnectionType { get; }
        IChannelRange RangeI { get; }
        IChannelRange RangeU { get; }
        uint RawEndAddress { get; }
        uint RawStartAddress { get; }
        ushort RecordDataCrc { get; }
        ushort RecordNumberNative { get; }
        DateTime StartTime { get; }
        DateTime StopTime { get; }
        ChannelType ChannelType { get; }
        RecordFlags RecordFlags { get; }
    }
}
