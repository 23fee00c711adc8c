using System;
using Obtarel.Collections;
using Obtarel.Text;

namespace Obtarel.Pmu.Analysis.Trends
{
    /// <summary>
    /// Chooses the decimals from the span of the shown values, so that about three digits of that
    /// span stay visible: a span of 0.2 gives 3 decimals, a span of 1000 none.
    /// </summary>
    public class RangeBasedFloatingPointFormatter : FastInvariantFormat
    {
        public RangeBasedFloatingPointFormatter(Range<double> range)
            : base(GetDecimals(range))
        {
        }

        private static int GetDecimals(Range<double> range)
        {
            var span = Math.Abs(range.End - range.Start);
            if (span == 0 || double.IsNaN(span) || double.IsInfinity(span))
                return 3;
            return Math.Max(0, Math.Min(6, 2 - (int)Math.Floor(Math.Log10(span))));
        }
    }
}
