/*
 * Produces impedance XY graphs from per-device channel pairs, alongside timestamp channels that
 * give the time behind each plotted point. ValidateParams remembers the caller's restrictions and
 * custom definition factory, so that a later GetXyImpedanceGraphs on the same instance can
 * validate its own rebuilt request with them. GetXyImpedanceGraphs requests twelve fixed channels,
 * then hands off to the aggregate path (GetAvgXyGraphs) or the raw path (GetXyGraphs). Both paths
 * group measurements by device and pair them with GetListOfXyData. They then join each pair on X
 * to form points and emit a parallel timestamp channel in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Diagnostics.Contracts;
using System.Numerics;
using log4net;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.MathExt;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
	/// <summary>
	/// Keeps state between calls: the two fields below are written by ValidateParams and read later
	/// by GetXyImpedanceGraphs, so results depend on the most recent ValidateParams call on this
	/// instance.
	/// </summary>
	public class LineDistanceTrendGraph : LineTrendGraph
	{
		/// <summary>
		/// Restrictions from the last ValidateParams call; null until then, in which case
		/// GetXyImpedanceGraphs falls back to UserRestrictions.None().
		/// </summary>
		private IUserRestrictions _restrictions;
		/// <summary>
		/// Definition factory from the last ValidateParams call, passed on unchanged (possibly
		/// null) when the rebuilt request is validated.
		/// </summary>
		private Func<RequestParams, IEnumerable<ValueDefinition>> _customCreateDefs;

		public LineDistanceTrendGraph(IRepoFactory repoFactory, ServerTrendSettings trendSettings,
			TrendDataGeneratorProvider trendGenProvider = null,
			Func<string, IDisposable> profilerFn = null)
			: base(repoFactory, trendSettings, trendGenProvider, profilerFn)
		{
		}

		/// <summary>
		/// Records restrict and customCreateDefs before delegating, so a later GetXyImpedanceGraphs
		/// validates with the same settings; the result is whatever the base validation returns.
		/// </summary>
		public override string ValidateParams(
			RequestParams reqParams,
			IUserRestrictions restrict,
			Func<RequestParams, IEnumerable<ValueDefinition>> customCreateDefs = null)
		{
			_restrictions = restrict;
			_customCreateDefs = customCreateDefs;

			return base.ValidateParams(reqParams, restrict, customCreateDefs);
		}

		private static readonly log4net.ILog Log =
			log4net.LogManager.GetLogger(typeof(LineDistanceTrendGraph));

		public GraphResults GetXyImpedanceGraphs(RequestParams reqParams,
			Func<bool> cancelRequested)
		{
			var quantityNames = new List<string>();

			// Builds 3 × 2 × 2 = 12 channel names, e.g. i = 1 with "real" gives z1lppereal and
			// z1lpppreal.
			for (int i = 1; i <= 3; i++)
			{
				foreach (var keyName in new[] { "real", "imgn" })
				{
					quantityNames.Add($"z{i}lppe{keyName}");
					quantityNames.Add($"z{i}lppp{keyName}");
				}
			}
			// The rebuilt request sets pu to 0 and fullfps to 1, and keeps only the devices, time
			// window, gps, impedance window bounds and power lines from the caller.
			var newreqPars = new RequestParams
			{
				devices = reqParams.devices,
				channels = quantityNames.ToArray(),
				startTime = reqParams.startTime,
				endTime = reqParams.endTime,
				gps = reqParams.gps,
				zxf = reqParams.zxf,
				zxt = reqParams.zxt,
				zyf = reqParams.zyf,
				zyt = reqParams.zyt,
				pu = 0,
				fullfps = 1
			};
			// Power lines are added to the new request's own collection rather than assigned.
			newreqPars.C37PowerLines.AddRange(reqParams.C37PowerLines);

			// Validation runs on the rebuilt request, not the caller's; a non-null return is an
			// error message and is raised as InvalidOperationException.
			var retVal = base.ValidateParams(newreqPars, _restrictions ?? UserRestrictions.None(),
				_customCreateDefs);

			if (retVal != null)
				throw new InvalidOperationException(retVal);

			// The flag is read from the rebuilt request after validation and selects the aggregate
			// path over raw values.
			if (newreqPars.returnMinMaxAvg)
			{
				return GetAvgXyGraphs(newreqPars, cancelRequested);
			}

			return GetXyGraphs(newreqPars, cancelRequested);
		}

		/// <summary>
		/// For one device's measurements, picks the first channel matching each requested
		/// definition via GraphGroupingComparer, in request order, then groups them by quantity and
		/// phase number. Each group must hold exactly two channels, or an InvalidOperationException
		/// is thrown; each pair becomes one XyData.
		/// </summary>
		private List<XyData> GetListOfXyData(RequestParams reqParams,
			IGrouping<int, MultipleChannelCalculator.SingleChannelMeasurement> groupedByPmu)
		{
			int pmuId = groupedByPmu.Key;

			var qttyGrps = reqParams.RequestedDefinitions
				.Select(def => groupedByPmu.FirstOrDefault(ch => GraphGroupingComparer.Equals(ch.ValueDefinition, def)))
				.Select(ch => Tuple.Create(pmuId, ch.ValueDefinition, ch.Values.ToArray()))
				.ToList()
				.GroupBy(c => Tuple.Create(c.Item2.Quantity, c.Item2.PhaseNumber));

			List<XyData> xyDataList = new List<XyData>();

			foreach (var qttyGrp in qttyGrps)
			{
				// All members of a group share the Quantity key, so this stable sort keeps request
				// order: the earlier requested channel becomes the X item, the later one the Y
				// item.
				var @by = qttyGrp.OrderBy(g => g.Item2.Quantity).ToArray();

				if (@by.Length != 2)
					throw new InvalidOperationException("Expected a pair of chans at this point");

				xyDataList.Add(new XyData(pmuId, @by.Select(c => Tuple.Create(c.Item2, c.Item3))));
			}

			return xyDataList;
		}

		/// <summary>
		/// Same pairing as the overload above, for aggregate channels whose values come from
		/// ConvertToAvgMeasurements.
		/// </summary>
		private List<XyData> GetListOfXyData(RequestParams reqParams,
			IGrouping<int, AggregateChannel> groupedByPmu)
		{
			int pmuId = groupedByPmu.Key;

			var qttyGrps = reqParams.RequestedDefinitions
				.Select(def => groupedByPmu.FirstOrDefault(ch => GraphGroupingComparer.Equals(ch.ValueDefinition, def)))
				.Select(ch => ConvertToAvgMeasurements(pmuId, ch))
				.ToList()
				.GroupBy(c => Tuple.Create(c.Item2.Quantity, c.Item2.PhaseNumber));
			List<XyData> xyDataList = new List<XyData>();

			foreach (var qttyGrp in qttyGrps)
			{
				var @by = qttyGrp.OrderBy(g => g.Item2.Quantity).ToArray();

				if (@by.Length != 2)
					throw new InvalidOperationException("Expected a pair of chans at this point");

				xyDataList.Add(new XyData(pmuId, @by.Select(c => Tuple.Create(c.Item2, c.Item3))));
			}

			return xyDataList;
		}

		/// <summary>
		/// Aggregate path: reads aggregate values and builds one XY channel per pair plus a
		/// matching timestamp channel. It returns a single xy graph and a single timestamp graph,
		/// with the share of data loaded from cache.
		/// </summary>
		private GraphResults GetAvgXyGraphs(RequestParams reqParams, Func<bool> cancelRequested)
		{
			using (_profilerFn("GetAvgXyGraphs"))
			{
				var timeRange = reqParams.timeRange;

				var converter = new MeasToGraphConverter(null);
				string cachingKey = reqParams.GetCachingKey(false);
				Log.Info("XY caching key: " + cachingKey);
				// The caching key is only logged; GetAggregateValues receives the request itself.
				var cachedRes = GetAggregateValues(reqParams, cancelRequested);
				var measurements = cachedRes.Channels;
				List<Tuple<Channel, Range<double>, Range<double>>> dataForChans =
					new List<Tuple<Channel, Range<double>, Range<double>>>();
				List<Channel> aux = new List<Channel>();

				List<Channel> graphChannels;
				Range<double> totalRangeX, totalRangeY;
				Graph graph, tGraph;
				using (_profilerFn("Transforming"))
				{
					var valueDefs = _valueDefsProvider.CreateValueDefs(_repoFactory, reqParams, reqParams.RequestedDefinitions).ToList();
					var xyDataList = measurements.GroupBy(g => g.ValueDefinition.PmuId).Select(g => GetListOfXyData(reqParams, g)).ToList();
					foreach (var pmuXyData in xyDataList)
					{
						foreach (var xyData in pmuXyData)
						{
							// Builds a graph channel for each item of the pair; idx 0 is the X
							// item and idx 1 the Y item, which decides which bounds feed the
							// formatter.
							var pmuIds = xyData.Items.Select(
								(j, idx) =>
								{
									var def = j.First;

									var valuesForxyz = j.Second;

									UnitPrefixInfo unitPrefix = Units.None;

									RangeBasedFloatingPointFormatter measValuesFormat;

									// Only when all four bounds are set does the formatter get a
									// range, zxf..zxt for X and zyf..zyt for Y; otherwise it works
									// from the values alone.
									if (reqParams.zxf.HasValue && reqParams.zxt.HasValue &&
									    reqParams.zyf.HasValue && reqParams.zyt.HasValue)
									{
										double a = idx == 0 ? reqParams.zxf.Value : reqParams.zyf.Value;
										double b = idx == 0 ? reqParams.zxt.Value : reqParams.zyt.Value;
										measValuesFormat = GetFloatingPointFormatter(unitPrefix, valuesForxyz,
											Obtarel.Collections.Range.Create(a, b));
									}
									else
									{
										measValuesFormat = GetFloatingPointFormatter(unitPrefix, valuesForxyz);
									}


									// The data range spans all values before the bound filter
									// below, and later feeds the graph's axis totals.
									Range<double> dataRange = GetMinMaxRange(null, valuesForxyz);

									Channel measChannel = MeasToGraphConverter.GetChannel(_repoFactory, converter.GetChannel, def, unitPrefix, valuesForxyz,
										v => v.Value);
									// Marks the channel with the first aggregate abbreviation and
									// the request's window size; the XY and timestamp channels
									// copy these from the X item.
									measChannel.Aggr.Type = AggrAbbrevs[0];
									measChannel.Aggr.IntervalTicks = reqParams.aggregateWindowSize;
									measChannel.YAxis.Decimals = measValuesFormat.Decimals;

									return Tuple.Create(measChannel, dataRange);
								}).ToList();

							// The inner join keeps only X values present in both channels. Each
							// match yields (X / 1000, point of X-item Y and Y-item Y), sorted by
							// the scaled X, e.g. (2000, 3.5) and (2000, -1.2) give (2000 / 1000,
							// (3.5, -1.2)). An X repeated on both sides yields every combination.
							var sortedByT = pmuIds[0].First.Points
								.Join(pmuIds[1].First.Points, p1 => p1.X, p2 => p2.X, (p1, p2) => Tuple.Create(p1.X / 1000, new Point(p1.Y, p2.Y))).OrderBy(p => p.First).ToList();

							// Bounds are inclusive: with zxf = 0 and zxt = 10, a point with X 12
							// is dropped even if its Y lies within zyf..zyt.
							if (reqParams.zxf.HasValue && reqParams.zxt.HasValue &&
								reqParams.zyf.HasValue && reqParams.zyt.HasValue)
							{
								float xf = reqParams.zxf.Value;
								float xt = reqParams.zxt.Value;
								float yf = reqParams.zyf.Value;
								float yt = reqParams.zyt.Value;

								//filter points only within zx/y constrains
								sortedByT = sortedByT.Where(p => xf <= p.Second.X && p.Second.X <= xt && yf <= p.Second.Y && p.Second.Y <= yt).ToList();
							}

							// The XY channel uses the X item's Y axis as its X axis and the Y
							// item's Y axis as its Y axis.
							var channel = new Channel(pmuIds[0].First.Name + " - " + pmuIds[1].First.Name, sortedByT.Select(p => p.Second));
							channel.Id = pmuIds[0].First.Id;
							channel.Aggr.IntervalTicks = pmuIds[0].First.Aggr.IntervalTicks;
							channel.Aggr.Type = pmuIds[0].First.Aggr.Type;
							channel.XAxis.CopyFrom(pmuIds[0].First.YAxis);
							channel.YAxis.CopyFrom(pmuIds[1].First.YAxis);
							dataForChans.Add(Tuple.Create(channel, pmuIds[0].Second, pmuIds[1].Second));

							// The timestamp channel plots index against scaled X in the same order
							// as the XY points, so point i of one matches point i of the other;
							// its id is the XY id plus ".timestamp".
							var channel2 = new Channel(pmuIds[0].First.Name + " - " + pmuIds[1].First.Name, sortedByT.Select((p, idx) => new Point(idx, p.First)));
							channel2.Id = pmuIds[0].First.Id + ".timestamp";
							channel2.Aggr.IntervalTicks = pmuIds[0].First.Aggr.IntervalTicks;
							channel2.Aggr.Type = pmuIds[0].First.Aggr.Type;
							channel2.YAxis.ChName = "timestamp";
							channel2.YAxis.Symbol = "t";
							channel2.YAxis.Unit = "datetime";
							channel2.YAxis.Decimals = 0;
							channel2.YAxis.PmuId = pmuIds[0].First.YAxis.PmuId;
							aux.Add(channel2);
						}
					}
				}

				// Axis totals merge the per-channel data ranges of all pairs, across all devices,
				// into one xy graph.
				graphChannels = dataForChans.Select(g => g.Item1).ToList();
				totalRangeX = GetTotalRange(dataForChans.Select(g => g.Item2));
				totalRangeY = GetTotalRange(dataForChans.Select(g => g.Item3));

				graph = new Graph("xy", totalRangeX, totalRangeY, graphChannels);
				tGraph = new Graph("timestamp", aux);


				return new GraphResults()
				{
					Graphs = new List<Graph> { graph, tGraph },
					PercentFromCache = cachedRes.PercentLoadedFromCache
				};
			}
		}

		/// <summary>
		/// Raw-value path: like GetAvgXyGraphs but without aggregate settings or bound filtering.
		/// It returns one xy graph per quantity, with timestamps as Aux channels, and reports
		/// PercentFromCache as 0.
		/// </summary>
		private GraphResults GetXyGraphs(RequestParams reqParams, Func<bool> cancelRequested)
		{
			using (_profilerFn("GetXyGraphs"))
			{
				var timeRange = reqParams.timeRange;

				var converter = new MeasToGraphConverter(null);
				string cachingKey = reqParams.GetCachingKey(false);
				Log.Info("XY caching key: " + cachingKey);
				// Raw values are flattened before being grouped by device.
				var measurements = FlattenResults(GetActualValues(reqParams), reqParams);
				List<Tuple<Channel, Channel, Range<double>, Range<double>>> dataForChans =
					new List<Tuple<Channel, Channel, Range<double>, Range<double>>>();

				List<Graph> graphs;
				List<IChannel> auxChannels;

				using (_profilerFn("Transforming"))
				{
					var valueDefs = _valueDefsProvider.CreateValueDefs(_repoFactory, reqParams, reqParams.RequestedDefinitions).ToList();
					var xyDataList = measurements.GroupBy(g => g.ValueDefinition.PmuId).Select(g => GetListOfXyData(reqParams, g)).ToList();
					foreach (var pmuXyData in xyDataList)
					{
						foreach (var xyData in pmuXyData)
						{
							var pmuIds = xyData.Items.Select(
								(j, idx) =>
								{
									var def = j.First;

									var valuesForxyz = j.Second;

									UnitPrefixInfo unitPrefix = Units.None;

									RangeBasedFloatingPointFormatter measValuesFormat;

									// Same bound choice as the aggregate path; here the bounds
									// only shape the formatter and no points are filtered.
									if (reqParams.zxf.HasValue && reqParams.zxt.HasValue &&
									    reqParams.zyf.HasValue && reqParams.zyt.HasValue)
									{
										double a = idx == 0 ? reqParams.zxf.Value : reqParams.zyf.Value;
										double b = idx == 0 ? reqParams.zxt.Value : reqParams.zyt.Value;
										measValuesFormat = GetFloatingPointFormatter(unitPrefix, valuesForxyz,
											Obtarel.Collections.Range.Create(a, b));
									}
									else
									{
										measValuesFormat = GetFloatingPointFormatter(unitPrefix, valuesForxyz);
									}


									Range<double> dataRange = GetMinMaxRange(null, valuesForxyz);

									Channel measChannel = MeasToGraphConverter.GetChannel(_repoFactory, converter.GetChannel, def, unitPrefix, valuesForxyz, v => v.Value);
									measChannel.YAxis.Decimals = measValuesFormat.Decimals;

									return Tuple.Create(measChannel, dataRange);
								}).ToList();

							// Same join on X and ordering as the aggregate path, without the bound
							// filter.
							var sortedByT = pmuIds[0].First.Points
								.Join(pmuIds[1].First.Points, p1 => p1.X, p2 => p2.X, (p1, p2) => Tuple.Create(p1.X / 1000, new Point(p1.Y, p2.Y))).OrderBy(p => p.First).ToList();

							var channel = new Channel(pmuIds[0].First.Name + " - " + pmuIds[1].First.Name, sortedByT.Select(p => p.Second));
							channel.Id = pmuIds[0].First.Id;
							// Info is taken from the X item so the grouping below can read its
							// Quantity; Property is then set to None.
							channel.Info = pmuIds[0].First.Info;
							channel.Info.Property = AnalysisProperty.None;
							channel.Aggr.IntervalTicks = pmuIds[0].First.Aggr.IntervalTicks;
							channel.Aggr.Type = pmuIds[0].First.Aggr.Type;
							channel.XAxis.CopyFrom(pmuIds[0].First.YAxis);
							channel.YAxis.CopyFrom(pmuIds[1].First.YAxis);
							var channel2 = new Channel(pmuIds[0].First.Name + " - " + pmuIds[1].First.Name, sortedByT.Select((p, idx) => new Point(idx, p.First)));
							channel2.Id = pmuIds[0].First.Id + ".timestamp";
							channel2.Aggr.IntervalTicks = pmuIds[0].First.Aggr.IntervalTicks;
							channel2.Aggr.Type = pmuIds[0].First.Aggr.Type;
							channel2.YAxis.ChName = "timestamp";
							channel2.YAxis.Symbol = "t";
							channel2.YAxis.Unit = "datetime";
							// Three decimals here, against 0 in the aggregate path.
							channel2.YAxis.Decimals = 3;
							channel2.YAxis.PmuId = pmuIds[0].First.YAxis.PmuId;
							dataForChans.Add(Tuple.Create(channel, channel2, pmuIds[0].Second, pmuIds[1].Second));
						}
					}
				}

				graphs = new List<Graph>();
				auxChannels = new List<IChannel>();
				// One xy graph per quantity of the X item, with ranges merged over that quantity's
				// pairs only.
				foreach (var qttyGrp in dataForChans.GroupBy(d => d.Item1.Info.Quantity))
				{
					var graphChannels = qttyGrp.Select(g => g.Item1).ToList();
					var total1 = GetTotalRange(qttyGrp.Select(g => g.Item3));
					var total2 = GetTotalRange(qttyGrp.Select(g => g.Item4));
					Graph graph = new Graph("xy", total1, total2, graphChannels);
					graph.XAxisName = GetAxisName(qttyGrp.Key, "R");
					graph.YAxisName = GetAxisName(qttyGrp.Key, "X");

					graphs.Add(graph);
					auxChannels.AddRange(qttyGrp.Select(g => g.Item2));
				}

				return new GraphResults()
				{
					Graphs = graphs,
					Aux = auxChannels,
					PercentFromCache = 0
				};
			}
		}

		/// <summary>
		/// Builds an HTML axis label: C37LppRealOhms gives L-E and any other quantity L-L, so
		/// (C37LppRealOhms, "R") yields R&lt;sub&gt;L-E&lt;/sub&gt; [Ohm].
		/// </summary>
		private string GetAxisName(QuantityType key, string ch)
		{
			var l = key == QuantityType.C37LppRealOhms ? "L-E" : "L-L";
			return $"{ch}<sub>{l}</sub> [Ohm]";
		}
	}
}
