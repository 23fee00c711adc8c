/*
 * Provides an extension method that wraps any sequence in a SmartEnumerable by passing it to that
 * type's constructor.
 */
using Obtarel.Collections;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Extensions
{
	public static class SmartEnumerableExt
	{
        public static SmartEnumerable<T> AsSmartEnumerable<T>(this IEnumerable<T> source) =>
            new SmartEnumerable<T>(source);
    }
}
