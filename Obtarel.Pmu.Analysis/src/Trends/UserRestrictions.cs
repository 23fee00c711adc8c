/*
 * Holds one user's allowed PMUs, the PMUs whose current is hidden, and the allowed date range.
 * None() returns a single shared NoRestrictions for callers who need no limits.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class UserRestrictions : IUserRestrictions
    {
        private int[] _allowedPmus;
        private static readonly IUserRestrictions _none = new NoRestrictions();

        public static IUserRestrictions None()
        {
            return _none;
        }

        public int[] HideCurrentForPmus { get; private set; }

        public bool IsPmuAllowed(int pmu)
        {
            // Membership is decided by PmuIdHelper against the stored list.
            return PmuIdHelper.IsPmuAllowed(_allowedPmus, pmu);
        }

        public Collections.Range<System.DateTime> AllowedRange { get; }

        public UserRestrictions(int[] pmus = null, int[] hideCurrentList = null, Collections.Range<System.DateTime> allowedRange = null)
        {
            // A null list allows only PMU 1, not every PMU. Use None() to lift the restriction.
            _allowedPmus = pmus ?? new [] { 1 };
            HideCurrentForPmus = hideCurrentList ?? new int[0];
            // With no range given, every DateTime from MinValue to MaxValue is allowed.
            AllowedRange = allowedRange ?? new Collections.Range<System.DateTime>(System.DateTime.MinValue.AddTicks(0), System.DateTime.MaxValue.AddTicks(0));
        }
    }
}
