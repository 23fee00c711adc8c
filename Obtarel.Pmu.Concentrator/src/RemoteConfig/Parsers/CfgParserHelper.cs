/*
 * Parses and range-checks single configuration tokens for the tokenizers: decimal or hexadecimal
 * integers, bytes and enum values. Every failure is raised as ArgumentOutOfRangeException with a
 * message naming the token, whether the text was unparsable or the value was out of range. Callers
 * such as the measurement tokenizers therefore get an exception rather than a failed result
 * object.
 */
using System;
using Obtarel.Conversion;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    static class CfgParserHelper
    {
        /// <summary>
        /// Both min and max are inclusive, and a parse failure and a range failure produce the same
        /// exception type and wording.
        /// </summary>
        public static int ParseInt32(string token, int min, int max, string tokenName)
        {
            int value = 0;
            if (!int.TryParse(token, out value))
                throw new ArgumentOutOfRangeException("token",
                    string.Format("{0} '{1}' as int32 out of range ({2}, {3})", tokenName, token, min, max));
            if(value < min || value > max)
                throw new ArgumentOutOfRangeException("token",
                    string.Format("{0} '{1}' as int32 out of range ({2}, {3})", tokenName, token, min, max));
            return value;
        }
        public static int ParseHexInt32(string token, int min, int max, string tokenName)
        {
            int value = 0;
            try
            {
                // Converts as base 16. For example, "0FA0" gives 4000, while "FFFFFFFF" becomes -1
                // and then fails any non-negative min.
                value = Convert.ToInt32(token, 16);
            }
            catch (Exception ex)
            {
                // Format and overflow errors from Convert are reported with the original message
                // appended.
                throw new ArgumentOutOfRangeException("token",
                    string.Format("{0} '{1}' is not a hex int32: {2}", tokenName, token, ex.Message));
            }
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException("token",
                    string.Format("{0} '{1}' as int32 out of range ({2}, {3})", tokenName, token, min, max));
            return value;
        }
        public static byte ParseByte(string token, byte min, byte max, string tokenName)
        {
            byte value = 0;
            if (!byte.TryParse(token, out value))
                throw new ArgumentOutOfRangeException("token",
                    string.Format("{0} '{1}' as byte out of range ({2}, {3})", tokenName, token, min, max));
            if(value < min || value > max)
                throw new ArgumentOutOfRangeException("token",
                    string.Format("{0} '{1}' as byte out of range ({2}, {3})", tokenName, token, min, max));
            return value;
        }

        public static T ParseIntToEnum<T>(string token, string tokenName) where T : struct, IConvertible
        { 
            // Negative numbers are rejected before the enum conversion is attempted.
            var value = ParseInt32(token, 0, Int32.MaxValue, tokenName);
            try
            {
                return FastEnumConverter<T>.IntToEnum(value);
            }
            catch (Exception ex)
            {
                // Keeps the original exception as the inner exception.
                throw new ArgumentOutOfRangeException(
                    $"Unable to parse {tokenName} '{token}' as enum {typeof(T)}: {ex.Message}", ex);
            }
        }
    }
}
