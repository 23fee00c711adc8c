/*
 * Builds trend graphs for power lines, where each line links a left and a right PMU, on top of the
 * TrendGraph base. A request is first normalized so that C37PowerLines is filled and devices holds
 * the PMUs of those lines. The aggregate path and the raw-value path then both loop over the
 * lines, split the requested definitions into absolute ones (no ParentValue) and relative ones,
 * and send one tailored request per kind per line. Returned channels are tagged with the line id,
 * plus the line name for relative ones, joined in line-id order and reordered to follow the
 * requested definitions. Display names come from a fixed channel-name table with a symbol/phase
 * fallback, and LineValDefsProvider expands definitions per PMU, pointing relative parents at the
 * other end of the PMU's line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Analysis.Trends
{
    public class LineTrendGraph : TrendGraph
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LineTrendGraph));
        /// <summary>
        /// Built once for the type by CreateChNameMapping and only read afterwards, through
        /// CreateChannelNameProvider.
        /// </summary>
        private static readonly Dictionary<string, string> _chNamesMapping = CreateChNameMapping();

        /// <summary>
        /// Plugs in LineValDefsProvider as the definitions provider, so value definitions for this
        /// graph are expanded per PMU with line-aware parents; the optional arguments are passed
        /// through unchanged.
        /// </summary>
        public LineTrendGraph(
            IRepoFactory repoFactory,
            ServerTrendSettings trendSettings,
            TrendDataGeneratorProvider trendGenProvider = null,
            Func<string, IDisposable> profilerFn = null)
            : base(
                repoFactory,
                trendSettings,
                trendGenProvider,
                new LineValDefsProvider(),
                profilerFn: profilerFn)
        {
        }

        public override string ValidateParams(RequestParams reqParams, IUserRestrictions restrict, Func<RequestParams, IEnumerable<ValueDefinition>> customCreateDefs = null)
        {
            if (reqParams.C37PowerLines == null || reqParams.C37PowerLines.Count == 0)
            {
                var pmuLinks = GetPmuLinksForIds(_repoFactory, reqParams.devices);
                reqParams.C37PowerLines.AddRange(pmuLinks);
                // Zero ids are dropped, as elsewhere in this class for a line end without a PMU,
                // and Distinct keeps a PMU shared by two lines only once.
                reqParams.devices = pmuLinks.SelectMany(l => l.EnumeratePmus().Where(id => id != 0)).Distinct().ToArray();
            }
            return base.ValidateParams(reqParams, restrict);
        }

        /// <summary>
        /// Loads the power lines whose Id appears in lineids. Repeated ids collapse, ids with no
        /// matching line simply produce nothing, and an empty input returns an empty list without
        /// opening a session.
        /// </summary>
        private static List<C37powerLine> GetPmuLinksForIds(IRepoFactory repoFactory, IEnumerable<int> lineids)
        {
            var result = new List<C37powerLine>();
            var lineIds = lineids.Distinct().ToList();
            if (lineIds.Count > 0)
            {
                using (var session = repoFactory.OpenSession())
                {
                    // FindAll fetches every line, and the id filter then runs in memory with a
                    // linear Any per line.
                    var lines = session.GetRepo<IC37powerLineRepo>().FindAll().Where(
                        line => lineIds.Any(id => line.Id == id))
                        .ToList();
                    result.AddRange(lines);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds every power line that has any of the given PMUs at either end; LineValDefsProvider
        /// uses it to pair PMUs. It takes the same empty-input shortcut as GetPmuLinksForIds.
        /// </summary>
        private static List<C37powerLine> GetPmuLinksForPmuIds(IRepoFactory repoFactory, IEnumerable<int> pmus)
        {
            var result = new List<C37powerLine>();
            var pmuIds = pmus.Distinct().ToList();
            if (pmuIds.Count > 0)
            {
                using (var session = repoFactory.OpenSession())
                {
                    var lines = session.GetRepo<IC37powerLineRepo>().FindAll().Where(
                        line => pmuIds.Any(id => line.LeftPmuId == id || line.RightPmuId == id))
                        .ToList();

                    // Distinct keeps each matched line once in the result.
                    result.AddRange(lines.Distinct());
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the definition's CustomName, which SetValDefPowerlineDescription fills with the
        /// line name for relative channels; reqParams is not read.
        /// </summary>
        private static Func<ValueDefinition, string> CreatePowerLineNameProvider(RequestParams reqParams)
        {
            return v => v.CustomName;
        }

        /// <summary>
        /// Maps channel names, as produced by ValueDefNameHelper, to HTML display labels. Judging
        /// by the labels, the suffix picks the form: _abs labels carry no end subscript, _vadd and
        /// _vsub combine the B and A ends as a vector sum or difference, _sadd adds the two
        /// magnitudes, and _rel subtracts the two angles.
        /// </summary>
        private static Dictionary<string, string> CreateChNameMapping()
        {
            var dict = new Dictionary<string, string>
            {
                ["ipossymmag_abs"] = "|Isym+|", // Positive sequence current magnitude
                ["inegsymmag_abs"] = "|Isym-|", // Negative sequence current magnitude
                ["izerosymmag_abs"] = "|Isym0|", // Zero sequence current magnitude
                ["ipossymang_abs"] = "|φ(Isym+)|", // Positive sequence current angle
                ["inegsymang_abs"] = "|φ(Isym-)|", // Negative sequence current angle
                ["izerosymang_abs"] = "|φ(Isym0)|", // Zero sequence current angle

                ["ipossymmag_vadd"] = "|Isym+<sub>B</sub> + Isym+<sub>A</sub>|", // Positive sequence current magnitude
                ["inegsymmag_vadd"] = "|Isym-<sub>B</sub> + Isym-<sub>A</sub>|", // Negative sequence current magnitude
                ["izerosymmag_vadd"] = "|Isym0<sub>B</sub> + Isym0<sub>A</sub>|", // Zero sequence current magnitude
                ["i1mag_vadd"] = "|I1<sub>B</sub> + I1<sub>A</sub>|", // Positive sequence current magnitude
                ["i2mag_vadd"] = "|I2<sub>B</sub> + I2<sub>A</sub>|", // Negative sequence current magnitude
                ["i3mag_vadd"] = "|I3<sub>B</sub> + I3<sub>A</sub>|", // Zero sequence current magnitude

                ["ipossymang_vadd"] = "φ(Isym+<sub>B</sub> + Isym+<sub>A</sub>)", // Positive sequence current angle
                ["inegsymang_vadd"] = "φ(Isym-<sub>B</sub> + Isym-<sub>A</sub>)", // Negative sequence current angle
                ["izerosymang_vadd"] = "φ(Isym0<sub>B</sub> + Isym0<sub>A</sub>)", // Zero sequence current angle
                ["i1ang_vadd"] = "φ(I1<sub>B</sub> + I1<sub>A</sub>)", // Positive sequence current angle
                ["i2ang_vadd"] = "φ(I2<sub>B</sub> + I2<sub>A</sub>)", // Negative sequence current angle
                ["i3ang_vadd"] = "φ(I3<sub>B</sub> + I3<sub>A</sub>)", // Zero sequence current angle

                ["ipossymmag_sadd"] = "|Isym+<sub>B</sub>| + |Isym+<sub>A</sub>|", // Positive sequence current magnitude
                ["inegsymmag_sadd"] = "|Isym-<sub>B</sub>| + |Isym-<sub>A</sub>|", // Negative sequence current magnitude
                ["izerosymmag_sadd"] = "|Isym0<sub>B</sub>| + |Isym0<sub>A</sub>|", // Zero sequence current magnitude
                ["i1mag_sadd"] = "|I1<sub>B</sub>| + |I1<sub>A</sub>|", // Positive sequence current magnitude
                ["i2mag_sadd"] = "|I2<sub>B</sub>| + |I2<sub>A</sub>|", // Negative sequence current magnitude
                ["i3mag_sadd"] = "|I3<sub>B</sub>| + |I3<sub>A</sub>|", // Zero sequence current magnitude

                ["ipossymang_rel"] = "φ(Isym+<sub>B</sub>) - φ(Isym+<sub>A</sub>)", // Positive sequence current angle
                ["inegsymang_rel"] = "φ(Isym-<sub>B</sub>) - φ(Isym-<sub>A</sub>)", // Negative sequence current angle
                ["izerosymang_rel"] = "φ(Isym0<sub>B</sub>) - φ(Isym0<sub>A</sub>)", // Zero sequence current angle
                ["i1ang_rel"] = "φ(I1<sub>B</sub>) - φ(I1<sub>A</sub>)", // Positive sequence current angle
                ["i2ang_rel"] = "φ(I2<sub>B</sub>) - φ(I2<sub>A</sub>)", // Negative sequence current angle
                ["i3ang_rel"] = "φ(I3<sub>B</sub>) - φ(I3<sub>A</sub>)", // Zero sequence current angle

                ["upossymmag_vsub"] = "|Usym+<sub>B</sub> - Usym+<sub>A</sub>|", // Positive sequence current magnitude
                ["unegsymmag_vsub"] = "|Usym-<sub>B</sub> - Usym-<sub>A</sub>|", // Negative sequence current magnitude
                ["uzerosymmag_vsub"] = "|Usym0<sub>B</sub> - Usym0<sub>A</sub>|", // Zero sequence current magnitude
                ["u1mag_vsub"] = "|U1<sub>B</sub> - U1<sub>A</sub>|", // Positive sequence current magnitude
                ["u2mag_vsub"] = "|U2<sub>B</sub> - U2<sub>A</sub>|", // Negative sequence current magnitude
                ["u3mag_vsub"] = "|U3<sub>B</sub> - U3<sub>A</sub>|", // Zero sequence current magnitude

                ["upossymang_vsub"] = "φ(Usym+<sub>B</sub> - Usym+<sub>A</sub>)", // Positive sequence current angle
                ["unegsymang_vsub"] = "φ(Usym-<sub>B</sub> - Usym-<sub>A</sub>)", // Negative sequence current angle
                ["uzerosymang_vsub"] = "φ(Usym0<sub>B</sub> - Usym0<sub>A</sub>)", // Zero sequence current angle
                ["u1ang_vsub"] = "φ(U1<sub>B</sub> - U1<sub>A</sub>)", // Positive sequence current angle
                ["u2ang_vsub"] = "φ(U2<sub>B</sub> - U2<sub>A</sub>)", // Negative sequence current angle
                ["u3ang_vsub"] = "φ(U3<sub>B</sub> - U3<sub>A</sub>)" // Zero sequence current angle
            };
            return dict;
        }

        /// <summary>
        /// Looks the channel name up in the table and, when the lookup yields null, falls back to
        /// the definition's symbol/phase text, so unmapped channels still get a label. Example: a
        /// definition whose channel name is ipossymmag_vadd is shown as
        /// |Isym+&lt;sub&gt;B&lt;/sub&gt; + Isym+&lt;sub&gt;A&lt;/sub&gt;|.
        /// </summary>
        private static Func<ValueDefinition, string> CreateChannelNameProvider(RequestParams reqParams)
        {
            return v =>
            {
                var chName = ValueDefNameHelper.GetChannelNameFromDefinition(v);
                return _chNamesMapping.GetOrDefault(chName) ?? v.GetSymbolPhase();
            };
        }
        /// <summary>
        /// Gathers aggregates per line, then sets completion to the summed cache percentage divided
        /// by the number of distinct line ids. Example: two lines adding 80 and 40 to
        /// percentFromCacheSum give 120 / 2 = 60.
        /// </summary>
        protected override GraphResults GetAggregateGraphsFull(RequestParams reqParams, Func<bool> cancelRequested)
        {
            using (_profilerFn("GetAggregateGraphsFull"))
            {
                var aggregates = GetAggregateChannels(reqParams, cancelRequested,
                    out var percentFromCacheSum);

                var powerlineNameProvider = CreatePowerLineNameProvider(reqParams);
                var channelNameProvider = CreateChannelNameProvider(reqParams);
                var complete = percentFromCacheSum /
                               reqParams.C37PowerLines.Select(p => p.Id).Distinct().Count();

                return TransformAggregatesToGraphs(reqParams, new CachedResults(aggregates, complete)
                    , powerlineNameProvider, channelNameProvider
                );
            }
        }

        /// <summary>
        /// Runs up to two aggregate requests per power line, one for absolute and one for relative
        /// definitions, and returns every channel in one list. For each line, percentFromCacheSum
        /// adds each request's cache percentage weighted by that request's share of the requested
        /// definitions. Example: with 3 definitions, 2 absolute loaded 90% from cache and 1
        /// relative at 60%, the line adds 90/3*2 + 60/3*1 = 80.
        /// </summary>
        private List<AggregateChannel> GetAggregateChannels(RequestParams reqParams,
            Func<bool> cancelRequested,
            out float percentFromCacheSum)
        {
            var result = new Dictionary<long, List<AggregateChannel>>();
#pragma warning disable CA1309 //Use ordinal string comparison - no value, as string is invariant, but definitions use ToString() method, therefore changing the comparer would not have much effect
            var relativeDefs = reqParams.RequestedDefinitions.Where(IsDefRelative).ToList();
            var absoluteDefs = reqParams.RequestedDefinitions.Where(IsDefAbsolute).ToList();
#pragma warning restore CA1309
            // Maps each requested definition's symbol/phase text to its position for the final
            // sort; if two definitions share that text, the later index wins.
            var definitionOrderMap = new Dictionary<string, int>();
            foreach (var d in reqParams.RequestedDefinitions.Select((def, idx) => new { def, idx }))
            {
                definitionOrderMap[d.def.GetSymbolPhase()] = d.idx;
            }

            percentFromCacheSum = 0;

            // Each line gets its own pass. result is keyed by line Id, so a line listed twice
            // keeps only the channels of its last pass.
            foreach (var powerline in reqParams.C37PowerLines)
            {
                var powerlineChannels = new List<AggregateChannel>();
                // The per-kind request objects are made by DeepCopy inside the helpers, and all
                // edits go to those copies rather than to the caller's reqParams.
                var clonedRequestParams = reqParams;
                if (absoluteDefs.Count > 0)
                {
                    var absoluteQuantityParams = GetReqParamsForAbsoluteQuantity(clonedRequestParams, absoluteDefs, powerline);

                    var aggregatesAbs = GetAggregateValues(absoluteQuantityParams, cancelRequested);

                    var cleanedChannelsAbs = aggregatesAbs.Channels.ToList();

                    PostProcessAbsoluteChannels(cleanedChannelsAbs, powerline, clonedRequestParams);

                    powerlineChannels.AddRange(cleanedChannelsAbs);
                    percentFromCacheSum += aggregatesAbs.PercentLoadedFromCache / clonedRequestParams.RequestedDefinitions.Count * absoluteDefs.Count;
                }

                if (relativeDefs.Count > 0)
                {
                    var relativeQuantityParams = GetReqParamsForRelativeQuantity(clonedRequestParams, relativeDefs, powerline);

                    var aggregatesRelative = GetAggregateValues(relativeQuantityParams, cancelRequested);

                    // The relative request covers both PMUs, but only channels of the left PMU are
                    // kept; the right PMU is the refdev of that request.
                    var cleanedChannelsRelative = aggregatesRelative.Channels.Where(s => s.ValueDefinition.PmuId == powerline.LeftPmuId).ToList();

                    PostProcessRelativeChannels(cleanedChannelsRelative, powerline, clonedRequestParams);

                    powerlineChannels.AddRange(cleanedChannelsRelative);
                    percentFromCacheSum += aggregatesRelative.PercentLoadedFromCache / clonedRequestParams.RequestedDefinitions.Count * relativeDefs.Count;
                }

                result[powerline.Id] = powerlineChannels;
            }

            var aggregateChannels = result
                .OrderBy(x => x.Key)
                .SelectMany(x => x.Value)
                // Channels are sorted in the order of the requested definitions
                .OrderBy(ch => definitionOrderMap.GetOrDefault(ch.ValueDefinition.GetSymbolPhase(), 1000))
                .ToList();

            return aggregateChannels;
        }

        /// <summary>
        /// Absolute definitions are queried for both ends of the line, with a local-magnitude angle
        /// reference and no reference device. Zero ids are dropped, so a one-PMU line queries a
        /// single device.
        /// </summary>
        private static RequestParams GetReqParamsForAbsoluteQuantity(RequestParams reqParams, List<ValueDefinition> absoluteDefs, C37powerLine powerline)
        {
            var absoluteQuantityParams = reqParams.DeepCopy();
            absoluteQuantityParams.RequestedDefinitions.Clear();
            absoluteQuantityParams.RequestedDefinitions.AddRange(absoluteDefs);
            absoluteQuantityParams.devices = new[] { powerline.LeftPmuId, powerline.RightPmuId }.Where(i => i != 0).ToArray();
            absoluteQuantityParams.CurrentAngleRef = CurrentAngleRef.LocalMagnitude;
            absoluteQuantityParams.refdev = 0;
            return absoluteQuantityParams;
        }

        /// <summary>
        /// Relative definitions are queried with the right PMU listed first and set as refdev. If
        /// RightPmuId is 0, the device list holds only the left PMU and refdev is 0.
        /// </summary>
        private static RequestParams GetReqParamsForRelativeQuantity(RequestParams reqParams, List<ValueDefinition> relativeDefs, C37powerLine powerline)
        {
            var relativeQuantityParams = reqParams.DeepCopy();
            relativeQuantityParams.RequestedDefinitions.Clear();
            relativeQuantityParams.RequestedDefinitions.AddRange(relativeDefs);
            relativeQuantityParams.CurrentAngleRef = CurrentAngleRef.RemoteOrLocalAngle;
            relativeQuantityParams.devices = new[] { powerline.RightPmuId, powerline.LeftPmuId }.Where(i => i != 0).ToArray();
            relativeQuantityParams.refdev = powerline.RightPmuId;
            return relativeQuantityParams;
        }

        /// <summary>
        /// Replaces each channel with a new AggregateChannel that reuses the same values but
        /// carries a definition with the line id in CustomProps["lineid"]; p is not read.
        /// </summary>
        private static void PostProcessAbsoluteChannels(List<AggregateChannel> chans, C37powerLine line, RequestParams p)
        {
            for (var i = 0; i < chans.Count; i++)
            {
                chans[i] = new AggregateChannel(chans[i].Values, SetValDefLineId(chans[i].ValueDefinition, line));
            }
        }

        /// <summary>
        /// Writes to the Clone result, so each line's channels get their own lineid instead of
        /// changing the definition passed in.
        /// </summary>
        private static ValueDefinition SetValDefLineId(ValueDefinition valdef, C37powerLine line)
        {
            valdef = valdef.Clone();
            valdef.CustomProps["lineid"] = line.Id;
            return valdef;
        }

        /// <summary>
        /// Like SetValDefLineId, but it also sets CustomName to the line name, which
        /// CreatePowerLineNameProvider later returns as the caption.
        /// </summary>
        private static ValueDefinition SetValDefPowerlineDescription(ValueDefinition valdef, C37powerLine line)
        {
            valdef = valdef.Clone();
            valdef.CustomName = line.Name;
            valdef.CustomProps["lineid"] = line.Id;
            return valdef;
        }

        /// <summary>
        /// Raw-value counterpart of the AggregateChannel overload, used by GetValues; reqParams is
        /// not read.
        /// </summary>
        private static void PostProcessAbsoluteChannels(List<MultipleChannelCalculator.SingleChannelMeasurement> chans, C37powerLine line, RequestParams reqParams)
        {
            for (var i = 0; i < chans.Count; i++)
            {
                chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(SetValDefLineId(chans[i].ValueDefinition, line),
                    chans[i].Values);
            }
        }

        /// <summary>
        /// Relative channels also get the line name, so the power line name provider has a caption
        /// for them.
        /// </summary>
        private static void PostProcessRelativeChannels(List<AggregateChannel> chans, C37powerLine line, RequestParams p)
        {
            for (var i = 0; i < chans.Count; i++)
            {
                chans[i] = new AggregateChannel(chans[i].Values, SetValDefPowerlineDescription(chans[i].ValueDefinition, line));
            }
        }

        /// <summary>
        /// Raw-value counterpart of the AggregateChannel overload above, used by GetValues.
        /// </summary>
        private static void PostProcessRelativeChannels(List<MultipleChannelCalculator.SingleChannelMeasurement> chans, C37powerLine line, RequestParams reqParams)
        {
            for (var i = 0; i < chans.Count; i++)
            {
                chans[i] = new MultipleChannelCalculator.SingleChannelMeasurement(SetValDefPowerlineDescription(chans[i].ValueDefinition, line), chans[i].Values);
            }
        }

        /// <summary>
        /// A definition counts as relative exactly when it has a ParentValue. Together with
        /// IsDefAbsolute, this splits RequestedDefinitions into two lists with no overlap and no
        /// gaps.
        /// </summary>
        private static bool IsDefRelative(ValueDefinition valdef) => valdef.ParentValue != null;

        private static bool IsVoltageAngle(ValueDefinition valdef) =>
            valdef.Quantity == QuantityType.Voltage && valdef.Property == AnalysisProperty.Angle;

        private static bool IsDefAbsolute(ValueDefinition valdef) => !IsDefRelative(valdef);

        /// <summary>
        /// Raw-value path: it applies the same per-line split as the aggregate path, then passes
        /// the flattened channels to the base transform with the same two name providers.
        /// </summary>
        protected override List<Graph> GetActualGraphs(RequestParams reqParams)
        {
            var rawValues = GetValues(reqParams);

            var powerlineNameProvider = CreatePowerLineNameProvider(reqParams);
            var channelNameProvider = CreateChannelNameProvider(reqParams);
            return TransformFlattenedArraysToGraphs(reqParams, rawValues,
                powerlineNameProvider, channelNameProvider);
        }

        /// <summary>
        /// Mirrors GetAggregateChannels for unaggregated values. FlattenResults turns each
        /// request's result into a list of SingleChannelMeasurement, and the same line tagging,
        /// left-PMU filter for relative values and definition-order sort apply. No cache percentage
        /// is tracked here.
        /// </summary>
        private List<MultipleChannelCalculator.SingleChannelMeasurement> GetValues(RequestParams reqParams)
        {
            var result = new Dictionary<long, List<MultipleChannelCalculator.SingleChannelMeasurement>>();
#pragma warning disable CA1309 //Use ordinal string comparison - no value, as string is invariant, but definitions use ToString() method, therefore changing the comparer would not have much effect
            var relativeDefs = reqParams.RequestedDefinitions.Where(IsDefRelative).ToList();
            var absoluteDefs = reqParams.RequestedDefinitions.Where(IsDefAbsolute).ToList();
#pragma warning restore CA1309
            var definitionOrderMap = new Dictionary<string, int>();
            foreach (var d in reqParams.RequestedDefinitions.Select((def, idx) => new { def, idx }))
            {
                definitionOrderMap[d.def.GetSymbolPhase()] = d.idx;
            }

            foreach (var powerline in reqParams.C37PowerLines)
            {
                var powerlineChannels = new List<MultipleChannelCalculator.SingleChannelMeasurement>();
                var clonedRequestParams = reqParams;
                if (absoluteDefs.Count > 0)
                {
                    var absoluteQuantityParams = GetReqParamsForAbsoluteQuantity(clonedRequestParams, absoluteDefs, powerline);

                    var results = GetActualValues(absoluteQuantityParams);
                    var cleanedChannels = MultipleChannelCalculator.FlattenResults(results).ToList();

                    PostProcessAbsoluteChannels(cleanedChannels, powerline, clonedRequestParams);
                    powerlineChannels.AddRange(cleanedChannels);
                }

                if (relativeDefs.Count > 0)
                {
                    var relativeQuantityParams = GetReqParamsForRelativeQuantity(clonedRequestParams, relativeDefs, powerline);

                    var results = GetActualValues(relativeQuantityParams);
                    // Only the left PMU's measurements are kept, as in the aggregate path.
                    var cleanedChannels = MultipleChannelCalculator.FlattenResults(results)
                                                                   .Where(s => s.ValueDefinition.PmuId == powerline.LeftPmuId).ToList();

                    PostProcessRelativeChannels(cleanedChannels, powerline, clonedRequestParams);
                    powerlineChannels.AddRange(cleanedChannels);
                }

                result[powerline.Id] = powerlineChannels;
            }

            // Create flatten array and sort 
            var rawValues = result
                            .OrderBy(x => x.Key).SelectMany(x => x.Value)
                            // Channels are sorted in the order of the requested definitions
                            .OrderBy(ch => definitionOrderMap.GetOrDefault(ch.ValueDefinition.GetSymbolPhase(), 1000))
                            .ToList();
            return rawValues;
        }

        // Information, that is hardcoded:
        //  PMU names - usually two per powerline, but we can support powerline with one PMU
        //  Powerline - how to pair PMUs
        /// <summary>
        /// Default value, definitions, etc will be passed from frontend. We will not check how much pmus in powerlines we have
        /// </summary>
        private class LineValDefsProvider : IValueDefsProvider
        {
            /// <summary>
            /// Yields one definition for each pair of PMU and incoming definition, grouped by PMU
            /// in the order of settings.Pmus. Because it is an iterator, the line query runs only
            /// when enumeration starts. For a definition with a ParentValue, the parent is rebuilt
            /// for a reference PMU chosen below.
            /// </summary>
            public IEnumerable<ValueDefinition> CreateValueDefs(IRepoFactory repoFactory, IBasicGeneratorSettings settings, IEnumerable<ValueDefinition> defs)
            {
                var links = GetPmuLinksForPmuIds(repoFactory, settings.Pmus);

                // if PMUS are in different powerlines (one is inside multiple powerlines), we do not use such a PMU,
                // as we would not be able to create caption for it 
                var linesByPmuId = new Dictionary<int, C37powerLine>();
                // A PMU found on several lines ends up mapped to the last such line in links,
                // because later assignments overwrite earlier ones.
                foreach (C37powerLine link in links)
                {
                    linesByPmuId[link.LeftPmuId] = link;
                    linesByPmuId[link.RightPmuId] = link;
                }

                foreach (int pmu in settings.Pmus)
                {
                    foreach (ValueDefinition def in defs)
                    {
                        // line is null when the PMU is on no line that was found.
                        C37powerLine line = linesByPmuId.GetOrDefault(pmu);
                        ValueDefinition valdef = DefaultValDefsProvider.GetValueDefForSettings(def, settings, pmu);

                        // Magnitude, relative to Reference angle
                        // Magnitude, RemoteOrLocalAngle
                        // Or smth. else with a parent
                        if (def.ParentValue != null)
                        {
                            // The reference is the right end of the PMU's line if one exists,
                            // otherwise settings.RefPmu, and the PMU itself when that choice is 0
                            // or the parent is a Redistability value. Example: on a line with left
                            // 7 and right 9, PMU 7 gets a parent built for PMU 9, while PMU 9 gets
                            // one built for itself.
                            var refpmu = settings.RefPmu;
                            if (line != null) refpmu = line.RightPmuId;
                            if (refpmu == 0 || def.ParentValue.Processing == AnalysisProcessing.Redistability)
                                refpmu = pmu;
                            valdef.ParentValue = DefaultValDefsProvider.GetValueDefForSettings(def.ParentValue, settings,
                                refpmu);
                        }


                        // Only the parent is changed; the definition itself was already built for
                        // the current PMU by GetValueDefForSettings.
                        yield return valdef;
                    }
                }
            }
        }
    }
}
