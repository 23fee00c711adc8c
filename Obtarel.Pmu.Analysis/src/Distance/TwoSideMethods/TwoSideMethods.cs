/*
 * Two-ended fault-location methods that combine quantities from both line ends, g (left) and h
 * (right). ModifiedTakagiCorrected refines a one-ended estimate using both ends' zero-sequence
 * data, and ZieglerTwoSide works on phase quantities. The CommonSequence family solves for a
 * complex distance from sequence phasors of both ends. The CommonUnsyncSequence family only
 * relates phases within one end, so the two ends need not share a time reference. Each family's
 * GetDistance picks a positive- or negative-sequence variant by fault type.
 */
using System;
using Obtarel.Pmu.Entities;
using Vector = Obtarel.MathExt.Vector;

namespace Obtarel.Pmu.Analysis.Distance.TwoSideMethods
{
    public class ModifiedTakagiCorrected
    {
        public static double GetDistance(FaultSnapshot g, FaultSnapshot h, FaultQuantities leftQuantities, DistanceProtectionSettings sett)
        {
            var q = leftQuantities;
            var i0 = q.I0.Conjugated() * 3;
            var numerator = q.U * i0;
            var denominator = sett.Zd * q.I * i0;
            var resultImag = numerator.Imag / denominator.Imag;

            // Zero-sequence impedances measured at each end as −Uo/Io; k is then built from them,
            // from Zo and from the first estimate resultImag.
            Vector lzo0 = -g.Now.Uo / g.Now.Io;
            Vector rzo0 = -h.Now.Uo / h.Now.Io;
            Vector k0 = sett.Zo;

            Vector k = 
                ((1 - resultImag) * k0 + rzo0) 
                /
                (lzo0 + k0 + rzo0);

            // Numerator and denominator are scaled by the same k, so any magnitude of k cancels in
            // the ratio of imaginary parts and only its angle changes the corrected result.
            k = k.Normalize().Conjugated();

            numerator *= k;
            denominator *= k;
            resultImag = numerator.Imag / denominator.Imag;

            return resultImag;
        }
    }

    public class ZieglerTwoSide
    {
        public static Vector GetDistance(DetailedQuantitites g, DetailedQuantitites h, DistanceFault fault, C37powerLine line, DistanceProtectionSettings sett)
        {
            if (fault.Type == DistanceFaultType.SinglePhaseGround)
            {
                // Phase1 indexes Current and Voltage of both ends, so both snapshots must use the
                // same phase numbering.
                byte phase = fault.Phase1;
                Vector Ii0, Io0, k1, k2, Uos0, Uod0, II1, IO1, kl1, kl2;
                double K1, K2;

                Vector lIfo = g.Current[phase];
                Vector lUfo = g.Voltage[phase];
                Vector rIfo = h.Current[phase];
                Vector rUfo = h.Voltage[phase];

                // Zero-sequence compensation is split into a resistive factor K1 and a reactive
                // factor K2, applied to each end's Io before forming the voltage balance Uos0 /
                // Uod0.
                K1 = (line.Ro - line.Rd) / line.Rd;
                K2 = (line.Xo - line.Xd) / line.Xd;


                Io0 = g.Io;
                Ii0 = lIfo + K1 * Io0;
                k1 = lIfo + K2 * Io0;//rj

                IO1 = h.Io;
                II1 = rIfo + K1 * IO1;
                kl2 = rIfo + K2 * IO1;// lj

                Uos0 = lUfo - rUfo + new Vector(0, line.Xd) * kl2 + II1 * line.Rd;
                Uod0 = new Vector(line.Rd, 0) * (Ii0 + II1) + new Vector(0, line.Xd) * (k1 + kl2);


                Vector result;
                result = Uos0 / Uod0;

                return result;
            }
            //Jako że działamy na PP, to nie ma faza1 -> G -> G
            byte phase1 = fault.Phase1;
            Vector II1f1 = g.Current[phase1];
            Vector lUa1f1 = g.Voltage[phase1];
            Vector rIa1f1 = h.Current[phase1];
            Vector rUa1f1 = h.Voltage[phase1];

            // Phase2.Value throws InvalidOperationException when Phase2 is null, so any fault type
            // reaching this branch needs a second phase.
            byte phase2 = fault.Phase2.Value;
            Vector lIa1f2 = g.Current[phase2];
            Vector lUa1f2 = g.Voltage[phase2];
            Vector rIa1f2 = h.Current[phase2];
            Vector rUa1f2 = h.Voltage[phase2];

            // Phase-to-phase loop: the left loop voltage minus the right loop voltage, plus Zd
            // times the right loop current, is divided by Zd times the sum of both loop currents.
            Vector Uod1 = lUa1f1 - lUa1f2 - rUa1f1 + rUa1f2 + sett.Zd * (rIa1f1 - rIa1f2);
            Vector Id1 = (II1f1 - lIa1f2 + rIa1f1 - rIa1f2) * sett.Zd;
            Vector twoPhaseResult = Uod1 / Id1;

            return twoPhaseResult;
        }
    }

    public class UnsynchronizedNegSeq
    {
        public static bool IsSuitableFor(DistanceFaultType type)
        {
            return !type.IsSymmetrical();
        }

        public static double GetDistance(FaultSnapshot g, FaultSnapshot h, DistanceProtectionSettings sett)
        {
            Vector lU = g.Now.Ui;
            Vector rU = h.Now.Ui;
            Vector lI = g.Now.Ii;
            Vector rI = h.Now.Ii;
            Vector Z = sett.Zi;

            return CommonUnsyncSequence.CalculateDistance(sett, lU, rU, lI, rI, Z);
        }
    }

    public class UnsynchronizedPosSeq
    {
        public static bool IsSuitableFor(DistanceFaultType type)
        {
            return type.IsSymmetrical();
        }

        public static double GetDistance(FaultSnapshot g, FaultSnapshot h, DistanceProtectionSettings sett)
        {
            Vector lU = g.Now.Ud;
            Vector rU = h.Now.Ud;
            Vector lI = g.Now.Id;
            Vector rI = h.Now.Id;
            Vector Z = sett.Zd;

            return CommonUnsyncSequence.CalculateDistance(sett, lU, rU, lI, rI, Z);
        }
    }

    public class CommonUnsyncSequence
    {
        public static double GetDistance(DistanceFaultType type, FaultSnapshot g, FaultSnapshot h, DistanceProtectionSettings sett)
        {
            if (UnsynchronizedPosSeq.IsSuitableFor(type))
                return UnsynchronizedPosSeq.GetDistance(g, h, sett);
            else
                return UnsynchronizedNegSeq.GetDistance(g, h, sett);
        }


        /// <summary>
        /// Equates the fault-point voltage magnitude seen from each end, |ug − d·z·ig| = |uh −
        /// (1−d)·z·ih|. Squaring gives A·d² + B·d + C = 0, whose terms only combine quantities from
        /// the same end.
        /// </summary>
        public static double CalculateDistance(DistanceProtectionSettings sett, Vector ug, Vector uh, Vector ig, Vector ih, Vector z)
        {
            Vector zig = z * ig;
            Vector zih = z * ih;
            Vector B1 = uh - z * ih;

            
            double A = zig.Abs * zig.Abs - zih.Abs * zih.Abs;
            double k = -2;
            var tmp2 = z * ig;
            Vector m1 = ug * tmp2.Conjugated();
            Vector n1 = uh - z * ih;
            tmp2 = z * ih;
            tmp2 = m1 + n1 * tmp2.Conjugated();

            double B = k * tmp2.Real;
            double C = ug.Abs * ug.Abs - B1.Abs * B1.Abs;
            double delta = B * B - 4 * A * C;

            // With no distinct real roots, the vertex −B/(2A) is returned; otherwise the first
            // root lying in 0..1 wins, else −1. Example: A 1, B −1 and C 0.21 give delta 0.16 and
            // d = (1 + 0.4)/2 = 0.7. When A is 0, the divisions produce infinity or NaN.
            if (delta <= 0)
                return -B / (2 * A);
            else
            {
                var sqrtDelta = Math.Sqrt(delta);
                var d = (-B + sqrtDelta) / (2 * A);
                if (d >= 0 && d <= 1)
                    return d;
                d = (-B - sqrtDelta) / (2 * A);
                if (d >= 0 && d <= 1)
                    return d;
                return -1;
            }
        }
    }

    public class ZeroSequence
    {
        public static bool IsSuitableFor(DistanceFaultType type)
        {
            return type == DistanceFaultType.SinglePhaseGround || type == DistanceFaultType.TwoPhaseGround;
        }

        public static Vector GetDistance(FaultSnapshot g, FaultSnapshot h, DistanceProtectionSettings sett)
        {
            // Uses zero-sequence voltages and currents with the zero-sequence line impedance Zo,
            // through the same two-ended formula as the other sequence methods.
            Vector lU = g.Now.Uo;
            Vector rU = h.Now.Uo;
            Vector lI = g.Now.Io;
            Vector rI = h.Now.Io;
            Vector Z = sett.Zo;

            return CommonSequence.CalculateDistance(sett, lU, rU, lI, rI, Z);
        }
    }

    public class PositiveSequence
    {
        public static bool IsSuitableFor(DistanceFaultType type)
        {
            return true;
        }

        public static Vector GetDistance(FaultSnapshot g, FaultSnapshot h, DistanceProtectionSettings sett)
        {
            Vector lU = g.Now.Ud;
            Vector rU = h.Now.Ud;
            Vector lI = g.Now.Id;
            Vector rI = h.Now.Id;
            Vector Z = sett.Zd;

            return CommonSequence.CalculateDistance(sett, lU, rU, lI, rI, Z);
        }
    }

    public class CommonSequence
    {
        public static Vector CalculateDistance(DistanceProtectionSettings sett, Vector ug, Vector uh, Vector ig, Vector ih, Vector z)
        {
            // Solves ug − d·z·ig = uh − (1−d)·z·ih for d. The result is complex; for consistent
            // data it is close to real, with its real part being the fraction of line length.
            Vector numerator = ug - uh + z * ih;
            Vector denominator = (ig + ih) * z;
            return numerator / denominator;
        }

        public static Vector GetDistance(DistanceFaultType type, FaultSnapshot g, FaultSnapshot h, DistanceProtectionSettings sett)
        {
            if (PositiveSequence.IsSuitableFor(type))
                return PositiveSequence.GetDistance(g, h, sett);
            else
                return NegativeSequence.GetDistance(g, h, sett);
        }
    }

    public class NegativeSequence
    {
        public static bool IsSuitableFor(DistanceFaultType type)
        {
            return type != DistanceFaultType.ThreePhase;
        }

        public static Vector GetDistance(FaultSnapshot g, FaultSnapshot h, DistanceProtectionSettings sett)
        {
            Vector lU = g.Now.Ui;
            Vector rU = h.Now.Ui;
            Vector lI = g.Now.Ii;
            Vector rI = h.Now.Ii;
            Vector Z = sett.Zi;

            return CommonSequence.CalculateDistance(sett, lU, rU, lI, rI, Z);
        }
    }
}
