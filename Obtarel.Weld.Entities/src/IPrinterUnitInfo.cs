using System.Net;

namespace Obtarel.Weld.Entities {
    public interface IPrinterUnitInfo : IDeviceInfo, IDeviceFirmwareInfo {
        IPAddress LocalIPAddress { get; }

        // ReSharper disable once InconsistentNaming
        ushort HwBuild { get; }

        // ReSharper disable once InconsistentNaming
        ushort BootloaderFW { get; }
    }
}
