/*
 * Holds an analyzer and its delay as read-only fields set once by a constructor that checks both
 * arguments first, so later members need no null checks, and equality, hashing and text all derive
 * from that pair.
 */
using System;
using System.Diagnostics;
using Obtarel.Pmu.Analysis;

namespace Obtarel.Pmu.Concentrator.DelayedAnalysis
{
    public class OfflineAnalyzerInfo : IEquatable<OfflineAnalyzerInfo>
    {
        private readonly IOfflineAnalyzer _analyzer;

        private readonly TimeSpan _delay;
        public IOfflineAnalyzer Analyzer { [DebuggerStepThrough] get { return _analyzer; } }

        public TimeSpan Delay { [DebuggerStepThrough] get { return _delay; } }

        [DebuggerStepThrough]
        public OfflineAnalyzerInfo(IOfflineAnalyzer analyzer, TimeSpan delay)
        {
            analyzer.ThrowIfNull("analyzer");
            // Bounds are one second and TimeSpan.MaxValue; fields are assigned only after both
            // checks pass.
            delay.ThrowIfOutOfRange("delay must be positive and larger than 1 s", TimeSpan.FromSeconds(1), TimeSpan.MaxValue);

            _analyzer = analyzer;
            _delay = delay;
        }

        public bool Equals(OfflineAnalyzerInfo other)
        {
            if (other == null) return false;
            // Analyzers compare through their own Equals, which is reference equality unless their
            // type overrides it.
            return _analyzer.Equals(other._analyzer) && _delay.Equals(other._delay);
        }

        public override bool Equals(object obj)
        {
            // A null or a different type becomes null through "as", giving false.
            return Equals(obj as OfflineAnalyzerInfo);
        }

        public override int GetHashCode()
        {
            // Equal pairs give equal hashes; for example, hashes 2 and 3 give 2*17*(3*31) = 3162.
            return _analyzer.GetHashCode() * 17 * (_delay.GetHashCode() * 31);
        }

        public override string ToString()
        {
            return "({0},{1})".FormatWith(_analyzer, _delay);
        }
    }
}
