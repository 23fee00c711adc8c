/*
 * Converts an NMEA-style ddmm.mmm or dddmm.mmm value plus a hemisphere letter into signed decimal
 * degrees.
 */
using System.Globalization;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Parsers
{
    public class NmeaLocationParser
    {
        public static bool TryParse(string value, string hemisphere, out double result)
        {
            result = 0;

            var dotPosition = value.IndexOf('.');

            // A dot at index 4 means two degree digits, as in 4807.038; at index 5 it means three,
            // as in 01131.000. Any other position fails.
            if (dotPosition != 4 && dotPosition != 5)
            {
                return false;
            }

            int degree = 0;
            if (!int.TryParse(value.Left(dotPosition - 2), out degree))
            {
                return false;
            }


            double minute = 0;

            // Minutes are the two digits before the dot plus the fraction: "07.038" gives 7.038,
            // so 4807.038 becomes 48 + 7.038/60 = 48.1173.
            if (!double.TryParse(value.Substring(dotPosition - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out minute))
            {
                return false;
            }

            result = degree + (minute / 60);

            // A missing or longer hemisphere returns false even though result has already been
            // set.
            if (string.IsNullOrEmpty(hemisphere) || hemisphere.Length != 1)
            {
                return false;
            }

            hemisphere = hemisphere.ToUpperInvariant();

            // Lowercase letters are accepted. Any single character other than S or W leaves the
            // value positive.
            if (hemisphere == "S" || hemisphere == "W")
            {
                result = -result;
            }

            return true;
        }
    }
}
