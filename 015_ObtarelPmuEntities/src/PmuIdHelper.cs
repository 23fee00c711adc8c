namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Writes device ids the same way everywhere, padded to two digits: 5 gives "05".
    /// </summary>
    public static class PmuIdHelper
    {
        public static string ConvertToString(int pmuId) => pmuId.ToString("00");
    }
}
