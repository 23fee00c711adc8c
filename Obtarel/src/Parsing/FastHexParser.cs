using System;

namespace Obtarel.Parsing
{
    public static partial class FastHexParser
    {
        /// <summary>
        /// Converts the hex digits s[start .. start + chars) into chars / 2 bytes, two digits a byte.
        /// A character that is no hex digit, or a range past the end of s, throws FormatException.
        /// </summary>
        public static byte[] StringToByteArray(string s, int start, int chars)
        {
            if (start < 0 || chars < 0 || start + chars > s.Length)
            {
                throw new FormatException($"Expected {chars} hex digits at position {start} of '{s}'");
            }

            var result = new byte[chars / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte) ((HexDigit(s, start + 2 * i) << 4) | HexDigit(s, start + 2 * i + 1));
            }
            return result;
        }

        private static int HexDigit(string s, int index)
        {
            char c = s[index];
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            throw new FormatException($"'{c}' at position {index} of '{s}' is not a hex digit");
        }
    }
}
