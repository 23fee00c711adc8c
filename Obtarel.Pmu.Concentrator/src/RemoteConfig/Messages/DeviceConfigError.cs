/*
 * Carries a numeric error code and a 32-bit unsigned ErrorFlags value.
 */
namespace Obtarel.Pmu.Concentrator.RemoteConfig.Messages
{
    public class DeviceConfigError
    {
        public int Code { get; set; }
        public uint ErrorFlags { get; set; }
    }
}
