/*
 * Filtered mode-event queries by PMU, mode, quantity and time. SaveOrMerge uses FindMatchingEvents
 * to collect stored events of the same PMU, quantity and mode near the new event. It widens the
 * new event to cover them, deletes them and saves the merged event.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal abstract class FilteredModeEventRepo : FilteredRepo<ModeEvent>, IModeEventRepo
    {
        public FilteredModeEventRepo(NhSessionWrapper sessionWrapper, IModeEventRepo parent)
            : base(sessionWrapper, parent)
        {
        }

        public IModeEventRepo GetRepoForPmus(IList<int> devices)
        {
            return new PerPmuModeEventRepo(SessionWrapper, this, devices);
        }

        public IModeEventRepo GetRepoForModes(IList<int> modes)
        {
            // Wraps this instance, so the mode filter narrows the current one.
            return new PerModeNoModeEventRepo(SessionWrapper, this, modes);
        }
        
        public IModeEventRepo GetRepoForQuantities(IList<long> quantities)
        {
            return new PerQuantityModeEventRepo(SessionWrapper, this, quantities);
        }

        public IEnumerable<ModeEvent> FindMatchingEvents(int pmuId, long quantity, byte modeNo, Range<long> timerange)
        {
            // An overlap test with inclusive ends: an event matches if it starts by timerange.End
            // and ends no earlier than timerange.Start.
            return GetFilteredEntities()
                .Where(e => e.PmuId == pmuId &&
                            e.Quantity == quantity &&
                            e.ModeNo == modeNo &&
                            e.StartTimestamp <= timerange.End &&
                            e.EndTimestamp >= timerange.Start)
                .OrderBy(e => e.StartTimestamp);
        }

        public IEnumerable<ModeEvent> FindByTimeRange(Range<long> range)
        {
            var startTicks = range.Start;
            var endTicks = range.End;
            return GetFilteredEntities()
                .Where(e => e.StartTimestamp >= startTicks && e.StartTimestamp <= endTicks)
                .OrderBy(e => e.StartTimestamp);
        }

        public void SaveOrMerge(ModeEvent evt)
        {
            const int maxUnitsOfTimeDifferenceToExpand = 50000000; //5sec
            // The search window is the event's own span widened by the margin on both sides.
            // Events that only touch the widened window are merged too.
            var intersectingOrClose = FindMatchingEvents(evt.PmuId, evt.Quantity, evt.ModeNo, 
                Range.Create(evt.StartTimestamp - maxUnitsOfTimeDifferenceToExpand, evt.EndTimestamp + maxUnitsOfTimeDifferenceToExpand)).ToList();
            // Matches are keyed by Id, so an event added by several branches is deleted once.
            var toDelete = new HashSet<ModeEvent>(ProjectionEqualityComparer<ModeEvent>.Create(e => e.Id));
            foreach (var matchingItem in intersectingOrClose)
            {
                // An earlier start is taken while the original end is kept. Example: new event 10s
                // to 12s and stored event 8s to 10.5s give start 8s and duration 4s.
                if (matchingItem.StartTimestamp < evt.StartTimestamp)
                {
                    var originalEnd = evt.EndTimestamp;
                    evt.StartTimestamp = matchingItem.StartTimestamp;
                    evt.Duration = originalEnd - evt.StartTimestamp;
                    toDelete.Add(matchingItem);
                }

                if (matchingItem.EndTimestamp > evt.EndTimestamp)
                {
                    // A later end stretches the duration. Continuing the example, a stored event
                    // ending at 14s gives 14s minus 8s, which is 6s.
                    evt.Duration = matchingItem.EndTimestamp - evt.StartTimestamp;
                    toDelete.Add(matchingItem);
                }

                // Every matched event other than evt itself is removed, whether or not it changed
                // the bounds.
                if (matchingItem.Id != evt.Id)
                {
                    toDelete.Add(matchingItem);
                }
            }

            foreach (var eventToDelete in toDelete)
            {
                // Deletes run before the merged event is saved.
                Delete(eventToDelete);
            }

            Save(evt);
        }
    }
}
