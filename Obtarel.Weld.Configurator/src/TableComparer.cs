/*
 * Treats two string rows as equal when they have the same length and equal strings at each
 * position, with a matching order-sensitive hash.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Weld.Configurator
{

    internal class TableComparer : IEqualityComparer<IIndexable<string>>
    {
        public bool Equals(IIndexable<string> x, IIndexable<string> y)
        {
            if (x.Length != y.Length)
                return false;

            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                    return false;
            }
            return true;
        }

        public int GetHashCode(IIndexable<string> row)
        {
            int hash = 31;

            for (int i = 0; i < row.Length; i++)
            {
                // Example: an empty row hashes to 31, and a one-element row holding null to 31 *
                // 17 = 527.
                hash = hash * 17;

                if (row[i] != null)
                    hash = hash + row[i].GetHashCode();
            }
            return hash;
        }

    }
}
