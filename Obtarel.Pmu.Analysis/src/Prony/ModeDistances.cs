/*
 * Pairs a Prony mode with one distance bin per tracker slot, sized by maxTrackers, and the index
 * of its tracker.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Prony
{
    public class ModeDistances
    {
        public readonly double[] Bins;

        public PronyMode Mode;
        public int TrackerIdx;

        public ModeDistances(int maxTrackers)
        {
            Bins = new double[maxTrackers];
        }

        public override string ToString()
            => $"Mode: {Mode.Freq}, Idx: {TrackerIdx}";
    }

}
