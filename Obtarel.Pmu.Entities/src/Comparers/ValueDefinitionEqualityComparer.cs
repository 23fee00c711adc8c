/*
 * Compares ValueDefinition objects by their parent chain, quantity, property, processing, vector
 * type, processing parameters and phase number, with the PMU id as an optional last condition. The
 * instance methods always include the PMU id. The static overloads take a flag, so other comparers
 * can reuse the same rules without the PMU id.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class ValueDefinitionEqualityComparer : IEqualityComparer<ValueDefinition>
    {
        public static readonly ValueDefinitionEqualityComparer Instance = new ValueDefinitionEqualityComparer();

        public bool Equals(ValueDefinition x, ValueDefinition y)
        {
            return Equals(x, y, true);
        }

        public int GetHashCode(ValueDefinition obj)
        {
            return GetHashCode(obj, true);
        }

        public static bool Equals(ValueDefinition x, ValueDefinition y, bool includingPmuId)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            // Parents are compared recursively with the same flag, so two definitions are equal
            // only when their whole parent chains match. A parent on one side only makes them
            // unequal.
            if (x.ParentValue != null)
            {
                if (x.ParentValue == null)
                {
                    return false;
                }

                if (!Equals(x.ParentValue, y.ParentValue, includingPmuId))
                {
                    return false;
                }
            }
            else if (y.ParentValue != null)
            {
                return false;
            }

            // Quantity is compared with instance Equals, so a null on x
            // throws.
            if (!(x.Quantity.Equals(y.Quantity) && x.Property.Equals(y.Property) && x.Processing.Equals(y.Processing) &&
                  x.VectorType.Equals(y.VectorType) && string.Equals(x.ProcessingParamsJson, y.ProcessingParamsJson) && x.PhaseNumber.Equals(y.PhaseNumber)))
            {
                return false;
            }

            // With includingPmuId false this returns true once the other fields match, so the same
            // definition on two PMUs counts as equal.
            return !includingPmuId || x.PmuId == y.PmuId;
        }

        public static int GetHashCode(ValueDefinition obj, bool includingPmuId)
        {
            int hash = 17;
            hash = hash * 31 + obj.Quantity.GetHashCode();
            hash = hash * 31 + obj.Property.GetHashCode();
            hash = hash * 31 + obj.Processing.GetHashCode();
            hash = hash * 31 + obj.VectorType.GetHashCode();
            hash = hash * 31 + obj.PhaseNumber.GetHashCode();
            if (includingPmuId)
            {
                hash = hash * 31 + obj.PmuId;
            }
            // Only the parent's quantity is mixed in, with factor 97. Definitions whose different
            // parents share a quantity therefore share a hash, and Equals then tells them apart.
            if (obj.ParentValue != null)
            {
                hash = hash * 97 + obj.ParentValue.Quantity.GetHashCode();
            }
           
            return hash;
        }
    }
}
