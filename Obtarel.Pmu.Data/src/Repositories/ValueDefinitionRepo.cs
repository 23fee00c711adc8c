/*
 * Queries value definitions, either over all rows or restricted to a set of devices.
 * GetRepoForDevices returns a ValueDefinitionRepoFilteredByPmu whose base query comes from its
 * parent repo, so the device filter is applied on top of whatever the parent already filters. Both
 * classes expose the same lookups and differ only in the query they start from.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class ValueDefinitionRepo : BaseRepo<ValueDefinition>, IValueDefinitionRepo
    {
        public ValueDefinitionRepo(NhSessionWrapper sessionWrapper) : base(sessionWrapper)
        {
        }

        public IValueDefinitionRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            return new ValueDefinitionRepoFilteredByPmu(SessionWrapper, this, devices);
        }

        public IEnumerable<ValueDefinition> FindDerivedDefinitions(ValueDefinition def)
        {
            // Yields lazily, so the query runs only when the caller enumerates the result.
            foreach (var v in Session.Query<ValueDefinition>().Where(v => v.ParentValue == def))
            { yield return v; }
        }

        public IEnumerable<ValueDefinition> FindByProperties(int pmuId, QuantityType? qty = null, AnalysisVectorType? vect = null, AnalysisProperty? property = null, AnalysisProcessing? processing = null, int? phaseNumber = null)
        {
            // Each non-null argument adds one more condition, and enum arguments are compared as
            // integers; ToList runs the query before returning.
            var entities = Session.Query<ValueDefinition>().Where(v => v.PmuId == pmuId);
            if (qty != null) entities = entities.Where(v => (int)v.Quantity == (int)qty);
            if (vect != null) entities = entities.Where(v => (int)v.VectorType == (int)vect);
            if (property != null) entities = entities.Where(v => (int)v.Property == (int)property);
            if (processing != null) entities = entities.Where(v => (int)v.Processing == (int)processing);
            if (phaseNumber != null) entities = entities.Where(v => v.PhaseNumber == phaseNumber);
            return entities.ToList();
        }
    }

    internal class ValueDefinitionRepoFilteredByPmu : FilteredRepo<ValueDefinition>, IValueDefinitionRepo
    {
        /// <summary>
        /// Device ids that the filter matches against the low 16 bits of each PmuId.
        /// </summary>
        private readonly IEnumerable<int> _devices;
        public IEnumerable<int> UserDevices => _devices;

        public ValueDefinitionRepoFilteredByPmu(NhSessionWrapper sessionWrapper, IValueDefinitionRepo parent, IEnumerable<int> devs) : base(sessionWrapper, parent)
        {
            _devices = devs;
        }

        protected override IQueryable<ValueDefinition> GetFilteredEntities()
        {
            // Masks PmuId with 0xFFFF before the lookup, so a PmuId of 0x20007 matches device 7.
            return GetAllParentEntities().Where(v => _devices.Contains(v.PmuId & 0xFFFF));
        }

        /// <summary>
        /// Passing this as the parent stacks the filters, so the new repo returns only definitions
        /// that pass both device sets.
        /// </summary>
        public IValueDefinitionRepo GetRepoForDevices(IEnumerable<int> devices)
        {
            return new ValueDefinitionRepoFilteredByPmu(SessionWrapper, this, devices);
        }

        /// <summary>
        /// Same lookup as in the unfiltered repo, but limited to definitions that pass the device
        /// filter.
        /// </summary>
        public IEnumerable<ValueDefinition> FindDerivedDefinitions(ValueDefinition def)
        {
            foreach (var v in GetFilteredEntities().Where(v => v.ParentValue == def))
            { yield return v; }
        }

        public IEnumerable<ValueDefinition> FindByProperties(int pmuId, QuantityType? qty = null, AnalysisVectorType? vect = null, AnalysisProperty? property = null, AnalysisProcessing? processing = null, int? phaseNumber = null)
        {
            // Starts from the filtered query, so a pmuId outside the device set yields an empty
            // list.
            var entities = GetFilteredEntities().Where(v => v.PmuId == pmuId);
            if (qty != null) entities = entities.Where(v => (int)v.Quantity == (int)qty);
            if (vect != null) entities = entities.Where(v => (int)v.VectorType == (int)vect);
            if (property != null) entities = entities.Where(v => (int)v.Property == (int)property);
            if (processing != null) entities = entities.Where(v => (int)v.Processing == (int)processing);
            if (phaseNumber != null) entities = entities.Where(v => v.PhaseNumber == phaseNumber);
            return entities.ToList();
        }
    }
}
