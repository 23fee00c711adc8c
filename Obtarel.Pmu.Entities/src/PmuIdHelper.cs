namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Writes device ids the same way everywhere, padded to two digits: 5 gives "05".
    /// </summary>
    public static class PmuIdHelper
    {
        public static string ConvertToString(int pmuId) => pmuId.ToString("00");

        public static bool IsPmuAllowed(int[] allowedPmus, int pmuId) => System.Array.IndexOf(allowedPmus, pmuId) >= 0;

        public static string ConvertToStringNoHash(this int pmuId) => ConvertToString(pmuId);

        public static System.Text.StringBuilder AppendPmuId(this System.Text.StringBuilder sb, int pmuId) => sb.Append(ConvertToString(pmuId));

        public static string GetPmuName(this int pmuId) => PmuLog.GetPmuName(pmuId);
    }
}
