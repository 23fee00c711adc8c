namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Flash target device. Undefined is 0.
    /// </summary>
    public enum FlashUploadDeviceType
    {
        Undefined = 0,
        PMU_v1 = 1,
        XMC = 2,
        PMU_R2 = 3,
        OBTARELLink = 4
    }
}
