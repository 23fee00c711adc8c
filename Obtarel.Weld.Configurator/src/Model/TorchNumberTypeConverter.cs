/*
 * Converts torch numbers to and from "T" plus the number. ConvertTo turns 3 into "T3". ConvertFrom
 * reads only two-character strings and returns the second character's digit value, so "T3" gives
 * 3. A null, empty or other-length string gives 0.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Obtarel.Weld.Configurator.Model
{
    public class TorchNumberTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return typeof (string) == sourceType;
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return typeof (string) == destinationType;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var str = (string) value;
            if (string.IsNullOrEmpty(str))
                return 0;

            if (str.Length != 2)
                return 0;

            // Subtracting '0' turns a digit character into its value; the first character is not
            // checked.
            return str[1] - '0';
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return "T" + ((int)value);
        }
    }
}
