/*
 * Keeps per-PMU frame records in partitions reached through a partition manager, and works out
 * which frame counters are missing for a time window. Each public method first asks the session
 * wrapper for the PMU's partition session; a null session means no partition, and the method then
 * returns null, an empty result, zero, or does nothing. GetMissingRanges finds the frames that
 * bound the window, scans the counters between them, and extends the result at either edge by
 * extrapolating from frame timestamps. The scans run raw MySQL queries on the session's
 * connection, and they check a cancel callback every 500 rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;
using System.Diagnostics;
using System.Linq;
using Dapper;
using log4net;
using Obtarel.Collections;
using Obtarel.Data.NHibernate;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

#pragma warning disable RECS0061 // Warns when a culture-aware 'EndsWith' call is used by default.

namespace Obtarel.Pmu.Data.Repositories
{
	/// <summary>
	/// Repository for FrameInfo rows where each PMU has its own partition, and every query runs
	/// against that PMU's partition session.
	/// </summary>
	internal class FrameInfoRepo : IFrameInfoRepo
	{
		/// <summary>
		/// The class-wide logger; GetMissingRanges also wraps it in a PmuLog per call.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger(typeof(FrameInfoRepo));
		/// <summary>
		/// Times named steps of the missing-range queries.
		/// </summary>
		private static readonly IProfiler Profile = Profiler.GetProfiler(typeof(FrameInfoRepo));
		private readonly NhSessionWrapper _sessionWrapper;
		private readonly ICounterPartitionManager _partitionManager;

		/// <summary>
		/// Both dependencies are passed together to each GetCachedSessionForPartition call, so the
		/// wrapper can find or open the partition's session.
		/// </summary>
		public FrameInfoRepo(NhSessionWrapper sessWrapper, ICounterPartitionManager partManager)
		{
			_sessionWrapper = sessWrapper;
			_partitionManager = partManager;
		}

		/// <summary>
		/// This is an iterator, so nothing runs until the caller enumerates it. The end-of-run log
		/// line runs only if enumeration reaches the end.
		/// </summary>
		public IEnumerable<FrameInfo> GetRecentFrames(int pmuId, int maxListLength)
		{
			using (Profiler.Step("GetRecentFrames"))
			{
				Log4NetExt.Info(Log, "Getting recent frames for pmu ", pmuId.ToString());
				// Asks for the partition with createIfNeeded false, so reading never creates one.
				// A null session yields an empty sequence.
				IRepositorySession session = _sessionWrapper.GetCachedSessionForPartition(
					new CounterPartitionKey(pmuId, createIfNeeded: false, stateless: true), _partitionManager);
				if (session == null)
				{
					Log.Info("Partition does not exist");
					yield break;
				}
				// Casting to int? makes Max return null on an empty table instead of throwing, so
				// an empty partition also yields nothing.
				int? maxFrame = session.Query<FrameInfo>().Max(f => (int?)f.MessageCounter);
				if (maxFrame == null)
					yield break;

				var maxCnt = maxFrame.Value;
				// The window starts maxListLength counters below the highest one. For a highest
				// counter of 1000 and maxListLength 100, start is 900, and counters 900 through
				// 1000 are returned in counter order.
				var start = 0;
				if (maxCnt > maxListLength)
					start = maxCnt - maxListLength;

				long cnt = 0;
				foreach (var frameInfo in from f in session.Query<FrameInfo>()
										  orderby f.MessageCounter
										  where f.MessageCounter >= start
										  select f)
				{
					yield return frameInfo;
					cnt++;
				}
				Log4NetExt.Info(Log, "Getting ", maxListLength.ToString(), " items ", "done (", cnt.ToString(), " items)");
			}
		}

		/// <summary>
		/// Returns counter ranges for the window [startTime, endTime] that are absent from the
		/// partition or stored below requestedFps. It returns null when there is no partition, when
		/// no usable frame lies inside or around the window, when extrapolation is not allowed or
		/// not valid, or when any exception occurs.
		/// </summary>
		public List<Range<uint>> GetMissingRanges(
			int pmuId,
			int requestedFps,
			long startTime,
			long endTime,
			Func<bool> cancelCondition,
			bool canExtrapolateIntoFuture = false)
		{
			using (Profiler.Step("GetMissingRanges"))
			{
				try
				{
					var log = new PmuLog(pmuId, Log);
					log.Info("Getting missing ranges for pmu ", pmuId);
					// Both bounds are cut down to whole seconds before any query. For example,
					// 12,345,678 ticks becomes 10,000,000.
					startTime = FloorTicksToNearestSecond(startTime);
					endTime = FloorTicksToNearestSecond(endTime);
					var session = _sessionWrapper.GetCachedSessionForPartition(
						new CounterPartitionKey(pmuId, createIfNeeded: false, stateless: true), _partitionManager);
					if (session == null)
					{
						Log.Info("Partition does not exist");
						return null;
					}
					log.Info(string.Format("Requested: -> From: {0} To: {1} ({2:yyyy-MM-dd-HH:mm:ss.fff} to {3:yyyy-MM-dd-HH:mm:ss.fff}",
							 startTime, endTime, startTime.ToDateTimeUtc(), endTime.ToDateTimeUtc()));

					//find earliest valid gps frame in range
					var minFrameInfo = Profile.ProfiledGet("get-minFrameInfo",
						() => (from f in session.Query<FrameInfo>()
							   orderby f.ReportedTicks
							   where f.ReportedTicks >= startTime &&
									 f.ReportedTicks <= endTime &&
									 ((f.GpsStatus == GpsStatus.ForcedGps) ||
									  (f.GpsStatus == GpsStatus.GpsQualityGood))
							   select new FrameTimeInfo { ReportedTicks = f.ReportedTicks, MessageCounter = f.MessageCounter }).
								   FirstOrDefault());

					//find the latest valid gps frame in range
					var maxFrameInfo = Profile.ProfiledGet("get-maxFrameInfo",
						() => (from f in session.Query<FrameInfo>()
							   orderby f.ReportedTicks descending
							   where f.ReportedTicks >= startTime &&
									 f.ReportedTicks <= endTime &&
									 ((f.GpsStatus == GpsStatus.ForcedGps) ||
									  (f.GpsStatus == GpsStatus.GpsQualityGood))
							   select new FrameTimeInfo { ReportedTicks = f.ReportedTicks, MessageCounter = f.MessageCounter }).
								   FirstOrDefault());

					log.Info("Currently in db (valid GPS only): [ ", minFrameInfo, " - ", maxFrameInfo, " ]");

					// Finds the nearest usable frame strictly before the window. ReportedTicks
					// must be positive, so zero-tick frames are never used as an anchor.
					var frameBeforeRequested = Profile.ProfiledGet("get-frameBeforeRequested", () =>
						(from f in session.Query<FrameInfo>()
						 orderby f.ReportedTicks descending
						 where
							 f.ReportedTicks < startTime && f.ReportedTicks > 0 &&
							 f.GpsStatus != GpsStatus.Default &&
							 f.GpsStatus != GpsStatus.ForcedNoGps &&
							 f.GpsStatus != GpsStatus.GpsPllOutOfSync
						 select new FrameTimeInfo { ReportedTicks = f.ReportedTicks, MessageCounter = f.MessageCounter }).FirstOrDefault());

					log.Info(" First frame BEFORE the range (any GPS) is: ", frameBeforeRequested.ToStringSafe());
					// Finds the nearest usable frame strictly after the window. This frame caps
					// forward extrapolation, and it allows extension at the end even when
					// canExtrapolateIntoFuture is false.
					var frameAfterRequested = Profile.ProfiledGet("get-frameAfterRequested", () =>
						(from f in session.Query<FrameInfo>()
						 orderby f.ReportedTicks
						 where
							 f.ReportedTicks > endTime &&
							 f.GpsStatus != GpsStatus.Default &&
							 f.GpsStatus != GpsStatus.ForcedNoGps &&
							 f.GpsStatus != GpsStatus.GpsPllOutOfSync
						 select new FrameTimeInfo { ReportedTicks = f.ReportedTicks, MessageCounter = f.MessageCounter }).FirstOrDefault());
					log.Info(" First frame AFTER the range (any GPS) is: ", frameAfterRequested.ToStringSafe());

					// The start bound is re-read with the looser status filter in two cases: when
					// no good-GPS frame lies inside the window, or when the first one is later
					// than startTime and shares its time-to-counter offset with the frame before
					// the window.
					if ((frameBeforeRequested != null) &&
						((minFrameInfo == null) ||
						 ((minFrameInfo.ReportedTicks > startTime) &&
						  (minFrameInfo.GetTimeToCounterOffset() ==
						   frameBeforeRequested.GetTimeToCounterOffset()))))
					{

						log.Info(
							" It seems that data or gps was missing BEFORE start, but there is some data before, loading min frame again");
						//load minframe
						minFrameInfo = Profile.ProfiledGet("get-minFrameInfo-AnyGPS", () =>
							(from f in session.Query<FrameInfo>()
							 orderby f.ReportedTicks
							 where f.ReportedTicks >= startTime && f.ReportedTicks <= endTime &&
								 f.GpsStatus != GpsStatus.Default &&
								 f.GpsStatus != GpsStatus.ForcedNoGps &&
								 f.GpsStatus != GpsStatus.GpsPllOutOfSync
							 select new FrameTimeInfo { ReportedTicks = f.ReportedTicks, MessageCounter = f.MessageCounter }).FirstOrDefault());
					}
					// Does the same for the end bound, comparing the last good-GPS frame with the
					// frame after the window.
					if ((frameAfterRequested != null) && ((maxFrameInfo == null) || ((maxFrameInfo.ReportedTicks < endTime) && (maxFrameInfo.GetTimeToCounterOffset() == frameAfterRequested.GetTimeToCounterOffset()))))
					{
						log.Info(" It seems that data or gps was missing AFTER start, but there is some data after, loading max frame again");
						//load maxframe
						maxFrameInfo = Profile.ProfiledGet("get-maxFrameInfo-AnyGPS", () =>
							(from f in session.Query<FrameInfo>()
							 orderby f.ReportedTicks descending
							 where f.ReportedTicks >= startTime && f.ReportedTicks <= endTime &&
								 f.GpsStatus != GpsStatus.Default &&
								 f.GpsStatus != GpsStatus.ForcedNoGps &&
								 f.GpsStatus != GpsStatus.GpsPllOutOfSync
							 select new FrameTimeInfo { ReportedTicks = f.ReportedTicks, MessageCounter = f.MessageCounter }).FirstOrDefault());
					}

					log.Info("Currently in db (any GPS): [ ", minFrameInfo, " - ", maxFrameInfo, " ]");

					//db doesn't contain any data
					if ((minFrameInfo == null) || (maxFrameInfo == null))
					{
						log.Info("Db does not contain any overlapping frames, trying to extrapolate range");
						if ((frameBeforeRequested == null) && (frameAfterRequested == null))
						{
							log.Error(
								$@"Requested: -> From: {startTime} To: {endTime} ({startTime.ToDateTimeUtc()
								:yyyy-MM-dd-HH:mm:ss.fff} to {endTime.ToDateTimeUtc()
								:yyyy-MM-dd-HH:mm:ss.fff} - Db does not contain any valid frames, canceling request");
							return null;
						}
						if (frameBeforeRequested != null)
						{
							// With only an earlier frame and no later one, counters are
							// extrapolated forward only if the caller allows it.
							if ((frameAfterRequested == null) && !canExtrapolateIntoFuture)
							{
								log.Info(
									"Db does not contain any valid frames BEFORE the requested range, cannot extrapolate into future");
								return null;
							}
							// Both window edges are turned into counters using the earlier frame's
							// time-to-counter relation.
							var extrStart = frameBeforeRequested.TimeToCounter(startTime);
							// Keeps the extrapolated start below the first counter that is known
							// to exist after the window.
							if ((frameAfterRequested != null) && (extrStart >= frameAfterRequested.MessageCounter))
							{
								log.Info("Extrapolated range extends over first next counter");
								extrStart = (uint)(frameAfterRequested.MessageCounter - 1).LimitTo(1, int.MaxValue);
							}
							var extrEnd = frameBeforeRequested.TimeToCounter(endTime);
							if ((frameAfterRequested != null) && (extrEnd > frameAfterRequested.MessageCounter))
								extrEnd = (uint)(frameAfterRequested.MessageCounter - 1);
							var extrRange = Range.Create(extrStart, extrEnd);
							log.Info("Extrapolated to range: ", extrRange.ToString());
							// Frames already stored in the extrapolated counter span at
							// requestedFps or better are cut out of it, so only the remaining
							// sub-ranges come back.
							var existingFrames = GetExistingFramesAnyGps(session,
								(int)extrStart, (int)extrEnd, requestedFps, cancelCondition);
							if (existingFrames.Items.Any())
							{
								var missing = extrRange.Yield().ToList();
								foreach (var range in existingFrames.Items)
								{
									missing.RemovePartial(range.ToRange());
								}
								return missing;
							}
							else
								return extrRange.Yield().ToList();
						}
						if (frameAfterRequested != null)
						{
							log.Info(
								"Db does not contain any valid frames BEFORE the requested range, extrapolating backwards");
							// Here only a later frame exists, so the window edges are projected
							// backwards from it.
							var extrStart = frameAfterRequested.TimeToCounter(startTime);
							var extrEnd = frameAfterRequested.TimeToCounter(endTime);
							// Backward extrapolation can run below the first counter, where the unsigned
							// counter wraps past the next known one; the start is then raised to 1 and the
							// end kept at or above the start.
							if ((extrStart < 1) || (extrStart > frameAfterRequested.MessageCounter))
								extrStart = 1;
							if ((extrEnd < extrStart) || (extrEnd > frameAfterRequested.MessageCounter))
								extrEnd = extrStart;
							// An end of 1 or less leaves no usable counters, so the request is
							// dropped.
							if (extrEnd <= 1)
							{
								log.Info("Extrapolated range is invalid");
								return null;
							}
							var extrRange = Range.Create(extrStart, extrEnd);
							log.Info("Extrapolated to range: ", extrRange.ToString());
							return extrRange.Yield().ToList();
						}
					}

					// Both bounds exist here, and the gap scan covers exactly the counters between
					// them.
					var startCounter = minFrameInfo.MessageCounter;
					var endCounter = maxFrameInfo.MessageCounter;
					log.Info("Searching for gaps between {0} and {1}".FormatWith(startCounter, endCounter));
					var missingRanges = GetAllMissingFramesAnyGps(session, startCounter, endCounter, requestedFps, cancelCondition);
					log.Info("Adding ranges not present in DB");


					// The first found frame is later than the window start, so counters before it
					// may also be missing.
					if (minFrameInfo.ReportedTicks > startTime)
					{
						var missingS = minFrameInfo.TimeToCounter(startTime);
						// This branch uses the counter projected from the min frame's time, but
						// only if it stays above the frame known before the window.
						if ((frameBeforeRequested == null) || (missingS > frameBeforeRequested.MessageCounter))
						{
							var range = new Range<uint>(missingS, (uint)(minFrameInfo.MessageCounter - 1));
							log.Info("Added at the beginning: ", range.ToString(), " (extrapolated from min valid frame COUNTER backwards)");
							missingRanges.InsertFirst(range);
						}
						else
						{
							// Otherwise the code steps back one counter per started second. For
							// example, a gap of 25,000,000 ticks rounds up to 3, so a min counter
							// of 100 gives 97, and the result is then kept above the earlier
							// frame's counter.
							var offsetS = (int)((minFrameInfo.ReportedTicks - startTime + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond);
							missingS = (uint)(minFrameInfo.MessageCounter > offsetS ? minFrameInfo.MessageCounter - offsetS : 0);
							if (frameBeforeRequested != null)
								missingS = (uint)Math.Max(frameBeforeRequested.MessageCounter + 1, missingS);
							if (missingS < minFrameInfo.MessageCounter)
							{
								var range = new Range<uint>(missingS, (uint)(minFrameInfo.MessageCounter - 1));
								log.Info("Added at the beginning: ", range.ToString(), " (extrapolated from min valid TIMESTAMP backwards)");
								missingRanges.InsertFirst(range);
							}
						}
					}

					// Extending the end needs either the caller's permission or a real frame after
					// the window to bound it.
					var canExtrapolate = canExtrapolateIntoFuture || (frameAfterRequested != null);
					if ((maxFrameInfo.ReportedTicks < endTime) && canExtrapolate)
					{
						var missingE = maxFrameInfo.TimeToCounter(endTime);
						// This uses the counter projected from the max frame's time when it stays
						// below the next known frame, or when no next frame exists.
						if ((frameAfterRequested == null) || (missingE < frameAfterRequested.MessageCounter))
						{
							var range = new Range<uint>((uint)(maxFrameInfo.MessageCounter + 1), missingE);
							log.Info("Added at the end: ", range.ToString(), " (extrapolated from max valid frame COUNTER forward)");
							missingRanges.Insert(range.Start, range.End);
						}
						else
						{
							// This mirrors the start case: it steps forward one counter per
							// started second, then caps the result one below the next known frame.
							var offsetE = (int)((endTime - maxFrameInfo.ReportedTicks + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond);
							missingE = (uint)(maxFrameInfo.MessageCounter + offsetE);
							if (frameAfterRequested != null)
								missingE = (uint)Math.Min(frameAfterRequested.MessageCounter - 1, missingE);
							if (missingE > maxFrameInfo.MessageCounter)
							{
								var range = new Range<uint>((uint)(maxFrameInfo.MessageCounter + 1), missingE);
								log.Info("Added at the end: ", range.ToString(), " (extrapolated from max valid TIMESTAMP forward)");
								missingRanges.Insert(range.Start, range.End);
							}
						}
					}

					return missingRanges.ToImmutableRangeList();
				}
				catch (Exception ex)
				{
					Log.Error(ex);
					return null;
				}
			}
		}

		/// <summary>
		/// Collects, as ranges, the counters between startCounter and endCounter whose stored
		/// Resolution is at least requestedFps. The caller subtracts these from an extrapolated
		/// range.
		/// </summary>
		private MutableRangeList GetExistingFramesAnyGps(IRepositorySession session, int startCounter, int endCounter, int requestedFps, Func<bool> cancelCondition)
		{
			using (Profile.Step("GetExistingFramesAnyGps"))
			{
				var found = new MutableRangeList();

				var cnt = 0;
				// ReSharper disable once PossibleNullReferenceException
				using (var c = (session.NhSession.Connection as MySqlConnection).CreateCommand())
				{
					c.CommandTimeout = 1200;
					c.CommandText = @"SELECT MessageCounter
                        FROM FrameInfo
                        WHERE MessageCounter >= @startTime AND MessageCounter <= @stopTime AND Resolution >= @fps
                        ORDER BY MessageCounter".RemoveDuplicateWhiteSpace();
					c.CommandType = CommandType.Text;
					c.Parameters.AddWithValue("startTime", startCounter);
					c.Parameters.AddWithValue("stopTime", endCounter);
					// requestedFps is narrowed to a byte, so values above 255 wrap.
					c.Parameters.AddWithValue("fps", (byte)requestedFps);

					using (var reader = c.ExecuteReader())
					{
						while (reader.Read())
						{
							var counter = (uint)reader.GetInt32(0);
							found.Insert(counter);
							// The cancel callback runs on the 1st, 501st, 1001st row and so on.
							// When it returns true, the ranges found so far are returned. The
							// debug line runs only on the rows between checks.
							if (cnt++ % 500 == 0)
							{
								if (cancelCondition.Invoke())
								{
									Log.Info("Request cancelled, ending");
									return found;
								}
								continue;
							}
							Log4NetExt.Debug(Log, " Processed so far:", counter.ToString());
						}
					}
				}
				return found;
			}
		}

		/// <summary>
		/// Walks every stored counter between the bounds in order. Each jump larger than one adds
		/// the skipped counters as a range, and each row below requestedFps adds its own counter.
		/// </summary>
		private MutableRangeList GetAllMissingFramesAnyGps(IRepositorySession session, int startCounter, int endCounter, int requestedFps, Func<bool> cancelCondition)
		{
			using (Profile.Step("GetAllMissingFramesAnyGps"))
			{
				// Starting previous at startCounter means a first row equal to startCounter adds
				// no gap. With rows 10, 11 and 14 from startCounter 10, the only gap is 12..13.
				var previous = (uint)startCounter;
				var missingRanges = new MutableRangeList();
				var cnt = 0;
				// ReSharper disable once PossibleNullReferenceException
				using (var c = (session.NhSession.Connection as MySqlConnection).CreateCommand())
				{
					c.CommandTimeout = 1200;
					c.CommandText = @"SELECT MessageCounter, Resolution
                        FROM FrameInfo
                        WHERE MessageCounter >= @startTime AND MessageCounter <= @stopTime
                        ORDER BY MessageCounter".RemoveDuplicateWhiteSpace();

					c.CommandType = CommandType.Text;
					c.Parameters.AddWithValue("startTime", startCounter);
					c.Parameters.AddWithValue("stopTime", endCounter);

					using (var reader = c.ExecuteReader())
					{
						while (reader.Read())
						{
							var counter = (uint)reader.GetInt32(0);
							var resolution = reader.GetByte(1);

							if (counter > (previous + 1))
								missingRanges.Insert(previous + 1, counter - 1);
							if (resolution < requestedFps)
								missingRanges.Insert(counter);
							previous = counter;

							// The cancel check and debug log run on rows 1, 501, 1001 and so on.
							// Cancelling returns the gaps found so far.
							if (cnt++ % 500 == 0)
							{
								if (cancelCondition.Invoke())
								{
									Log.Info("Request cancelled, ending");
									return missingRanges;
								}
								Log4NetExt.Debug(Log, " Processed so far:", counter.ToString());
							}
						}
					}
				}
				return missingRanges;
			}
		}

		/// <summary>
		/// Integer division drops the sub-second part. For example, 25,999,999 ticks gives
		/// 20,000,000.
		/// </summary>
		private long FloorTicksToNearestSecond(long start)
		{
			return start / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;
		}

		private Range<long> FloorTicksToNearestSecond(Range<long> range)
		{
			return range.Project(FloorTicksToNearestSecond);
		}

		/// <summary>
		/// Drops the PMU's whole FrameInfo partition through the partition manager, instead of
		/// deleting rows one by one.
		/// </summary>
		public void ClearRepoForPmuId(int pmuId)
		{
			var log = new PmuLog(pmuId, Log);
			log.Warn("Entire FrameInfo partition will be deleted for PMU #", pmuId.ToString());
			_partitionManager.DestroyPartition(pmuId);
		}

		#region Standards

		public IQueryable<FrameInfo> Query()
		{
			throw new NotImplementedException("Query");
		}

		public int Count()
		{
			throw new NotImplementedException("Count");
		}

		/// <summary>
		/// Uses the key's default options. When there is no partition session, the item is silently
		/// not deleted.
		/// </summary>
		public void Delete(FrameInfo item)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(item.PmuId), _partitionManager);
			if (session == null)
			{
				return;
			}
			session.Delete(item);
		}

		/// <summary>
		/// Asks for the partition with createIfNeeded true. If a session still cannot be had, the
		/// item is dropped without an error.
		/// </summary>
		public void Save(FrameInfo item)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(item.PmuId, createIfNeeded: true),
				_partitionManager);
			if (session == null)
			{
				return;
			}
			session.Save(item);
		}

		public void SaveOrUpdate(FrameInfo item)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(item.PmuId, createIfNeeded: true),
				_partitionManager);
			if (session == null)
			{
				return;
			}
			session.SaveOrUpdate(item);
		}

		public void SaveMultiple(IEnumerable<FrameInfo> items)
		{
			// Converts the input to a list only when it is not already an IList, so a lazy source
			// is not enumerated once per group.
			var frames = items as IList<FrameInfo> ?? items.ToList();
			// Groups by PMU because each PMU's frames go to that PMU's own partition session.
			foreach (var group in frames.GroupBy(i => i.PmuId))
			{
				SaveMultiple(group.Key, group);
			}
		}

		public void SaveMultiple(int pmuId, IEnumerable<FrameInfo> items)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(pmuId, createIfNeeded: true),
				_partitionManager);
			if (session == null)
			{
				return;
			}
			session.SaveMultiple(items);
		}

		/// <summary>
		/// Without a session the items are passed to SaveMultiple, which requests the same
		/// partition key again.
		/// </summary>
		public void UpdateMultiple(int pmuId, IEnumerable<FrameInfo> items)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(pmuId, createIfNeeded: true), _partitionManager);
			if (session == null)
			{
				SaveMultiple(pmuId, items);
				return;
			}
			session.UpdateMultiple(items);
		}

		/// <summary>
		/// Without a session, the method falls back to Save for the same item.
		/// </summary>
		public void Update(FrameInfo item)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(item.PmuId, createIfNeeded: true), _partitionManager);
			if (session == null)
			{
				Save(item);
				return;
			}
			session.Update(item);
		}

		public void UpdateMultiple(IEnumerable<FrameInfo> items)
		{
			var frames = items as IList<FrameInfo> ?? items.ToList();
			foreach (var group in frames.GroupBy(i => i.PmuId))
			{
				UpdateMultiple(group.Key, group);
			}
		}

		/// <summary>
		/// Returns null both when the partition is missing and when no frame has that counter.
		/// </summary>
		public FrameTimeInfo FindByCounter(int pmuId, uint counter)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
					new CounterPartitionKey(pmuId), _partitionManager);
			if (session == null)
			{
				return null;
			}
			return session.Query<FrameInfo>().Where(f => f.MessageCounter == counter).FirstOrDefault();
		}

		/// <summary>
		/// Checks that the partition exists, then runs GetMissingRanges over a zero-length window
		/// at fps 255 with a callback that never cancels. The result pairs the first missing
		/// counter with the requested time, or is null when there are no ranges.
		/// </summary>
		public FrameTimeInfo FindOrExtrapolateByTime(int pmuId, long time)
		{
			if (_sessionWrapper.GetCachedSessionForPartition(
					new CounterPartitionKey(pmuId), _partitionManager) == null)
			{
				return null;
			}
			var missingRanges = GetMissingRanges(pmuId, 255, time, time, () => false);
			if ((missingRanges == null) || (missingRanges.Count == 0))
				return null;
			return new FrameTimeInfo { MessageCounter = (int)missingRanges[0].Start, ReportedTicks = time };
		}

		public FrameInfo Find(object id)
		{
			throw new NotImplementedException("Find");
		}
		public ResultPage<FrameInfo> GetPage(int start, int count)
		{
			throw new NotImplementedException("GetPage");
		}

		public ResultPage<FrameInfo> GetPageSorted(int start, int count, string property, bool descending = false)
		{
			throw new NotImplementedException("GetPageSorted");
		}

		public FrameInfo FirstOrDefault()
		{
			throw new NotImplementedException("FirstOrDefault");
		}

		public FrameInfo LastOrDefault()
		{
			throw new NotImplementedException("LastOrDefault");
		}

		public IEnumerable<FrameInfo> FindAll()
		{
			throw new NotImplementedException("FindAll");
		}

		/// <summary>
		/// Returns the frame with the lowest counter, or null for a missing or empty partition.
		/// </summary>
		public FrameInfo FirstOrDefault(int pmuId)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(pmuId), _partitionManager);
			if (session == null)
			{
				Log.Info("Partition does not exist");
				return null;
			}
			return session.Query<FrameInfo>().OrderBy(f => f.MessageCounter).FirstOrDefault();
		}

		/// <summary>
		/// Returns the frame with the highest counter, or null for a missing or empty partition.
		/// </summary>
		public FrameInfo LastOrDefault(int pmuId)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(pmuId), _partitionManager);
			if (session == null)
			{
				Log.Info("Partition does not exist");
				return null;
			}
			return session.Query<FrameInfo>().OrderByDescending(f => f.MessageCounter).FirstOrDefault();
		}

		/// <summary>
		/// Streams every frame in counter order from a raw query. Because this is an iterator, the
		/// command and reader stay open until enumeration ends or is disposed.
		/// </summary>
		public IEnumerable<FrameInfo> FindAll(int pmuId)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
				new CounterPartitionKey(pmuId, createIfNeeded: false, stateless: true), _partitionManager);
			if (session == null)
			{
				Log.Info("Partition does not exist");
				yield break;
			}

			// ReSharper disable once PossibleNullReferenceException
			using (var cmd = (session.NhSession.Connection as MySqlConnection).CreateCommand())
			{
				cmd.CommandTimeout = 1200;
				cmd.CommandText = @"SELECT `MessageCounter`, `ReportedTicks`, `GpsStatus`, `Status`, `Resolution`
                    FROM FrameInfo
                    ORDER BY MessageCounter".RemoveDuplicateWhiteSpace();
				cmd.CommandType = CommandType.Text;

				using (var reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						// Columns are read by position, so this mapping must follow the SELECT
						// column order. Status is read as a 64-bit value before being cast.
						yield return new FrameInfo
						{
							MessageCounter = reader.GetInt32(0),
							ReportedTicks = reader.GetInt64(1),
							GpsStatus = (GpsStatus)reader.GetInt32(2),
							Status = (PacketStatus)reader.GetInt64(3),
							Resolution = reader.GetByte(4)
						};
					}
				}
			}
		}

		/// <summary>
		/// A missing partition counts as zero, the same as an empty one.
		/// </summary>
		public int Count(int pmuId)
		{
			var session = _sessionWrapper.GetCachedSessionForPartition(
					new CounterPartitionKey(pmuId), _partitionManager);
			if (session == null)
			{
				Log.Info("Partition does not exist");
				return 0;
			}

			return session.Query<FrameInfo>().Count();
		}

		#endregion
	}
}
