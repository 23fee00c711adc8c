/*
 * Reads AnalysisRule entities directly from the session and hands out narrower views of itself.
 * GetRepoForDevices and GetNonHiddenRepo build filtering repos that take this one as their parent,
 * so their results are drawn from its entities. FindAllOnlineRules and FindAllNonHiddenRules drop
 * hidden rules, but neither FindRule overload does.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class AnalysisRuleRepo : BaseRepo<AnalysisRule>, IAnalysisRuleRepo
    {
        public AnalysisRuleRepo(NhSessionWrapper sessionWrapper)
            : base(sessionWrapper)
        {
        }

        public IEnumerable<AnalysisRule> FindAllOnlineRules()
        {
            // The LINQ query is deferred, so it runs against the session only when the caller
            // enumerates it.
            return Session.Query<AnalysisRule>().Where(r => r.ShouldRunOnline && !r.IsHidden);
        }

        public IEnumerable<AnalysisRule> FindAllNonHiddenRules()
        {
            return Session.Query<AnalysisRule>().Where(r => !r.IsHidden);
        }

        public IAnalysisRuleRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            return new AnalysisRuleRepoFilteredByPmu(this.SessionWrapper, this, devices);
        }

        public IAnalysisRuleRepo GetNonHiddenRepo()
        {
            return new AnalysisRuleRepoFilteredByIsHidden(this.SessionWrapper, this);
        }

        /// <summary>
        /// Returns the first rule which determines whether or not to include a given PQ or Trend value in an analysis.
        /// </summary>
        public AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDef)
        {
            // Nothing orders the query, so when several rules match, the database decides which
            // one comes back; null when none match.
            return Session.Query<AnalysisRule>().Where
                    (r => r.LeftValue == valueDef && 
                        r.NativeAnalysisRuleType == nativeRuleType)
                    .FirstOrDefault();
        }


        /// <summary>
        /// Returns the first rule which determines relayed alarms.
        /// </summary>
        public AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDefL, ValueDefinition valueDefR)
        {
            // Works like the one-value overload, but a rule matches only when both its left and
            // right values equal the ones given.
            return Session.Query<AnalysisRule>().Where
                    (r => r.LeftValue == valueDefL &&
                        r.RightValue == valueDefR &&
                        r.NativeAnalysisRuleType == nativeRuleType)
                    .FirstOrDefault();
        }
    }
}
