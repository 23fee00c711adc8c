namespace Obtarel.Pmu.Remoting.DTOs
{
    /// <summary>
    /// One section of a DeviceConfig.
    /// </summary>
    public interface IDeviceConfigChunk
    {
    }

    /// <summary>
    /// A DeviceConfig section that only an administrator may change.
    /// </summary>
    public interface IAdminDeviceConfig
    {
    }
}
