/*
 * Turns a measurement's phase phasors into per-phase impedances and symmetrical components, and
 * pairs a present snapshot with an optional prefault one. PhaseQuantities sorts voltage and
 * current vectors into arrays indexed by phase number, and DetailedQuantitites derives impedance
 * and sequence values from them. FaultSnapshot holds two of these plus a reference current
 * magnitude, which FaultQuantities bundles with further vectors.
 */
using System;
using Obtarel.Pmu.Entities;
using Obtarel.MathExt;

namespace Obtarel.Pmu.Analysis.Distance
{
    public struct FaultQuantities
    {
        public readonly FaultSnapshot FaultData;
        public readonly Vector I0;
        public readonly Vector U;
        public readonly Vector I;
        /// <summary>
        /// Nullable, so a bundle can omit the current change.
        /// </summary>
        public readonly Vector? DeltaI;

        public FaultQuantities(FaultSnapshot faultData, Vector u, Vector i, Vector? deltai, Vector i0)
        {
            FaultData = faultData;
            U = u;
            I = i;
            I0 = i0;
            DeltaI = deltai;
        }
    }

    public class PhaseQuantities
    {
        public readonly Vector[] Voltage;
        public readonly Vector[] Current;

        public PhaseQuantities(IMeasurement meas)
        {
            // Indexed directly by PhaseNumber, so phases 1 to 3 land in slots 1 to 3; any phase
            // not present keeps the default vector, and a phase number above 3 throws.
            Voltage = new Vector[4];
            Current = new Vector[4];

            foreach (VectorValue vec in meas.Vectors)
            {
                if (vec.Quantity == QuantityType.Voltage)
                    Voltage[vec.PhaseNumber] = vec.ToVector();
                else if (vec.Quantity == QuantityType.Current)
                    Current[vec.PhaseNumber] = -vec.ToVector();
            }
        }
    }

    public class DetailedQuantitites : PhaseQuantities
    {
        /// <summary>
        /// _a rotates by 120 degrees and _aa by 240 degrees; they are the symmetrical-component
        /// operators a and a squared.
        /// </summary>
        private static readonly Vector _a = Vector.CreateUnitVector(2 * Math.PI / 3);
        private static readonly Vector _aa = Vector.CreateUnitVector(4 * Math.PI / 3);

        public readonly Vector Ud;
        public readonly Vector Ui;
        public readonly Vector Uo;

        public readonly Vector Id;
        public readonly Vector Ii;
        public readonly Vector Io;

        public readonly Vector[] Impedance;


        public DetailedQuantitites(IMeasurement meas)
            : base(meas)
        {
            Impedance = new Vector[4];

            for (byte phase = 1; phase <= 3; ++phase)
            {
                // Currents under 0.01 in magnitude get a huge real impedance instead of a division
                // by a near-zero value.
                if (Current[phase].Abs < 0.01)
                    Impedance[phase] = Vector.CreateFromMagAngle(1e100, 0);
                else
                    Impedance[phase] = Voltage[phase] / Current[phase];
            }

            //Sequnece components
            Ud = (Voltage[1] + _a * Voltage[2] + _aa * Voltage[3]) / 3;
            // For a balanced set 1∠0, 1∠-120°, 1∠120°, the rotations align all three terms in Ud,
            // giving 1∠0, while Ui and Uo sum to zero.
            Ui = (Voltage[1] + _aa * Voltage[2] + _a * Voltage[3]) / 3;
            Uo = (Voltage[1] + Voltage[2] + Voltage[3]) / 3;

            Id = (Current[1] + _a * Current[2] + _aa * Current[3]) / 3;
            Ii = (Current[1] + _aa * Current[2] + _a * Current[3]) / 3;
            Io = (Current[1] + Current[2] + Current[3]) / 3;

            // Checked first, so the formatting cost is paid only when debug logging is on.
            if (DistanceProtectionCalculator.Log.IsDebugEnabled)
                DistanceProtectionCalculator.Log.Debug(
                    "DetailedQuantitites: \r\n" +
                    string.Format(" U1={0} U2={1} U3={2}\r\n", Voltage[1].Abs, Voltage[2].Abs, Voltage[3].Abs) +
                    string.Format(" Ud={0} Ui={1} Uo={2}\r\n", Ud.Abs, Ui.Abs, Uo.Abs) +
                    string.Format(" I1={0} I2={1} I3={2}\r\n", Current[1].Abs, Current[2].Abs, Current[3].Abs) +
                    string.Format(" Id={0} Ii={1} Io={2}\r\n", Id.Abs, Ii.Abs, Io.Abs) +
                    string.Format(" Z1={0} Z2={1} Z3={2}", Impedance[1].Abs, Impedance[2].Abs, Impedance[3].Abs));
        }
    }

    public class FaultSnapshot
    {
        public readonly long Timestamp;
        public readonly DetailedQuantitites Now;
        public readonly DetailedQuantitites Prefault;
        public readonly double PrefaultNominalCurrent;

        public FaultSnapshot(IMeasurement now, IMeasurement prefault)
            : this(now.Timestamp, 
                    new DetailedQuantitites(now), 
                    (prefault != null) ? new DetailedQuantitites(prefault) : null)
        {
        }

        public FaultSnapshot(long timestamp, DetailedQuantitites now, DetailedQuantitites prefault)
        {
            Timestamp = timestamp;
            Now = now;
            Prefault = prefault;

            // Prefault positive-sequence current magnitude, or else the present one divided by
            // 200: a present Id of 400 gives 2.
            PrefaultNominalCurrent = (Prefault != null) ? Prefault.Id.Abs : now.Id.Abs / 200;
        }
    }
}
