/*
 * Kinds of current clamp from 0 to 8; NoClamp is an alias of None.
 */
namespace Obtarel.Pmu.Entities
{
    public enum ClampType
    {
        None = 0,
        Unsupported = 1,
        A1037 = 2,
        XH_SCT_T10 = 3,
        Unitech_10A = 4,

        NoClamp = None,
        Class03 = 5,
        OldClass01 = 6,
        UserType1 = 7,
        Circuit47V = 8,
    }
}
