/*
 * Converts text to a value type, giving null where the text does not convert.
 */
using System;
using System.Globalization;

namespace Obtarel
{
  public static partial class ObjectExt
  {
    public static T? ConvertTo<T>(this string value) where T : struct
    {
      try
      {
        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
      }
      catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentNullException)
      {
        return null;
      }
    }
  }
}
