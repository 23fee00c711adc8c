/*
 * Decides when two measurement setups count as the same, in two strengths: Equals, the interface
 * method, and EqualsExceptDate, which drops the creation date. Both first settle nulls, then
 * accept a matching Id outright, and only then walk the device id, the eight clamps through the
 * clamp comparer, the native factors, ranges, transformer ratios and rewiring. GetHashCode mixes a
 * few of the exactly compared fields, and the object overloads cast and forward to the typed ones.
 */
using System.Collections;
using System.Collections.Generic;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities.Comparers
{
    /// <summary>
    /// Two equality variants: Equals also requires the same DateCreated, while EqualsExceptDate
    /// ignores it.
    /// </summary>
    public class MeasurementSetupEqualityComparer : IEqualityComparer<MeasurementSetup>, IEqualityComparer
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every caller, as the clamp
        /// comparer's Instance does here.
        /// </summary>
        private static readonly MeasurementSetupEqualityComparer _instance = new MeasurementSetupEqualityComparer();
        public static MeasurementSetupEqualityComparer Instance => _instance;
       
        /// <summary>
        /// Same rules as Equals except DateCreated. Keep the two lists of fields in step.
        /// </summary>
        public bool EqualsExceptDate(MeasurementSetup x, MeasurementSetup y)
        {
            // Two null setups count as equal, and a null on only one side never does.
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            // The same Id counts as equal even when the dates or fields differ.
            if (x.Id == y.Id)
            {
                return true;
            }

            // Each clamp pair goes through the clamp comparer, so two null clamps match while a
            // null against a set clamp does not; the native factors use IsAlmostEqualTo instead of
            // ==.
            return x.PmuId == y.PmuId
                && ClampEqualityComparer.Instance.Equals(x.L1Clamp, y.L1Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L2Clamp, y.L2Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L3Clamp, y.L3Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L4Clamp, y.L4Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L1ClampAlt, y.L1ClampAlt)
                && ClampEqualityComparer.Instance.Equals(x.L2ClampAlt, y.L2ClampAlt)
                && ClampEqualityComparer.Instance.Equals(x.L3ClampAlt, y.L3ClampAlt)
                && ClampEqualityComparer.Instance.Equals(x.L4ClampAlt, y.L4ClampAlt)
                && x.U1NativeFactor.IsAlmostEqualTo(y.U1NativeFactor)
                && x.I1NativeFactor.IsAlmostEqualTo(y.I1NativeFactor)
                && x.NominalVoltage == y.NominalVoltage
                && x.ConnectionType == y.ConnectionType
                && x.CTPrimary == y.CTPrimary
                && x.CTSecondary == y.CTSecondary
                && x.CurrentRange == y.CurrentRange
                && x.IsSplitCore == y.IsSplitCore
                && x.NativeCurrentRangeId == y.NativeCurrentRangeId
                && x.NativeFreqCalcAlgo == y.NativeFreqCalcAlgo
                && x.NativeFreqSyncChan == y.NativeFreqSyncChan
                && x.NativeVoltageRangeId == y.NativeVoltageRangeId
                && x.NominalCurrent == y.NominalCurrent
                && x.VtEnabled == y.VtEnabled
                && x.VTPrimary == y.VTPrimary
                && x.VTSecondary == y.VTSecondary
                && MeasurementSetup.IsRewiringEqual(x.DeviceRewiring, y.DeviceRewiring);
        }

        /// <summary>
        /// Adding a field to the content check means adding it to EqualsExceptDate too, or the two
        /// methods drift apart.
        /// </summary>
        public bool Equals(MeasurementSetup x, MeasurementSetup y)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            // The Id check returns before DateCreated is read, so a shared Id wins even when the
            // dates differ.
            if (x.Id == y.Id)
            {
                return true;
            }

            // Setups that differ only in DateCreated pass EqualsExceptDate but fail here.
            return x.PmuId == y.PmuId
                && ClampEqualityComparer.Instance.Equals(x.L1Clamp, y.L1Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L2Clamp, y.L2Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L3Clamp, y.L3Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L4Clamp, y.L4Clamp)
                && ClampEqualityComparer.Instance.Equals(x.L1ClampAlt, y.L1ClampAlt)
                && ClampEqualityComparer.Instance.Equals(x.L2ClampAlt, y.L2ClampAlt)
                && ClampEqualityComparer.Instance.Equals(x.L3ClampAlt, y.L3ClampAlt)
                && ClampEqualityComparer.Instance.Equals(x.L4ClampAlt, y.L4ClampAlt)
                && x.U1NativeFactor.IsAlmostEqualTo(y.U1NativeFactor)
                && x.I1NativeFactor.IsAlmostEqualTo(y.I1NativeFactor)
                && x.NominalVoltage == y.NominalVoltage
                && x.ConnectionType == y.ConnectionType
                && x.CTPrimary == y.CTPrimary
                && x.CTSecondary == y.CTSecondary
                && x.CurrentRange == y.CurrentRange
                && x.IsSplitCore == y.IsSplitCore
                && x.NativeCurrentRangeId == y.NativeCurrentRangeId
                && x.NativeFreqCalcAlgo == y.NativeFreqCalcAlgo
                && x.NativeFreqSyncChan == y.NativeFreqSyncChan
                && x.NativeVoltageRangeId == y.NativeVoltageRangeId
                && x.NominalCurrent == y.NominalCurrent
                && x.VtEnabled == y.VtEnabled
                && x.VTPrimary == y.VTPrimary
                && x.VTSecondary == y.VTSecondary
                && x.DateCreated == y.DateCreated
                && MeasurementSetup.IsRewiringEqual(x.DeviceRewiring, y.DeviceRewiring);
        }

        /// <summary>
        /// Hashes only a subset of the fields Equals checks exactly; the native factors, which
        /// Equals compares within a tolerance, are left out. L1Clamp is hashed by the clamp
        /// comparer, as Equals compares it.
        /// </summary>
        public int GetHashCode(MeasurementSetup obj)
        {
            int hash = 17;

            // PmuId is added as the int itself, with no GetHashCode call.
            hash = hash * 31 + obj.PmuId;
            // A null L1Clamp adds nothing and skips the multiply; with PmuId 3 the hash is 17*31+3
            // = 530, and the next line gives 530*31 = 16430 plus the NominalVoltage hash.
            if (obj.L1Clamp != null) hash = hash * 31 + ClampEqualityComparer.Instance.GetHashCode(obj.L1Clamp);

            hash = (hash * 31) + obj.NominalVoltage.GetHashCode();

            return hash;
        }


        public bool Equals(object x, object y)
        {
            // An argument that is not a MeasurementSetup becomes null, so two such arguments
            // compare equal and one of them against a setup does not.
            return Equals(x as MeasurementSetup, y as MeasurementSetup);
        }

        public int GetHashCode(object obj)
        {
            // A null or non-setup argument reaches the typed overload as null and throws when
            // obj.PmuId is read.
            return GetHashCode(obj as MeasurementSetup);
        }
    }
}
