namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Values after ABB_RES_521 count on implicitly (SEL_421 = 2 and so on), so insert new entries
    /// only at the end.
    /// </summary>
    public enum C37DeviceType
    {
        OBTAREL_PMU_R1 = 0,
        ABB_RES_521 = 1,
        SEL_421,
        FLEXITRAN_PMU,
        FLEXITRAN_PDC,
        // A plain PMU, or a relay (IED).
        PMU = OBTAREL_PMU_R1,
        IED = 5,
    }
}
