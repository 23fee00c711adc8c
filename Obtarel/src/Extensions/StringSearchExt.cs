/*
 * Finds the last character of a string that matches a predicate.
 */
using System;

namespace Obtarel.Extensions
{
    public static partial class StringExt
    {
        public static int LastIndexOf(this string value, Func<char, bool> predicate)
        {
            for (var i = value.Length - 1; i >= 0; i--)
            {
                if (predicate(value[i]))
                    return i;
            }
            return -1;
        }
    }
}
