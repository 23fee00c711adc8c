/*
 * Decides when two Clamp objects count as the same, through both the generic and the non-generic
 * comparer interfaces. Equals treats two nulls as equal and a single null as unequal. It accepts
 * the same reference at once, and otherwise needs a matching name, type and calibration flag plus
 * three pairwise checks done by IsShallowCopyOf. GetHashCode mixes the name, the type and six
 * coefficient and option fields with the 17/31 multiply-add scheme. The object overloads cast with
 * as, so any argument that is not a Clamp arrives as null.
 */
using Obtarel.Extensions;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    /// <summary>
    /// The same clamp instance is equal without looking further. Otherwise clamps are compared by
    /// name, type, calibration and their coefficient and option sets.
    /// </summary>
    public class ClampEqualityComparer : IEqualityComparer<Clamp>, IEqualityComparer
    {
        /// <summary>
        /// One shared instance, which works because the comparer holds no per-instance state.
        /// </summary>
        private static readonly ClampEqualityComparer _instance = new ClampEqualityComparer();
        public static ClampEqualityComparer Instance => _instance;

        public bool Equals(Clamp x, Clamp y)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            // The same instance short-circuits; the hash does not use Id.
            if (ReferenceEquals(x, y))
            {
                return true;
            }


            return x.Name == y.Name && x.Type == y.Type
                   && x.IsCalibrated == y.IsCalibrated
                   && x.GetAmpCoefficients().IsShallowCopyOf(y.GetAmpCoefficients())
                   && x.GetPhaseCoefficients().IsShallowCopyOf(y.GetPhaseCoefficients())
                   && x.GetOptions().IsShallowCopyOf(y.GetOptions());
        }

        public int GetHashCode(Clamp obj)
        {
            int hash = 17;

            // A null name adds nothing and leaves the running hash as it is, instead of throwing.
            if (obj.Name != null) hash = hash * 31 + obj.Name.GetHashCode();

            hash = (hash * 31) + obj.Type.GetHashCode();
            hash = (hash * 31) + obj.AmplitudeCoeff0.GetHashCode();
            hash = (hash * 31) + obj.AmplitudeCoeff1.GetHashCode();
            hash = (hash * 31) + obj.PhaseCoeff0.GetHashCode();
            hash = (hash * 31) + obj.PhaseCoeff1.GetHashCode();
            hash = (hash * 31) + obj.Options0.GetHashCode();
            hash = (hash * 31) + obj.Options1.GetHashCode();

            return hash;
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as Clamp, y as Clamp);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as Clamp);
        }
    }
}
