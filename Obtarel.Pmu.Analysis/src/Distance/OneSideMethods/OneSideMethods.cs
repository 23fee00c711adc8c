/*
 * Single-ended fault-location formulas that estimate the distance to a fault from one end's
 * voltage and current phasors. Results are expressed as a fraction of the line impedance Zd or of
 * the reactance Xd. Takagi falls back to ModifiedTakagi when no current change is available, and
 * ModifiedTakagi declares itself suitable only for ground faults.
 */
using System;
using Obtarel.Pmu.Entities;
using Vector = Obtarel.MathExt.Vector;

namespace Obtarel.Pmu.Analysis.Distance.OneSideMethods
{
    public class ModifiedTakagi
    {
        public static double GetDistance(FaultQuantities q, DistanceProtectionSettings sett)
        {
            // Numerator and denominator are both multiplied by the conjugated 3·I0, so the result
            // is Im(U·conj(3I0)) / Im(Zd·I·conj(3I0)); a zero imaginary denominator yields
            // infinity or NaN.
            var i0 = q.I0.Conjugated() * 3;
            var numerator = q.U * i0;
            var denominator = sett.Zd * q.I * i0;
            return numerator.Imag / denominator.Imag;
        }

        public static bool IsSuitableFor(DistanceFaultType type)
        {
            switch (type)
            {
                case DistanceFaultType.SinglePhaseGround:
                case DistanceFaultType.TwoPhaseGround:
                    return true;
                default:
                    return false;
            }
        }
    }

    public class SimpleReactance
    {
        public static double GetDistance(FaultQuantities q, DistanceProtectionSettings sett)
        {
            return (q.U / q.I).Imag / sett.Zd.Imag;
        }
    }

    public class ZieglerOneSide
    {
        public static double GetDistance(DetailedQuantitites now, DistanceFault fault, FaultQuantities q, C37powerLine line, DistanceProtectionSettings sett)
        {
            // The single-phase-ground branch compensates the faulted phase current with
            // zero-sequence current, using separate resistive (K1) and reactive (K2) factors;
            // other fault types use q.U and q.I directly.
            if (fault.Type == DistanceFaultType.SinglePhaseGround)
            {
                byte phase = fault.Phase1;

                var zab = now.Current[phase];
                var ua = now.Voltage[phase];
                var Io = -now.Io * 3;

                double K1 = (line.Ro - line.Rd) / (3 * line.Rd);
                double K2 = (line.Xo - line.Xd) / (3 * line.Xd);

                var Z1eg = zab - K1 * Io;
                var Z2eg = zab - K2 * Io;

                var Z1regMianownik = 1 / ((Z1eg.Real * Z2eg.Real) + (Z1eg.Imag * Z2eg.Imag));

                return ((ua.Imag * Z1eg.Real) - (ua.Real * Z1eg.Imag)) * Z1regMianownik / line.Xd;
            }
            else
            {
                var ua = q.U;
                var zab = q.I;
                // This is Im(U/I) written out as (Ui·Ir − Ur·Ii)/|I|², then divided by Xd.
                return ((ua.Imag * zab.Real) - (ua.Real * zab.Imag)) / ((zab.Real * zab.Real) + (zab.Imag * zab.Imag)) / line.Xd;
            }
        }
    }

    public class Takagi
    {
        public static double GetDistance(FaultQuantities q, DistanceProtectionSettings sett)
        {
            var deltaI = q.DeltaI;
            if (deltaI == null)
                return ModifiedTakagi.GetDistance(q, sett);

            var deltaIConj = deltaI.Value.Conjugated();
            var ua1 = q.U;
            var numerator = ua1 * deltaIConj;
            var Ieg = q.I;

            var denominator = sett.Zd * Ieg * deltaIConj;

            return numerator.Imag / denominator.Imag;
        }
    }
}
