/*
 * Lists the vectors an analysis can use: six base values from 0 to 5, many aliases of them, and
 * further kinds numbered 6 to 14.
 */
namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Which vector an analysis uses: a phase, the total, or a symmetrical component.
    /// </summary>
    public enum AnalysisVectorType
    {
        Undefined = 0,
        Phase = 1,
        PosSym = 2,
        NegSym = 3,
        Total = 4,
        ZeroSym = 5,

        /// <summary>
        /// Aliases share their target's number, so Pos1, Pp and SymPositive all equal PosSym (2),
        /// and turning 2 back into a name may give any of its aliases.
        /// </summary>
        PositiveSymmetry = PosSym,
        NegativeSymmetry = NegSym,
        ZeroSymmetry = ZeroSym,
        Positive = PosSym,
        Negative = NegSym,
        Zero = ZeroSym,
        Pos1 = PosSym,
        Neg2 = NegSym,
        Zero0 = ZeroSym,
        Primary = Phase,
        Single = Phase,
        Pn = Phase,
        L1 = Phase,
        Phasor = Phase,
        Pp = PosSym,
        SymPositive = PosSym,
        None = Undefined,
        Nothing = Undefined,
        NotSpecified = Undefined,
        Rms = 6,
        Raw = 7,
        Rofi = 8,
        AvgPmuUangle = 9,
        Voltage_P_N = 10,
        Voltage_P_P = 11,
        Current_0 = 12,
        Harmonic = 13,
        Constant = 14,
    }
}
