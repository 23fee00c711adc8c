/*
 * One cached aggregate: its timestamp, minimum, average and maximum, plus cache flags and GPS
 * quality.
 */
namespace Obtarel.Pmu.Entities
{
    public struct CachedAggregateStruct
    {
        public AggregateCacheFlags Flags;
        public AggregateGpsQuality Gps;
        public long Timestamp;
        public double Min;
        public double Avg;
        public double Max;
    }
}
