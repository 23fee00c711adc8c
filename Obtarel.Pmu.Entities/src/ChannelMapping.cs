/*
 * Maps one channel index of a child PMU in a chain to a quantity, a vector type and a phase
 * number, with an optional target PMU id.
 */
namespace Obtarel.Pmu.Entities
{
    public class ChannelMapping
    {
        public long Id { get; set; }
        public int PmuId { get; set; }      //chain source 
        public int ChildPmuId { get; set; }
        public int ChannelIdx { get; set; }
        public int? TargetPmuId { get; set; }

        public QuantityType Quantity { get; set; }
        public AnalysisVectorType Vector { get; set; }
        public byte PhaseNo { get; set; }
    }
}
