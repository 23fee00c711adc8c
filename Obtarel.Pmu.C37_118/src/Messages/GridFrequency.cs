/*
 * Nominal grid frequency. Undefined is 0, the default for an unset value.
 */
namespace Obtarel.Pmu.C37_118.Messages
{
    public enum GridFrequency
    {
        Undefined = 0,
        Hz50 = 1,
        Hz60 = 2,

        // Names that callers use
        f50Hz = Hz50,
        f60Hz = Hz60,
        F60Hz = Hz60,
    }
}
