/*
 * Rounds a double to the nearest whole number.
 */
using System;

namespace Obtarel.Extensions
{
    public static partial class DoubleExt
    {
        public static double Round(this double value) => Math.Round(value);
    }
}
