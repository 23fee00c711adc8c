/*
 * Shows a date and time with its seconds: the culture's short date followed by its long time.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Obtarel.TypeConverters
{
  public class DateTimeWithSecondsConverter : DateTimeConverter
  {
    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      if (destinationType == typeof(string) && value is DateTime)
      {
        var format = (culture ?? CultureInfo.CurrentCulture).DateTimeFormat;
        return ((DateTime)value).ToString(format.ShortDatePattern + " " + format.LongTimePattern, culture);
      }
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }
}
