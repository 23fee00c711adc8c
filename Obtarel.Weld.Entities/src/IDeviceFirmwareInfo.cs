namespace Obtarel.Weld.Entities {
    public interface IDeviceFirmwareInfo {
        // ReSharper disable once InconsistentNaming
        ushort FWBuildRaw { get; }
    }
}
