/*
 * Groups events whose start times fall close together and pages those groups for a set of devices.
 * CreateOrUpdateEventGroup looks for groups whose start span lies within ten seconds of the
 * event's start. If none is found it creates one; if several are found it folds them into the
 * first. It then widens that group's first start, last start and duration to cover the event.
 * GetPageSortedForDevices runs two raw SQL commands on the session's MySQL connection, a count and
 * a dense-ranked page of ids, then loads those groups through the session. IsReadyToSend compares
 * an event's duration with thresholds from EventGroupingOpts.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System;
    using System.Collections.Generic;
    using MySqlConnector;
    using System.Linq;

    using log4net;

    using NHibernate.Linq;

    using Obtarel.Extensions;
    using Obtarel.Pmu.Entities;
    using Obtarel.Pmu.Entities.RepoInterfaces;

    using Obtarel.Collections;

    internal class EventGroupRepo : BaseRepo<EventGroup>, IEventGroupRepo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (EventGroupRepo));

        public EventGroupRepo(NhSessionWrapper wrapper)
                : base(wrapper)
        {
        }

        /// <summary>
        /// Matches groups whose span of start times overlaps the event time plus or minus the
        /// tolerance. For an event at T with a 10 s tolerance, a group with FirstTimeStarted T+5s
        /// and LastTimeStarted T+20s matches. A group whose last start is T-11s does not. Group
        /// durations play no part.
        /// </summary>
        public IList<EventGroup> FindByStartTimeRange(long evtTimestamp, long ticksTolerance)
        {
            var maxStartTicks = evtTimestamp + ticksTolerance;
            var minEndTicks = evtTimestamp - ticksTolerance;

            return this.Session.Query<EventGroup>()
    .Where(e => e.FirstTimeStarted <= maxStartTicks && e.LastTimeStarted >= minEndTicks).ToList();
        }

        public IEnumerable<EventGroup> FindGroupsWithoutNotificationSent(long olderThanTimestamp)
        {
            // The timestamp bound is strict, so a group created exactly at olderThanTimestamp is
            // left out.
            return this.Session.Query<EventGroup>().Where(e => !e.NotificationSent && e.TimeCreated < olderThanTimestamp).ToList();
        }

        /// <summary>
        /// start is a zero-based offset and count the page size. The total counts distinct groups
        /// with at least one event from the listed devices that pass the same filters as the page.
        /// </summary>
        public ResultPage<EventGroup> GetPageSortedForDevices(IList<int> devices, Range<DateTime> allowedRange, int start, int count, string property, bool descending, EventGroupingOpts opts = null)
        {
            // Returns before any SQL runs, which also keeps an empty device list out of the IN
            // clause.
            if (count == 0 || devices.Count == 0)
            {
                return ResultPage<EventGroup>.Empty; ;
            }

            if (!IsValidSortProperty(property))
            {
                throw new ArgumentException("sorting can only be done on Id or FirstTimeStarted columns", "property");
            }

            // The raw commands need the session's connection to be a MySqlConnection.
            var sconn = this.Session.NhSession.Connection as MySqlConnection;

            int totalCount;
            using (var cmd = sconn.CreateCommand())
            {
                // MySqlCommand timeouts are in seconds, so each command may run up to twenty
                // minutes.
                cmd.CommandTimeout = 1200;
                cmd.CommandText = @"SELECT COUNT(DISTINCT eg.Id)
                    FROM `EventGroup` eg
		              INNER JOIN Event e ON e.EventGroup_id = eg.Id
		              WHERE e.PmuId in (@pmu_list) @hidden_filter @gpsevt_filter @min_time_filter".RemoveDuplicateWhiteSpace();

                // The count and the page get identical filters, so the total matches the set the
                // page is cut from.
                this.FilterHiddenIfNeeded(cmd, opts);
                this.FilterGpsEvtsIfNeeded(cmd, opts);
                this.FilterByTimeIfNeeded(cmd, allowedRange);
                AddParametersWithValues(cmd, "@pmu_list", devices);

                // COUNT comes back as a 64-bit value; Convert.ToInt32 narrows it for ResultPage.
                totalCount = Convert.ToInt32(cmd.ExecuteScalar());
            }

            int startRow = start + 1;
            // End is exclusive: start 0 and count 20 select ranks 1 to 20 under the RowNum <
            // @endRow test, since dense ranks begin at 1.
            int endRow = start + count + 1;
            var groupIds = new List<long>();

            using (MySqlCommand cmd = sconn.CreateCommand())
            {
                cmd.CommandTimeout = 1200;
                // The join yields one row per event, so a group appears several times. DENSE_RANK
                // gives those rows the same rank without leaving gaps, and DISTINCT then keeps one
                // row per group. Sorting by Id gives each group its own rank. Sorting by
                // FirstTimeStarted lets groups with equal starts share a rank, so such a page can
                // hold more than count ids.
                cmd.CommandText = @"SELECT Id
                    FROM ( SELECT DISTINCT eg.Id, DENSE_RANK() OVER ( ORDER BY eg.@sort_property @descending ) AS RowNum
		                   FROM `EventGroup` eg
		                     INNER JOIN Event e ON e.EventGroup_id = eg.Id
    	                     WHERE e.PmuId in (@pmu_list) @hidden_filter @gpsevt_filter @min_time_filter
                         ) AS RowConstrainedResult
                    WHERE RowNum >= @startRow
                     AND  RowNum < @endRow"
                            .RemoveDuplicateWhiteSpace()
                            .Replace("@sort_property", property)
                            .Replace("@descending", descending ? "DESC" : "");

                this.FilterHiddenIfNeeded(cmd, opts);
                this.FilterGpsEvtsIfNeeded(cmd, opts);
                this.FilterByTimeIfNeeded(cmd, allowedRange);
                AddParametersWithValues(cmd, "@pmu_list", devices);
                // The row bounds are real parameters, while the filters above are spliced into the
                // SQL text.
                cmd.Parameters.AddWithValue("@startRow", startRow);
                cmd.Parameters.AddWithValue("@endRow", endRow);

                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        groupIds.Add(rdr.GetInt64(0));
                    }
                }
            }

            // Loading by an id list does not keep the SQL order, so the groups are sorted again by
            // the same property and direction.
            var evGroupsUnsorted = this.Session.Query<EventGroup>().Where(eg => groupIds.Contains(eg.Id));
            var evGroupsSorted = evGroupsUnsorted.OrderBy(property, descending);

            return new ResultPage<EventGroup>(evGroupsSorted, totalCount);
        }

        /// <summary>
        /// Bounds the group's FirstTimeStarted to the range, start inclusive and end exclusive,
        /// comparing DateTime ticks with the stored values. A start at or before the lower cutoff,
        /// or an end at or after the upper cutoff, counts as open and adds no condition. A null
        /// range adds nothing. The placeholder is always replaced, so no token is left in the SQL.
        /// </summary>
        private void FilterByTimeIfNeeded(MySqlCommand cmd, Range<DateTime> allowedRange)
        {
            string minTimeFilter = "";
            if (allowedRange != null)
            {
                if (allowedRange.Start > new DateTime(2000, 1, 1))
                {
                    minTimeFilter = " AND eg.FirstTimeStarted >= " + allowedRange.Start.Ticks;
                }

                if (allowedRange.End < new DateTime(2500, 1, 1))
                {
                    minTimeFilter += " AND eg.FirstTimeStarted < " + allowedRange.End.Ticks;
                }
            }
            cmd.CommandText = cmd.CommandText.Replace("@min_time_filter", minTimeFilter);
        }

        private void FilterHiddenIfNeeded(MySqlCommand cmd, EventGroupingOpts opts)
        {
            // Hidden groups are left out unless opts is given with IncludeHidden set; a null opts
            // also leaves them out.
            cmd.CommandText = cmd.CommandText.Replace("@hidden_filter", (opts?.IncludeHidden ?? false) ? "" : " AND eg.Hide = 0");
        }

        /// <summary>
        /// ExcludeGpsEvents is checked first, so it wins when both flags are set. With
        /// OnlyGpsEvents, code 17 is always kept. Codes 8 and 16 are kept while still running (null
        /// duration) or once they last at least the latency or GPS threshold respectively. The
        /// thresholds are formatted into the SQL text.
        /// </summary>
        private void FilterGpsEvtsIfNeeded(MySqlCommand cmd, EventGroupingOpts opts)
        {
            if (opts != null)
            {
                if (opts.ExcludeGpsEvents)
                {
                    cmd.CommandText = cmd.CommandText.Replace("@gpsevt_filter", " AND (NOT e.Quantity IN (8,16,17))");
                    return;
                }

                if (opts.OnlyGpsEvents)
                {
                    long latencyThreshold = opts.LatencyThreshold;
                    long gpsThreshold = opts.GpsThreshold;

                    cmd.CommandText = cmd.CommandText.Replace("@gpsevt_filter", " AND ((e.Quantity = 17) " +
                                                                                $" OR   (e.Quantity = 8  AND ((e.Duration IS NULL) OR (e.Duration >= cast({latencyThreshold} AS bigint)))) " +
                                                                                $" OR   (e.Quantity = 16 AND ((e.Duration IS NULL) OR (e.Duration >= cast({gpsThreshold} AS bigint)))))");
                    return;
                }
            }

            // Null opts, or neither flag set, leaves the filter empty.
            cmd.CommandText = cmd.CommandText.Replace("@gpsevt_filter", "");
        }

        private static void AddParametersWithValues<T>(MySqlCommand cmd, string parameterName, IList<T> values)
        {
            var names = new List<string>();
            for (var i = 0; i < values.Count; i++)
            {
                var name = "@param" + i;
                cmd.Parameters.AddWithValue(name, values[i]);
                names.Add(name);
            }

            cmd.CommandText = cmd.CommandText.Replace(parameterName, names.StringJoin(","));
        }

        
        /// <summary>
        /// Guards the text insertion of the sort column and the in-memory re-sort; any other name
        /// raises ArgumentException.
        /// </summary>
        private static bool IsValidSortProperty(string property)
        {
            return property == "Id" || property == "FirstTimeStarted";
        }

        private static IEnumerable<int> EnumerateDevicesInAnalysisRule(AnalysisRule rule)
        {
            if (rule.LeftValue != null)
            {
                yield return rule.LeftValue.PmuId;
            }

            if (rule.RightValue != null)
            {
                if (rule.LeftValue == null || rule.LeftValue.PmuId != rule.RightValue.PmuId)
                {
                    yield return rule.RightValue.PmuId;
                }
            }
        }
        /// <summary>
        /// evt.TimeStarted must have a value, since .Value is read at once.
        /// </summary>
        public EventGroup CreateOrUpdateEventGroup(Event evt)
        {
            long evtTimestamp = evt.TimeStarted.Value;

            var eventRepo = SessionWrapper.GetRepo<IEventRepo>();

            // Ten seconds is 100,000,000 ticks; this tolerance decides which groups count as
            // neighbours.
            long gapInTicks = 10 * TimeSpan.TicksPerSecond;
            IList<EventGroup> candidates = FindByStartTimeRange(evtTimestamp, gapInTicks);

            // The first candidate, in the order the query returned them, survives and receives the
            // event.
            EventGroup grp = candidates.FirstOrDefault();

            if (grp == null)
            {
                grp = new EventGroup
                {
                    FirstTimeStarted = evt.TimeStarted.Value,
                    LastTimeStarted = evt.TimeStarted.Value,
                    Duration = evt.Duration,
                    Hide = evt.Hide,
                };
                this.Save(grp);
                Log.Info($"New event group #{grp.Id} created for event #{evt.Id}");
            }
            else
            {
                // In this case we need to merge several groups.!!!
                if (candidates.Count > 1)
                {
                    // Failures while merging are logged and swallowed, so the event is still
                    // linked to grp below.
                    try
                    {
                        Log.Info("Must merge multiple groups: " + candidates.Select(g => g.Id).StringJoin(","));
                        var events = eventRepo.GetEventsFromGroups(candidates).ToList();
                        Log.Info("eventRepo.GetEventsFromGroups returned events: " + events.Select(g => g.Id).StringJoin(","));

                        // The survivor takes the earliest first start and latest last start over
                        // all candidates.
                        grp.FirstTimeStarted = candidates.Min(g => g.FirstTimeStarted);
                        grp.LastTimeStarted = candidates.Max(g => g.LastTimeStarted);

                        // Starts from the survivor's own end, or null when it has no duration.
                        long? latestEventTimeEnd = grp.Duration == null ? null : grp.FirstTimeStarted + grp.Duration;

                        foreach (Event e in events)
                        {
                            if (e.EventGroup != null && e.EventGroup != grp)
                            {
                                Log.Info($" - event {e.Id} will be moved from {e.EventGroup.Id} to {grp.Id}");
                            }
                            else
                            {
                                Log.Info($" - event {e.Id} is already in group {grp.Id}");
                            }

                            e.EventGroup = grp;

                            // Keeps the latest end seen so far. With the end at 500, an event
                            // starting at 300 lasting 250 moves it to 550, while one ending at 450
                            // leaves it. Events without a duration are moved but do not change it.
                            if (e.Duration != null)
                            {
                                if (latestEventTimeEnd != null && !((e.TimeStarted + e.Duration) > latestEventTimeEnd))
                                    continue;

                                latestEventTimeEnd = e.TimeStarted + e.Duration;
                            }
                        }
                        if (latestEventTimeEnd != null)
                        {
                            // The duration is measured from the merged first start, so it reaches
                            // the latest event end.
                            grp.Duration = latestEventTimeEnd.Value - grp.FirstTimeStarted;
                            Log.Info($" - group duration changed to {grp.Duration}, time started = {grp.FirstTimeStarted}, time ended = {latestEventTimeEnd}");
                        }

                        this.Update(grp);
                        Log.Info("Updating events...");
                        eventRepo.UpdateMultiple(events);

                        Log.Info($" - group {grp} is the merged one");
                        // Every candidate except the first is deleted once its events point at
                        // grp.
                        foreach (var grpDelete in candidates.Skip(1))
                        {
                            Log.Info($" - deleting group {grpDelete}");
                            this.Delete(grpDelete);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }

                bool changed = false;
                // The group end is taken before the start can move, so a changed start keeps the
                // same end unless the event end is later.
                long? groupTimeEnd = grp.Duration == null ? null : grp.FirstTimeStarted + grp.Duration;

                // A null group end makes the lifted subtraction give a null duration. Example:
                // first start 100 with duration 50 ends at 150. An event starting at 80 moves the
                // first start to 80 and the duration to 70, keeping the end at 150.
                if (grp.FirstTimeStarted > evt.TimeStarted)
                {
                    grp.FirstTimeStarted = evt.TimeStarted.Value;
                    grp.Duration = groupTimeEnd - grp.FirstTimeStarted;
                    changed = true;
                }

                if (grp.LastTimeStarted < evt.TimeStarted)
                {
                    grp.LastTimeStarted = evt.TimeStarted.Value;
                    changed = true;
                }

                if (evt.TimeEnded != null)
                {
                    // The group is stretched only when the event ends later than the group does,
                    // or when the group has no known end.
                    if (groupTimeEnd == null || (groupTimeEnd < evt.TimeEnded))
                    {
                        grp.Duration = evt.TimeEnded - grp.FirstTimeStarted;
                        Log.Info($"Current event ended: group duration changed to {grp.Duration}, time started = {grp.FirstTimeStarted}, time ended = {evt.TimeEnded}");
                        changed = true;
                    }
                }

                if (changed)
                {
                    this.Update(grp);
                }

                Log.Info($"Event #{evt.Id} was added to the existing group #{grp.Id}");
            }

            // An event joining a hidden group is hidden as well. An Id of 0 means the event is not
            // stored yet, so it is not updated here.
            if (evt.EventGroup != grp)
            {
                evt.EventGroup = grp;

                if (grp.Hide)
                {
                    evt.Hide = true;
                    Log.Error($"Event #{evt.Id} was added to the existing HIDDEN group #{grp.Id}");
                }

                if (evt.Id != 0)
                {
                    eventRepo.Update(evt);
                }
            }

            return grp;
        }

        /// <summary>
        /// The three answers of IsReadyToSend: wait, notify, or drop the notification.
        /// </summary>
        public enum EventDurationState
        {
            NotLongEnough,
            MustSend,
            MustNotSend,
        }

        public static EventDurationState IsReadyToSend(Event evt)
        {
            return IsReadyToSend(evt, EventGroupingOpts.Default);
        }

        /// <summary>
        /// Only the two quantity types checked below are held back; any other quantity is sent at
        /// once. A finished event is compared by its duration. A running one is compared by the
        /// time elapsed since its start, taken from TimeProvider. Thresholds are compared with tick
        /// counts. Example: a 30 s threshold with an event running for 20 s gives NotLongEnough; at
        /// 30 s it gives MustSend.
        /// </summary>
        public static EventDurationState IsReadyToSend(Event evt, EventGroupingOpts opts)
        {
            var utcNowTicks = TimeProvider.UtcNow.Ticks;

            // A null opts falls back to the defaults, the same ones the one-argument overload
            // passes.
            opts = opts ?? EventGroupingOpts.Default;

            switch (evt.Quantity)
            {
                case QuantityType.FastExtremaOrGpsLatency:
                    if (evt.Duration != null)
                    {
                        return evt.Duration < opts.LatencyThreshold ? EventDurationState.MustNotSend : EventDurationState.MustSend;
                    }
                    else
                    {
                        var minTime = opts.LatencyThreshold;
                        // A null TimeStarted makes timeDiff null, and the comparison is then
                        // false, giving NotLongEnough.
                        var timeDiff = (utcNowTicks - evt.TimeStarted);

                        return timeDiff >= minTime ? EventDurationState.MustSend : EventDurationState.NotLongEnough;
                    }

                case QuantityType.GpsQuality:
                    if (evt.Duration != null)
                    {
                        return evt.Duration < opts.GpsThreshold ? EventDurationState.MustNotSend : EventDurationState.MustSend;
                    }
                    else
                    {
                        var minTime = opts.GpsThreshold;
                        var timeDiff = (utcNowTicks - evt.TimeStarted);

                        return timeDiff >= minTime ? EventDurationState.MustSend : EventDurationState.NotLongEnough;
                    }

                default:
                    return EventDurationState.MustSend;
            }
        }
    }
}
