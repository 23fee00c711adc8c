/*
 * Gives the same value-definition equality and hash as ValueDefinitionEqualityComparer, with the
 * PMU id left out of both. Definitions that differ only in PMU id are therefore equal and hash
 * alike.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class ValueDefinitionExceptPmuIdEqualityComparer : IEqualityComparer<ValueDefinition>
    {
        public static readonly ValueDefinitionExceptPmuIdEqualityComparer Instance = new ValueDefinitionExceptPmuIdEqualityComparer();

        public bool Equals(ValueDefinition x, ValueDefinition y)
        {
            return ValueDefinitionEqualityComparer.Equals(x, y, false);
        }

        public int GetHashCode(ValueDefinition obj)
        {
            return ValueDefinitionEqualityComparer.GetHashCode(obj, false);
        }
    }
}
