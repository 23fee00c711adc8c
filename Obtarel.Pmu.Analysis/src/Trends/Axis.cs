/*
 * Describes one chart axis. CopyFrom overwrites all seven properties with those of the given axis.
 */
namespace Obtarel.Pmu.Analysis.Trends
{
    public class Axis
    {
        public int PmuId { get; set; }
        public string PmuName { get; set; }
        public string ChName { get; set; }
        public string Symbol { get; set; }
        public string Unit { get; set; }
        public int? HarmNo { get; set; }
        public int Decimals { get; set; }

        public void CopyFrom(Axis axis)
        {
            ChName = axis.ChName;
            Decimals = axis.Decimals;
            HarmNo = axis.HarmNo;
            PmuId = axis.PmuId;
            PmuName = axis.PmuName;
            Unit = axis.Unit;
            Symbol = axis.Symbol;
        }
    }
}
