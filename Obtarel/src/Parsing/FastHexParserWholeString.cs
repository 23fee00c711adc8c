namespace Obtarel.Parsing
{
    public static partial class FastHexParser
    {
        /// <summary>
        /// Converts a whole string of hex digits, two digits a byte.
        /// </summary>
        public static byte[] StringToByteArray(string s)
        {
            return StringToByteArray(s, 0, s.Length);
        }

        /// <summary>
        /// Converts a whole string of hex digits, two digits a byte.
        /// </summary>
        public static byte[] ParseHexToByteArray(string s)
        {
            return StringToByteArray(s, 0, s.Length);
        }
    }
}
