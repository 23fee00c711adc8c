/*
 * Names the device a firmware upload targets: four values from 1 to 4 plus Undefined (0). Every
 * other member is an alias of one of them, so Pmu, CmdI and Program all equal PMU_v1 (1).
 */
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
        OBTARELLink = 4,
        PmuPrimaryController = PMU_v1,
        PmuModem = XMC,
        PmuR2 = PMU_R2,
        ObtarelLink = OBTARELLink,
        Pmu = PMU_v1,
        PmuWithInternalComm = PMU_v1,
        CmdI = PMU_v1,
        Program = PMU_v1,
        FirmwareProgram = PMU_v1,
        XpmuCommModule = XMC,
        PmuRev1WithExternalComm = XMC,
        R1StmPmu = PMU_R2,
        PmuRev2WithExternalComm = PMU_R2,
        R1StmPmuOnObtarelLinkR2Commm = OBTARELLink,
        PmuRev2Sterlink = OBTARELLink,
    }
}
