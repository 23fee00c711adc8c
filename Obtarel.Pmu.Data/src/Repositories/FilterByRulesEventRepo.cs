/*
 * Narrows a parent event repository, through FilteredEventRepo, to the events whose analysis rule
 * id is in a fixed list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class FilterByRulesEventRepo : FilteredEventRepo
    {
        private readonly List<Int64> _rules;

        public FilterByRulesEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, IEnumerable<Int64> rules)
            : base(sessionWrapper, parent)
        {
            // The rules are copied once here, so later changes to the caller's sequence do not
            // alter the filter.
            _rules = rules.ToList();
        }
        protected override IQueryable<Event> GetFilteredEntities()
        {
            // An empty list yields no events at all, rather than leaving the parent unfiltered.
            if (_rules.Count == 0)
            {
                return Enumerable.Empty<Event>().AsQueryable();
            }
            // A single rule becomes a plain equality test on a local copy of its id; two or more
            // rules use a list Contains.
            if (_rules.Count == 1)
            {
                long id = _rules[0];
                return GetAllParentEntities().Where(e => e.AnalysisRule.Id == id);
            }
            return GetAllParentEntities().Where(e => _rules.Contains(e.AnalysisRule.Id));
        }
    }
}
