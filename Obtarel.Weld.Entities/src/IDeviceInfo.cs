/*
 * Device identity with a serial number and an int FwBuildRaw beside the inherited ushort
 * FWBuildRaw, so implementers supply both members.
 */
using ProtoBuf;

namespace Obtarel.Weld.Entities {
    [ProtoContract]
    [ProtoInclude(10000, "Obtarel.Weld.Entities.DeviceInfo")]
    public interface IDeviceInfo : IDeviceFirmwareInfo {
        // ReSharper disable once InconsistentNaming
        int FwBuildRaw { get; }
        string SerialNumber { get; }
    }
}
