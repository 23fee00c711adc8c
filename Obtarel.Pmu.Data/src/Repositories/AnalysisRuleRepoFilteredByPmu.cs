/*
 * Shows analysis rules through a device filter. A rule is visible only when the device of its left
 * value is among the given devices, and so is the device of its right value if it has one.
 * Filtering runs over the parent repo's entities, and the result is wrapped as an in-memory
 * queryable, so any further Where calls also run in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    /// <inheritdoc />
    /// <summary>
    ///     Repo for accessing analysis rules with filtering.
    /// </summary>
    internal class AnalysisRuleRepoFilteredByPmu : FilteredRepo<AnalysisRule>, IAnalysisRuleRepo
    {
        /// <summary>
        /// Kept as passed in and enumerated by each Contains call during filtering.
        /// </summary>
        private readonly IEnumerable<int> _devices;

        public IEnumerable<int> UserDevices => _devices;

        public AnalysisRuleRepoFilteredByPmu(NhSessionWrapper sessionWrapper, IAnalysisRuleRepo parent,
            IEnumerable<int> devs) : base(sessionWrapper, parent)
        {
            _devices = devs;
        }

        protected override IQueryable<AnalysisRule> GetFilteredEntities()
        {
            return GetFilteredEntitiesInternal().AsQueryable();
        }

        private IEnumerable<AnalysisRule> GetFilteredEntitiesInternal()
        {
            // Only the low 16 bits of PmuId are compared, since (1 << 16) - 1 is 65535; a PmuId of
            // 65541 is therefore matched as device 5.
            IQueryable<AnalysisRule> flt = GetAllParentEntities().Where(
                rule =>
                    _devices.Contains(rule.LeftValue.PmuId & (1 << 16) - 1) &&
                    (rule.RightValue == null || _devices.Contains(rule.RightValue.PmuId & (1 << 16) - 1)));
            foreach (var o in flt)
                yield return o;
        }

        public IEnumerable<AnalysisRule> FindAllOnlineRules()
        {
            return GetFilteredEntities().Where(r => r.ShouldRunOnline && !r.IsHidden);
        }

        public IEnumerable<AnalysisRule> FindAllNonHiddenRules()
        {
            return GetFilteredEntities().Where(r => !r.IsHidden);
        }

        public IAnalysisRuleRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            // Wraps this repo as the parent of a new repo limited to the given devices.
            return new AnalysisRuleRepoFilteredByPmu(SessionWrapper, this, devices);
        }

        public IAnalysisRuleRepo GetNonHiddenRepo()
        {
            return new AnalysisRuleRepoFilteredByIsHidden(SessionWrapper, this);
        }

        public AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDef)
        {
            // Searches the parent's entities, so this repo's device filter does not apply here or
            // in the overload below.
            return GetAllParentEntities()
                .Where(r => r.LeftValue == valueDef && r.NativeAnalysisRuleType == nativeRuleType).FirstOrDefault();
        }

        public AnalysisRule FindRule(NativeAnalysisRuleType nativeRuleType, ValueDefinition valueDefL,
            ValueDefinition valueDefR)
        {
            return GetAllParentEntities().Where(r =>
                r.LeftValue == valueDefL && r.RightValue == valueDefR && r.NativeAnalysisRuleType == nativeRuleType)
                .FirstOrDefault();
        }
    }
}
