/*
 * Presents a parent IAnalysisRuleRepo with hidden rules removed. Every lookup starts from the
 * parent's entities, fetched through the base class, and keeps only those whose IsHidden is false.
 * Filters stack on top: GetRepoForDevices makes this repo the parent of a PMU filter, while
 * GetNonHiddenRepo returns this repo itself.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System.Collections.Generic;
    using System.Linq;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    internal class AnalysisRuleRepoFilteredByIsHidden : FilteredRepo<AnalysisRule>, IAnalysisRuleRepo
    {
        public AnalysisRuleRepoFilteredByIsHidden(NhSessionWrapper sessionWrapper, IAnalysisRuleRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        protected override IQueryable<AnalysisRule> GetFilteredEntities()
        {
            // Override called by the base class; AsQueryable wraps the filtered sequence to meet
            // the IQueryable return type.
            return GetFilteredEntitiesInternal().AsQueryable();
        }

        private IEnumerable<AnalysisRule> GetFilteredEntitiesInternal()
        {
            return this.GetAllParentEntities().Where(m => m.IsHidden == false);
        }

        public IEnumerable<AnalysisRule> FindAllOnlineRules()
        {
            // Starts from the non-hidden set, so online rules returned here are non-hidden as
            // well.
            return GetFilteredEntities().Where(r => r.ShouldRunOnline);
        }

        public IEnumerable<AnalysisRule> FindAllNonHiddenRules()
        {
            return GetFilteredEntitiesInternal();
        }

        public IAnalysisRuleRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            // The device filter receives this repo as its parent, so its rules arrive with hidden
            // ones already removed.
            return new AnalysisRuleRepoFilteredByPmu(this.SessionWrapper, this, devices);
        }

        public IAnalysisRuleRepo GetNonHiddenRepo()
        {
            // Already filtered, so another wrapper would add nothing.
            return this;
        }

        /// <summary>
        /// Returns the first rule which determines whether or not to include a given PQ or Trend value in an analysis.
        /// </summary>
        public AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDef)
        {
            // Searches the filtered set, so a hidden rule is never returned
            // here.
            return GetFilteredEntitiesInternal().Where
                    (r => r.LeftValue == valueDef &&
                        r.NativeAnalysisRuleType == nativeRuleType)
                    .FirstOrDefault();
        }


        /// <summary>
        /// Returns the first rule which determines relayed alarms.
        /// </summary>
        public AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDefL, ValueDefinition valueDefR)
        {
            // As with the one-value overload, hidden rules are skipped; null when nothing matches.
            return GetFilteredEntitiesInternal().Where
                    (r => r.LeftValue == valueDefL &&
                        r.RightValue == valueDefR &&
                        r.NativeAnalysisRuleType == nativeRuleType)
                    .FirstOrDefault();
        }
    }
}
