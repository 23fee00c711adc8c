/*
 * Narrows a parent event repository by start time. RangeEventRepo filters to a DateTime range and
 * MinTimeEventRepo to a lower bound, both comparing TimeStarted with tick counts.
 */
using System;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Collections;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class RangeEventRepo : FilteredEventRepo
    {
        private readonly Range<Int64> _range;

        public RangeEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, Range<DateTime> range)
            : base(sessionWrapper, parent)
        {
            // The DateTime bounds are converted to ticks once, at construction.
            _range = range.Project(d => d.Ticks);
        }
        protected override IQueryable<Event> GetFilteredEntities()
        {
            var q = GetAllParentEntities();
            // A start bound at or before the year 2000 leaves the lower side open; otherwise the
            // start is inclusive.
            if (_range.Start > new DateTime(2000, 1, 1).Ticks)
            {
                q = q.Where(e => e.TimeStarted >= _range.Start);
            }
            // An end bound at or after the year 2500 leaves the upper side open; otherwise the end
            // is exclusive.
            if (_range.End < new DateTime(2500, 1, 1).Ticks)
            {
                q = q.Where(e => e.TimeStarted < _range.End);
            }
            return q;
        }
    }

    internal class MinTimeEventRepo : FilteredEventRepo
    {
        private readonly Int64 _startTime;

        public MinTimeEventRepo(NhSessionWrapper sessionWrapper, IEventRepo parent, DateTime startTime)
            : base(sessionWrapper, parent)
        {
            _startTime = startTime.Ticks;
        }
        protected override IQueryable<Event> GetFilteredEntities()
        {
            // Keeps events that start at or after the given time.
            return GetAllParentEntities().Where(e => e.TimeStarted >= _startTime);
        }
    }
}
