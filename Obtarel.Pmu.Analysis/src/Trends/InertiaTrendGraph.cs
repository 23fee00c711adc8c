/*
 * Builds trend graphs per power-line link rather than per PMU. Device ids arriving in the request
 * are treated as line ids and resolved to link records. For each link that overlaps the requested
 * time range, absolute quantities are read at the link's start PMU and relative quantities are
 * read against its secondary PMU. The results are renamed to the link name and sign-adjusted
 * according to the link's direction flags. Links that share a line id are joined end to end in
 * start-time order, with a NaN point inserted across large gaps. The aggregate and raw-value paths
 * follow the same steps with different channel types, and both iterate the PowerLines list that
 * ValidateParams fills.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class InertiaTrendGraph : TrendGraph
    {
        /// <summary>
        /// Hands InertiaValDefsProvider to the base class, so any value definition with a parent
        /// gets its reference PMU chosen per link. The optional generator provider and profiler are
        /// passed through unchanged.
        /// </summary>
        public InertiaTrendGraph(IRepoFactory repoFactory, ServerTrendSettings trendSett, TrendDataGeneratorProvider trendGenProvider = null,
           Func<string, IDisposable> profilerFn = null) : base(repoFactory, trendSett, trendGenProvider, new InertiaValDefsProvider(),  null, null, profilerFn)
        { 
        }
        /// <summary>
        /// Expands each input definition for every selected PMU. For definitions with a parent
        /// value, it also decides which PMU the parent is measured on.
        /// </summary>
        class InertiaValDefsProvider : IValueDefsProvider
        {
            public IEnumerable<ValueDefinition> CreateValueDefs(IRepoFactory repoFactory, IBasicGeneratorSettings settings, IEnumerable<ValueDefinition> defs)
            {
                // This is an iterator, so this link query runs only when the caller starts
                // enumerating the result.
                var lines = GetPmuLinksForPmuIds(repoFactory, settings.Pmus);
                var linesByPmuId = new Dictionary<int, CustomPmuLink>();
                // Links arrive ordered by TimeStarted and both ends of each link are mapped. When
                // a PMU belongs to several links, the most recently started link overwrites the
                // earlier entries.
                foreach (var line in lines)
                {
                    linesByPmuId[line.StartPmuId] = line;
                    linesByPmuId[line.EndPmuId] = line;
                }
                foreach (var pmu in settings.Pmus)
                {
                    foreach (var val in defs)
                    { 
                        // Null when the PMU is not an end of any link, in which case the settings'
                        // reference PMU is kept.
                        var line = linesByPmuId.GetOrDefault(pmu);
                        var valdef = DefaultValDefsProvider.GetValueDefForSettings(val, settings, pmu);
                        if (val.ParentValue != null)
                        {
                            var pmuId = settings.RefPmu;
                            if (line != null)
                            {
                                pmuId = line.SecondaryPmu;
                            }
                            // A zero id from either source, or a voltage-angle parent, falls back
                            // to the PMU itself. Example: PMU 7 on a link with SecondaryPmu 9 gets
                            // its parent on 9, but a voltage-angle parent stays on 7.
                            if (pmuId == 0 || val.ParentValue.Processing == AnalysisProcessing.VoltageAngle)
                            {
                                pmuId = pmu;
                            }
                            valdef.ParentValue = DefaultValDefsProvider.GetValueDefForSettings(val.ParentValue, settings, pmuId);
                        }
                        // Output is PMU-major: every input definition for the first PMU, then
                        // every input definition for the next PMU.
                        yield return valdef;
                    }
                }
            }
        }
        /// <summary>
        /// Used only to record the channel lists when links sharing a line id cannot be merged.
        /// </summary>
        static ILog Log = LogManager.GetLogger(typeof(InertiaTrendGraph));

        /// <summary>
        /// Filled by the first ValidateParams call and reused by later calls on this instance,
        /// whatever devices those later calls pass.
        /// </summary>
        private List<CustomPmuLink> _powerlines;

        public override string ValidateParams(TrendGraph.RequestParams reqParams, IUserRestrictions restrict, Func<TrendGraph.RequestParams, IEnumerable<ValueDefinition>> customCreateDefs = null)
        {
            // At this point the incoming devices are line ids, and they are resolved to link
            // records ordered by start time.
            _powerlines = _powerlines ?? GetPmuLinksForIds(_repoFactory, reqParams.devices);            
            reqParams.PowerLines.AddRange(_powerlines);
            // After this line the devices are PMU ids: each link's start and end PMU,
            // deduplicated, so base validation checks PMUs rather than lines. Example: links 3→4
            // and 4→5 give devices 3, 4, 5.
            reqParams.devices = _powerlines.SelectMany(l => new[] { l.StartPmuId, l.EndPmuId }).Distinct().ToArray();
            return base.ValidateParams(reqParams, restrict);
        }

        /// <summary>
        /// Returns powerlines sorted by time started starting from lineids
        /// </summary>
        private static List<CustomPmuLink> GetPmuLinksForIds(IRepoFactory repoFactory, IEnumerable<int> lineids)
        {
            var powerlines = new List<CustomPmuLink>();
            // Duplicate ids are dropped. An empty id list returns an empty list without opening a
            // session.
            var lineIds = lineids.Distinct().ToList();
            if (lineIds.Count > 0)
            {
                using (var session = repoFactory.OpenSession())
                {
                    // Matches on LineId, so every link record sharing a requested line id is
                    // returned. Ordering by TimeStarted lets later grouping append them oldest
                    // first.
                    var lines = session.GetRepo<ICustomPmuLinkRepo>().FindAll()
                        .Where(line => lineIds.Any(id => line.LineId == id)).OrderBy(line => line.TimeStarted).ToList();
                    powerlines.AddRange(lines);
                }
            }
            return powerlines;
        }
        /// <summary>
        /// Same as GetPmuLinksForIds but selects links that have a requested PMU at either end. Its
        /// only caller is the value-definition provider.
        /// </summary>
        private static List<CustomPmuLink> GetPmuLinksForPmuIds(IRepoFactory repoFactory, IEnumerable<int> pmus)
        {
            var powerlines = new List<CustomPmuLink>();
            var pmuIds = pmus.Distinct().ToList();
            if (pmuIds.Count > 0)
            {
                using (var session = repoFactory.OpenSession())
                {
                    var lines = session.GetRepo<ICustomPmuLinkRepo>().FindAll()
                        .Where(line => pmuIds.Any(id => line.StartPmuId == id || line.EndPmuId == id)).OrderBy(line => line.TimeStarted).ToList();
                    powerlines.AddRange(lines);
                }
            }
            return powerlines;
        }

        private static Func<ValueDefinition, string> CreatePowerLineNameProvider(TrendGraph.RequestParams reqParams)
        {
            // Graph names come from each definition's CustomName, which
            // SetValDefPowerlineDescription sets to the link name during post-processing.
            return v => v.CustomName;
        }

        protected override GraphResults GetAggregateGraphsFull(TrendGraph.RequestParams reqParams, Func<bool> cancelRequested)
        {
            using (_profilerFn("GetAggregateGraphsFull"))
            {
                // The out value is the sum of per-link cache percentages, each already weighted by
                // definition share and time share.
                var aggrchannels = GetAggregateChannels(reqParams, cancelRequested, out var percentFromCacheSum);
                var nameProvider = CreatePowerLineNameProvider(reqParams);

                // Averages over distinct line ids, so a line split into two half-range links
                // counts once. Example: two segments each fully cached contribute 50 + 50 for one
                // id, giving 100.
                percentFromCacheSum = percentFromCacheSum / reqParams.PowerLines.Select(p => p.LineId).Distinct().Count();
                return TransformAggregatesToGraphs(reqParams, new CachedResults(aggrchannels, percentFromCacheSum), nameProvider);
            }
        }
        private List<AggregateChannel> GetAggregateChannels(TrendGraph.RequestParams reqParams, Func<bool> cancelRequested, out float percentFromCacheSum)
        {
            var powerlineChannels = new Dictionary<int, List<AggregateChannel>>();
            // Definitions with a parent, except LocalAngle ones, are relative and need a second
            // PMU. All others are absolute and are read from a single PMU.
            var relative = reqParams.RequestedDefinitions.Where(IsDefRelative).ToList();
            var absolute = reqParams.RequestedDefinitions.Where(IsDefAbsolute).ToList();

            // Maps each symbol-phase key to its position in the request; when keys repeat, the
            // last index wins. The map restores request order at the end.
            var definitionOrderMap = new Dictionary<string, int>();
            foreach(var def in reqParams.RequestedDefinitions.Select((def, idx) => new { def, idx }))
            {
                definitionOrderMap[def.def.GetSymbolPhase()] = def.idx;
            }
            percentFromCacheSum = 0;
            // When filled by ValidateParams, PowerLines is in TimeStarted order, so links sharing
            // a line id arrive oldest first and merge chronologically.
            foreach (var powerline in reqParams.PowerLines)
            {
                var chans = new List<AggregateChannel>();
                var powerlineReqParams = reqParams;
                // A link whose valid range does not meet the requested range contributes nothing.
                var range = powerline.ValidRange.IntersectWith(reqParams.timeRange);
                if (range == null) continue;
                float coef = 1;
                // Only a partially overlapping link gets its own copy of the parameters, so the
                // shared reqParams keeps its range. coef is the link's fraction of the requested
                // span: request 0–100 with overlap 20–70 gives 0.5, while a zero-length overlap
                // keeps 1.
                if (!range.Equals(reqParams.timeRange))
                {
                    powerlineReqParams = powerlineReqParams.DeepCopy();
                    powerlineReqParams.timeRange = range;
                    if (range.End > range.Start)
                    {
                        coef = (float)(range.End - range.Start) / (float)(reqParams.timeRange.End - reqParams.timeRange.Start);
                    }
                }

                if (absolute.Count > 0)
                {
                    // The absolute query names only the start PMU, and the filter below keeps only
                    // channels whose definition is on that PMU.
                    var curReqParams = GetReqParamsForAbsoluteQuantity(powerlineReqParams, absolute, powerline);
                    var aggrchannels = GetAggregateValues(curReqParams, cancelRequested);
                    var channels = aggrchannels.Channels.Where(s => s.ValueDefinition.PmuId == powerline.StartPmuId).ToList();

                    PostProcessAbsoluteChannels(channels, powerline, powerlineReqParams);
                    chans.AddRange(channels);
                    // Weights the cache percentage by this batch's share of all requested
                    // definitions and by coef. Example: 80 with 3 of 4 definitions absolute and
                    // coef 0.5 adds 80/4*3*0.5 = 30.
                    percentFromCacheSum += aggrchannels.PercentLoadedFromCache / powerlineReqParams.RequestedDefinitions.Count * absolute.Count * coef;
                }
                if (relative.Count > 0)
                {
                    var curReqParams = GetReqParamsForRelativeQuantity(powerlineReqParams, relative, powerline);
                    var aggrchannels = GetAggregateValues(curReqParams, cancelRequested);
                    // The relative query covers both ends of the link, but only channels on the
                    // primary PMU are kept.
                    var channels = aggrchannels.Channels.Where(s => s.ValueDefinition.PmuId == powerline.PrimaryPmu).ToList();

                    PostProcessRelativeChannels(channels, powerline, powerlineReqParams);
                    chans.AddRange(channels);
                    percentFromCacheSum += aggrchannels.PercentLoadedFromCache / powerlineReqParams.RequestedDefinitions.Count * relative.Count * coef;
                }

                // Must follow both batches, because a repeated line id is merged position by
                // position with the absolute channels first.
                GroupByPowerline(powerline, powerlineChannels, chans);
            }

            // Channels are first concatenated by ascending line id, then stably reordered by
            // request position, so channels of the same definition stay in line-id order. A key
            // missing from the map sorts as 1000, after every position of a shorter request.
            var chanlist = powerlineChannels.OrderBy(x=>x.Key).SelectMany(x=>x.Value).ToList().OrderBy(ch => {
                return definitionOrderMap.GetOrDefault(ch.ValueDefinition.GetSymbolPhase(), 1000);
                }).ToList();
            return chanlist;
        }
        /// <summary>
        /// Appends a later link's aggregate channel onto an earlier one and keeps the earlier
        /// channel's definition.
        /// </summary>
        private AggregateChannel Merge(AggregateChannel left, AggregateChannel right)
        {
            // If either side is empty the other side is returned as it is, with no gap marker
            // added.
            if (left.Values.Length == 0)
            {
                return right;
            }
            if (right.Values.Length == 0)
            {
                return left;
            }
            var values = new List<WeightedTimestampedAggregateValues>(left.Values);
            // Gap detection needs two points to measure the sampling step.
            if (values.Count >= 2)
            {
                var dif = values.Last().Timestamp - values[values.Count - 2].Timestamp;
                // If the step exceeds one second of ticks and the next segment starts more than
                // one step after the last point, an IsNaN point is inserted half a step later, so
                // the graph breaks instead of bridging the gap. Example: last points at 0 s and 10
                // s, right side starting at 25 s; since 25 > 20, a NaN point goes at 15 s.
                if (dif > TimeSpan.TicksPerSecond && right.Values[0].Timestamp > (values.Last().Timestamp + dif))
                {
                    values.Add(new WeightedTimestampedAggregateValues(values.Last().Timestamp + dif / 2, 
                        AggregateCacheFlags.IsNaN, values.Last().Gps, Double.NaN, Double.NaN, Double.NaN));
                }
            }
            values.AddRange(right.Values);
            return new AggregateChannel(values.AsIndexable(), left.ValueDefinition);
        }

        /// <summary>
        /// Stores the first channel list seen for a line id. A later list for the same id is merged
        /// into it index by index, so both links must yield their channels in the same order.
        /// </summary>
        private void GroupByPowerline(CustomPmuLink powerline, Dictionary<int, List<AggregateChannel>> channels, List<AggregateChannel> chans)
        {
            var exchns = channels.GetOrDefault(powerline.LineId);
            if (exchns == null)
            {
                channels[powerline.LineId] = chans;
                return;
            }
            // Unequal channel counts cannot be paired, so both sets are logged and the exception
            // propagates out of channel gathering.
            if (exchns.Count != chans.Count)
            {
                Log.Warn("Cannot merge powerline channels!\r\nPrevious powerline channels: " + exchns.Select(c => c.ValueDefinition.ToString() + "(" + c.ValueDefinition.GetSymbolPhase() + ")").StringJoin(",") + "Next powerline channels: " + chans.Select(c => c.ValueDefinition.ToString() + "(" + c.ValueDefinition.GetSymbolPhase() + ")").StringJoin(","));
                throw new InvalidOperationException("Cannot merge two powerlines - number of channels does not match!");
            }
            for (int i = 0; i < exchns.Count; i++)
            {
                exchns[i] = Merge(exchns[i], chans[i]);
            }
        }

        /// <summary>
        /// Absolute quantities are read from the start PMU alone, with the angle reference set to
        /// InvalidAngle and no reference device.
        /// </summary>
        private static RequestParams GetReqParamsForAbsoluteQuantity(RequestParams reqParams, List<ValueDefinition> absoluteDefs, CustomPmuLink powerline)
        {
            // Working on a deep copy leaves the per-link parameters intact for the relative batch
            // built from the same object.
            var curReqParams = reqParams.DeepCopy();
            curReqParams.RequestedDefinitions.Clear();
            curReqParams.RequestedDefinitions.AddRange(absoluteDefs);
            curReqParams.devices = new[] { powerline.StartPmuId };
            curReqParams.CurrentAngleRef = CurrentAngleRef.InvalidAngle;
            curReqParams.refdev = 0;
            return curReqParams;
        }

        /// <summary>
        /// Relative quantities need both ends: the end and start PMUs are requested, the secondary
        /// PMU is the reference device and angles are relative to it.
        /// </summary>
        private static RequestParams GetReqParamsForRelativeQuantity(RequestParams reqParams, List<ValueDefinition> relativeDefs, CustomPmuLink powerline)
        {
            var curReqParams = reqParams.DeepCopy();
            curReqParams.RequestedDefinitions.Clear();
            curReqParams.RequestedDefinitions.AddRange(relativeDefs);
            curReqParams.CurrentAngleRef = CurrentAngleRef.Relative;
            curReqParams.devices = new[] { powerline.EndPmuId, powerline.StartPmuId };
            curReqParams.refdev = powerline.SecondaryPmu;
            // The copy's DefinitionsToInvert is rebuilt from the relative definitions of this
            // batch.
            ConfigureInvertedChannels(relativeDefs, powerline, curReqParams);
            return curReqParams;
        }

        /// <summary>
        /// Labels every channel with the link name, then flips the sign of active and reactive
        /// power unless the link is flagged InvertDirection.
        /// </summary>
        private static void PostProcessAbsoluteChannels(List<AggregateChannel> chans, CustomPmuLink line, RequestParams p)
        {
            for (int i = 0; i < chans.Count; i++)
            {
                // SetValDefPowerlineDescription renames a clone, so the channel's original
                // definition object keeps its name.
                chans[i] = new AggregateChannel(chans[i].Values, SetValDefPowerlineDescription(chans[i].ValueDefinition, line));
            }
            if (!line.InvertDirection)
            {
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.Quantity == QuantityType.Active || chan.ValueDefinition.Quantity == QuantityType.Reactive)
                    {
                        // Each aggregate point keeps its timestamp, flags and GPS value while all
                        // three statistics are negated.
                        chans[i] = new AggregateChannel(chan.Values.SelectProjected(vals => new WeightedTimestampedAggregateValues(vals.Timestamp, vals.Flags, vals.Gps,
                            -vals.Max, -vals.Avg, -vals.Min)),
                            chan.ValueDefinition);
                    }
                }
            }
        }

        private static ValueDefinition SetValDefPowerlineDescription(ValueDefinition valdef, CustomPmuLink line)
        {
            valdef = valdef.Clone();
            valdef.CustomName = line.Name;
            return valdef;
        }

        /// <summary>
        /// Raw-value counterpart of the aggregate overload above, negating each single value
        /// instead of the three statistics.
        /// </summary>
        private static void PostProcessAbsoluteChannels(List<MultipleChannelCalculator.SingleChannelMeasurement> chans, CustomPmuLink line, RequestParams reqParams)
        {
            for (int i = 0; i < chans.Count; i++)
            {
                chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(
                    SetValDefPowerlineDescription(chans[i].ValueDefinition, line), chans[i].Values);
            }
            if (!line.InvertDirection)
            {
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.Quantity == QuantityType.Active || chan.ValueDefinition.Quantity == QuantityType.Reactive)
                    {
                        chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(chan.ValueDefinition,
                            chan.Values.SelectProjected(vals => new TimestampedValue(vals.Timestamp, -vals.Value)));
                    }
                }
            }
        }
        
        /// <summary>
        /// Renames each channel to the link, then applies the end-current and direction rules for
        /// relative channels.
        /// </summary>
        private static void PostProcessRelativeChannels(List<AggregateChannel> chans, CustomPmuLink line, RequestParams p)
        {
            for (int i = 0; i < chans.Count; i++)
            {
                chans[i] = new AggregateChannel(chans[i].Values, SetValDefPowerlineDescription(chans[i].ValueDefinition, line));
            }
            // With the end current marked invalid, angle channels and passthrough active or
            // reactive channels become all-NaN points flagged IsInvalid, and other channels keep
            // their values. The sign flip is then skipped even without InvertDirection.
            if (line.EndCurrentInvalid)
            {
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.Quantity == QuantityType.Angle ||
                        ((chan.ValueDefinition.Quantity == QuantityType.Active || chan.ValueDefinition.Quantity == QuantityType.Reactive) &&
                        chan.ValueDefinition.Processing == AnalysisProcessing.Passthrough))
                    {
                        chans[i] = new AggregateChannel(chan.Values.SelectProjected(vals => new WeightedTimestampedAggregateValues(vals.Timestamp, AggregateCacheFlags.IsInvalid,
                            vals.Gps, Double.NaN, Double.NaN, Double.NaN)), chan.ValueDefinition);
                    }
                }
            }
            else if (!line.InvertDirection)
            {
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.Quantity == QuantityType.Active || chan.ValueDefinition.Quantity == QuantityType.Reactive)
                    {
                        chans[i] = new AggregateChannel(chan.Values.SelectProjected(vals => new WeightedTimestampedAggregateValues(vals.Timestamp, vals.Flags, vals.Gps,
                            -vals.Max, -vals.Avg, -vals.Min)), chan.ValueDefinition);
                    }
                }
            }
            // Runs independently of the branch above: on inverted links, channels labelled with
            // any PMU other than the start PMU are relabelled to it, with their values untouched.
            if (line.InvertDirection)
            {
                //swichted channels only change pmu -> case 1n voltages!
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.PmuId != line.StartPmuId)
                    {
                        chans[i] = new AggregateChannel(chan.Values, chan.ValueDefinition.ChangePmuId(line.StartPmuId));
                    }
                }
            }
        }

        /// <summary>
        /// Raw-value counterpart of the aggregate overload above. Invalidated points carry only a
        /// NaN value because TimestampedValue has no flags.
        /// </summary>
        private static void PostProcessRelativeChannels(List<MultipleChannelCalculator.SingleChannelMeasurement> chans, CustomPmuLink line, RequestParams reqParams)
        {
            for (int i = 0; i < chans.Count; i++)
            {
                chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(
                    SetValDefPowerlineDescription(chans[i].ValueDefinition, line), chans[i].Values);
            }
            if (line.EndCurrentInvalid)
            {
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.Quantity == QuantityType.Angle ||
                        ((chan.ValueDefinition.Quantity == QuantityType.Active || chan.ValueDefinition.Quantity == QuantityType.Reactive) 
                        && chan.ValueDefinition.Processing == AnalysisProcessing.Passthrough))
                    {
                        chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(chan.ValueDefinition, 
                            chan.Values.SelectProjected(vals => new TimestampedValue(vals.Timestamp, Double.NaN)));
                    }
                }
            }
            else if (!line.InvertDirection)
            {
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.Quantity == QuantityType.Active || chan.ValueDefinition.Quantity == QuantityType.Reactive)
                    {
                        chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(chan.ValueDefinition,
                            chan.Values.SelectProjected(vals => new TimestampedValue(vals.Timestamp, -vals.Value)));
                    }
                }
            }
            if (line.InvertDirection)
            {
                //swichted channels only change pmu -> case 1n voltages!
                for (int i = 0; i < chans.Count; i++)
                {
                    var chan = chans[i];
                    if (chan.ValueDefinition.PmuId != line.StartPmuId)
                    {
                        chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(chan.ValueDefinition.ChangePmuId(line.StartPmuId), chan.Values);
                    }
                }
            }
        }

        private static void ConfigureInvertedChannels(List<ValueDefinition> defs, CustomPmuLink powerline, RequestParams p)
        {
            // Clears the existing entries before refilling, so only this batch's active and
            // reactive definitions are listed.
            p.DefinitionsToInvert.Clear();
            var set = new HashSet<ValueDefinition>();
            // Each active or reactive definition is moved to the end PMU with its parent removed.
            // The HashSet drops duplicates as judged by ValueDefinition equality.
            set.AddRange(defs.Where(a=> a.Quantity == QuantityType.Active || a.Quantity == QuantityType.Reactive).Select(v =>
            { 
                var def = v.ChangePmuId(powerline.EndPmuId);
                def.ParentValue = null;
                return def;
            }));
            p.DefinitionsToInvert.AddRange(set);
        }

        static bool IsDefRelative(ValueDefinition valdef)
        {
            // LocalAngle definitions with a parent are read like absolute ones, from the start PMU
            // alone.
            return valdef.ParentValue != null && valdef.Processing != AnalysisProcessing.LocalAngle;
        }
        static bool IsDefAbsolute(ValueDefinition valdef)
        {
            return !IsDefRelative(valdef);
        }

        /// <summary>
        /// Raw-value path, which runs the same per-link steps as the aggregate path but without
        /// cache statistics.
        /// </summary>
        protected override List<Graph> GetActualGraphs(TrendGraph.RequestParams reqParams)
        {
            var chans = GetValues(reqParams);
            var nameProvider = CreatePowerLineNameProvider(reqParams);

            return TransformFlattenedArraysToGraphs(reqParams, chans, nameProvider);
        }
        /// <summary>
        /// Mirrors GetAggregateChannels for flattened single values. There is no coef weighting
        /// here because no cache percentage is computed.
        /// </summary>
        private List<MultipleChannelCalculator.SingleChannelMeasurement> GetValues(RequestParams reqParams)
        {
            var powerlineChannels = new Dictionary<int, List<MultipleChannelCalculator.SingleChannelMeasurement>>();
            var relative = reqParams.RequestedDefinitions.Where(IsDefRelative).ToList();
            var absolute = reqParams.RequestedDefinitions.Where(IsDefAbsolute).ToList();

            var definitionOrderMap = new Dictionary<string, int>();
            foreach(var def in reqParams.RequestedDefinitions.Select((def, idx) => new { def, idx }))
            {
                definitionOrderMap[def.def.GetSymbolPhase()] = def.idx;
            }
            foreach (var powerline in reqParams.PowerLines)
            {
                var chans = new List<MultipleChannelCalculator.SingleChannelMeasurement>();
                var powerlineReqParams = reqParams;
                var range = powerline.ValidRange.IntersectWith(reqParams.timeRange);
                if (range == null) continue;
                // As in the aggregate path, only a partially overlapping link gets a narrowed copy
                // of the parameters.
                if (!range.Equals(reqParams.timeRange))
                {
                    powerlineReqParams = powerlineReqParams.DeepCopy();
                    powerlineReqParams.timeRange = range;
                }

                if (absolute.Count > 0)
                {
                    var curReqParams = GetReqParamsForAbsoluteQuantity(powerlineReqParams, absolute, powerline);
                    // FlattenResults turns the calculator output into one measurement per channel
                    // before the filter keeps only channels on the start PMU.
                    var channels = MultipleChannelCalculator.FlattenResults(GetActualValues(curReqParams))
                        .Where(s=>s.ValueDefinition.PmuId == powerline.StartPmuId).ToList();
                    PostProcessAbsoluteChannels(channels, powerline, powerlineReqParams);
                    chans.AddRange(channels);
                }
                if (relative.Count > 0)
                {
                    var curReqParams = GetReqParamsForRelativeQuantity(powerlineReqParams, relative, powerline);
                    // Only the primary PMU's channels survive, as in the aggregate path.
                    var channels = MultipleChannelCalculator.FlattenResults(GetActualValues(curReqParams))
                        .Where(s=>s.ValueDefinition.PmuId == powerline.PrimaryPmu).ToList();
                    PostProcessRelativeChannels(channels, powerline, powerlineReqParams);
                    chans.AddRange(channels);
                }

                GroupByPowerline(powerline, powerlineChannels, chans);
            }

            // Orders by line id, then stably by request position; a key missing from the map sorts
            // as 1000.
            var chanlist = powerlineChannels.OrderBy(x => x.Key).SelectMany(x => x.Value).ToList().OrderBy(ch => {
                return definitionOrderMap.GetOrDefault(ch.ValueDefinition.GetSymbolPhase(), 1000);
                }).ToList();
            return chanlist;

        }

        /// <summary>
        /// Same pairing rule as the aggregate overload: a repeated line id must yield the same
        /// number of channels in the same order, or the request throws.
        /// </summary>
        private void GroupByPowerline(CustomPmuLink powerline, Dictionary<int, List<MultipleChannelCalculator.SingleChannelMeasurement>> channels,
            List<MultipleChannelCalculator.SingleChannelMeasurement> chans)
        {
            var exchns = channels.GetOrDefault(powerline.LineId);
            if (exchns == null)
            {
                channels[powerline.LineId] = chans;
                return;
            }
            if (exchns.Count != chans.Count)
            {
                Log.Warn("Cannot merge powerline channels!\r\nPrevious powerline channels: " + exchns.Select(c => c.ValueDefinition.ToString() + "(" + c.ValueDefinition.GetSymbolPhase() + ")").StringJoin(",") + "Next powerline channels: " + chans.Select(c => c.ValueDefinition.ToString() + "(" + c.ValueDefinition.GetSymbolPhase() + ")").StringJoin(","));
                throw new InvalidOperationException("Cannot merge two powerlines - number of channels does not match!");
            }
            for (int i = 0; i < exchns.Count; i++)
            {
                exchns[i] = Merge(exchns[i], chans[i]);
            }
        }

        /// <summary>
        /// Raw-value version of the aggregate Merge. The gap marker here is a plain NaN value, with
        /// the same one-second and one-step thresholds.
        /// </summary>
        private MultipleChannelCalculator.SingleChannelMeasurement Merge(MultipleChannelCalculator.SingleChannelMeasurement left, 
            MultipleChannelCalculator.SingleChannelMeasurement right)
        {
            if (left.Values.Length == 0)
            {
                return right;
            }
            if (right.Values.Length == 0)
            {
                return left;
            }
            var values = new List<TimestampedValue>(left.Values);
            if (values.Count >= 2)
            {
                var dif = values.Last().Timestamp - values[values.Count - 2].Timestamp;
                if (dif > TimeSpan.TicksPerSecond)
                {
                    if (right.Values[0].Timestamp > values.Last().Timestamp  + dif)
                    {
                        values.Add(new TimestampedValue(values.Last().Timestamp + dif / 2, Double.NaN));
                    }
                }
            }
            values.AddRange(right.Values);
            // Like the aggregate version, the result keeps the left side's definition.
            return new MultipleChannelCalculator.SingleChannelMeasurement(left.ValueDefinition, values.AsIndexable());
        }
    }
}
