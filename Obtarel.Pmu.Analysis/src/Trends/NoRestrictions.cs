/*
 * Reports no restrictions at all: every PMU is allowed, the allowed range covers all DateTime
 * values, and no PMU has its current hidden.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class NoRestrictions : IUserRestrictions
    {
        /// <summary>
        /// One shared empty array is returned for every HideCurrentForPmus read.
        /// </summary>
        private static readonly int[] _empty = new int[0];
        private static readonly Collections.Range<System.DateTime> _all = new Collections.Range<System.DateTime>(System.DateTime.MinValue.AddTicks(0), System.DateTime.MaxValue.AddTicks(0));

        public Collections.Range<System.DateTime> AllowedRange => _all;
        public bool IsPmuAllowed(int pmu)
        {            
            return true;
        }

        public int[] HideCurrentForPmus => _empty;
    }
}
