/*
 * Converts between DateTime values and JavaScript-style millisecond timestamps counted from
 * 1970-01-01. It also writes doubles as invariant-culture number text for script output, with NaN
 * and infinities written as null. The integer, unsigned and Unix-seconds overloads all pass
 * through the DateTime overload.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Obtarel.Extensions;
using Obtarel.Text;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class JsTimeHelper
    {
        /// <summary>
        /// Ticks from 0001-01-01 to 1970-01-01 as a TimeSpan, so subtracting it from a DateTime
        /// leaves the offset from 1970.
        /// </summary>
        private static TimeSpan _unixMinTime = new TimeSpan(new DateTime(1970, 1, 1).Ticks);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double GetJavascriptTimestamp(DateTime input)
        {
            // Long division by 10,000 ticks per millisecond drops sub-millisecond parts before the
            // result becomes a double: 1970-01-01 00:00:01.0005 gives 1000. DateTime.Subtract
            // ignores Kind, so local and UTC values with the same clock time give the same number.
            return input.Subtract(_unixMinTime).Ticks / TimeSpan.TicksPerMillisecond;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DateTime GetDateTimeFromJavascriptTimestamp(double input)
        {
            // Inverse of the conversion above: milliseconds times 10,000 ticks, with the cast to
            // long dropping any fraction, then shifted forward by the 1970 offset.
            return new DateTime((long)(input * TimeSpan.TicksPerMillisecond)) + _unixMinTime;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetJsDecimal(double p, string fmt = "0.###")
        {
            if (double.IsNaN(p) || double.IsInfinity(p))
                return "null";
            // Values that IsAlmostEqualTo treats as zero become a plain "0" instead of being
            // formatted. This overload is the only one that checks this.
            if (p.IsAlmostEqualTo(0))
                return "0";
            // The invariant culture keeps '.' as the decimal separator whatever the machine's
            // locale is.
            return p.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendJsDecimal(StringBuilder sb, double p, string fmt = "0.###")
        {
            if (double.IsNaN(p) || double.IsInfinity(p))
                sb.Append("null");
            else
                sb.Append(p.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendJsDecimal(StringBuilder sb, double value, FastInvariantFormat formatter)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                sb.Append("null");
            else
                formatter.ToString(sb, value);
        }

        public static double GetJavascriptTimestampFromUnix(uint unixTime)
        {
            // Unix seconds are turned into a UTC DateTime by UnixTimeTag and then into
            // milliseconds.
            return GetJavascriptTimestamp(UnixTimeTag.UnixTimeToDateTimeUTC(unixTime));
        }

        public static double GetJavascriptTimestamp(long ticks)
        {
            // The ticks are read as UTC, but Kind does not change the subtraction.
            return GetJavascriptTimestamp(new DateTime(ticks, DateTimeKind.Utc));
        }

        public static double GetJavascriptTimestamp(ulong ticks)
        {
            return GetJavascriptTimestamp((long)ticks);
        }
    }
}
