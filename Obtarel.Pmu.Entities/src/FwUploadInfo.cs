namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// What a flash upload sends: the target device, the hex file to read and its firmware version.
    /// </summary>
    public class FwUploadInfo
    {
        public FwUploadInfo(FlashUploadDeviceType deviceType, string filename, FwVersion version)
        {
            DeviceType = deviceType;
            Filename = filename;
            Version = version;
        }

        public FlashUploadDeviceType DeviceType { get; }

        public string Filename { get; }

        public FwVersion Version { get; }
    }
}
