/*
 * FormatWith with the culture first, as its callers write it ("...".FormatWith(CultureInfo.InvariantCulture, a, b)).
 */
using System;

namespace Obtarel
{
  public static partial class ObjectExt
  {
    public static string FormatWith(this string format, IFormatProvider provider, params object[] args) => string.Format(provider, format, args);
  }
}
