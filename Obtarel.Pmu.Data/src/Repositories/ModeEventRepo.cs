/*
 * Stores and queries mode events, and merges an event with stored ones of the same PMU, quantity
 * and mode number when their time spans overlap or lie close together. SaveOrMerge gathers those
 * neighbours through FindMatchingEvents, stretches the incoming event to cover them, deletes them
 * and then saves the event. The GetRepoFor methods return filtered repositories that take this
 * instance as their parent and share its session wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Collections;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Extensions;
using NHibernate.Linq;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class ModeEventRepo : BaseRepo<ModeEvent>, IModeEventRepo
    {
        public ModeEventRepo(NhSessionWrapper sw)
            : base(sw)
        {
        }
        #region Implementation of IModeEventRepo
        public IEnumerable<ModeEvent> FindMatchingEvents(Int32 pmuId, Int64 quantity, Byte modeNo, Range<Int64> timerange)
        {
            Int64 startTicks = timerange.Start, endTicks = timerange.End;
            // An event matches when its span overlaps the range, with both ends inclusive: it
            // starts at or before the range end and ends at or after the range start. Results are
            // ordered by start timestamp, which SaveOrMerge depends on.
            return
                Session.Query<ModeEvent>().
                    Where(
                        e =>
                        e.PmuId == pmuId && e.Quantity == quantity && e.ModeNo == modeNo &&
                        e.StartTimestamp <= endTicks && e.EndTimestamp >= startTicks).OrderBy(e => e.StartTimestamp);
        }

        public IEnumerable<ModeEvent> FindByTimeRange(Range<Int64> range)
        {
            long startTicks = range.Start, endTicks = range.End;
            // Unlike FindMatchingEvents, only the start timestamp is tested, so an event that
            // begins before the range is left out even if it runs into it.
            return Session.Query<ModeEvent>().Where(e => e.StartTimestamp >= startTicks && e.StartTimestamp <= endTicks).OrderBy(e => e.StartTimestamp);
        }

        public IModeEventRepo GetRepoForPmus(IList<Int32> devices)
        {
            return new PerPmuModeEventRepo(SessionWrapper, this, devices);
        }

        public IModeEventRepo GetRepoForModes(IList<int> modes)
        {
            return new PerModeNoModeEventRepo(SessionWrapper, this, modes);
        }

        public IModeEventRepo GetRepoForQuantities(IList<Int64> quantities)
        {
            return new PerQuantityModeEventRepo(SessionWrapper, this, quantities);
        }




        public void SaveOrMerge(ModeEvent evt)
        {
            // The search window is widened by 50000000 on each side of the event, so stored events
            // that stop just short of it are merged too.
            List<ModeEvent> matches = FindMatchingEvents(evt.PmuId, evt.Quantity, evt.ModeNo,
                                                         Range.Create(evt.StartTimestamp - 50000000,
                                                                      evt.EndTimestamp + 50000000)).ToList();
            // The set compares by Id, so an event reached by more than one branch below is deleted
            // only once.
            HashSet<ModeEvent> toDelete =
                new HashSet<ModeEvent>(ProjectionEqualityComparer<ModeEvent>.Create(e => e.Id));
            foreach (ModeEvent t in matches)
            {
                // Matches come sorted by start, so the earliest start wins. When start moves,
                // Duration grows so the end is kept, and the end is recomputed below if a later
                // end is found. A stored match other than evt itself is absorbed.
                if (t.Id != evt.Id)
                    toDelete.Add(t);
                // Example: evt spans 100 to 200. A match from 80 to 150 moves the start to 80 with
                // Duration 120. A later match from 180 to 260 then sets Duration to 180, so evt
                // ends up spanning 80 to 260.
                if (t.StartTimestamp < evt.StartTimestamp)
                {
                    Int64 keptEnd = evt.EndTimestamp;
                    evt.StartTimestamp = t.StartTimestamp;
                    evt.Duration = keptEnd - evt.StartTimestamp;
                    // This also queues a stored copy that carries evt's own Id, which the Id check
                    // above skips.
                    toDelete.Add(t);
                }
                if (t.EndTimestamp > evt.EndTimestamp)
                {
                    evt.Duration = t.EndTimestamp - evt.StartTimestamp;
                    toDelete.Add(t);
                }
            }
            // Absorbed events are deleted before evt is saved with its widened span.
            foreach (ModeEvent t in toDelete)
            {
                Delete(t);
            }
            Save(evt);
        }
        #endregion
    }
}
