/*
 * Stores and queries waveform requests through an NHibernate session, identifying each request by
 * device id and message counter. GetOrCreateRequest looks a request up or saves a new one, then
 * raises its last valid block number or changes its requested channels, and bumps the table
 * version after every save or update. The time-range queries convert UTC ticks to whole Unix
 * seconds before comparing them with the stored Timestamp, and the paging helpers filter, count,
 * sort and then slice. The static helpers accept any IQueryable of requests, not only this
 * session's query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Pmu.Data.Partitioning;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
	internal class WaveformRequestRepo : BaseRepo<WaveformRequest>, IWaveformRequestRepo
	{
		public WaveformRequestRepo(NhSessionWrapper nhRepo,
			ICounterPartitionManager partitionManager) : base(nhRepo)
		{
		}

		#region IWaveformRequestRepo Members

		public IWaveformRequestRepo GetRepoForPmuDevices(IEnumerable<int> pmuIds)
		{
			return new FilteredWaveformRequestRepo(SessionWrapper, this, pmuIds);
		}

		public IWaveformRequestRepo PreloadToMemory()
		{
			return new PreloadedWaveformReqRepo(SessionWrapper, this);
		}

		public WaveformRequest FindRequest(int pmuId, uint counter)
		{
			// The uint counter is cast to int to match the stored MessageCounter; the same cast is
			// used when saving, so lookups and saves agree even for counters above int.MaxValue,
			// which wrap to negative numbers in the default unchecked context.
			int iCounter = (int)counter;
			return Session.Query<WaveformRequest>().Where(a => a.DeviceId == pmuId && a.MessageCounter == iCounter).FirstOrDefault();
		}

		/// <summary>
		/// Returns the unfinished, uncanceled request with the lowest message counter for the
		/// device, or null if there is none, and reads under ReadUncommitted isolation.
		/// </summary>
		public WaveformRequest GetNextUnfinishedRequest(int pmuId)
		{
			return Session.WithinTransaction(IsolationLevel.ReadUncommitted,
				() => Session.Query<WaveformRequest>().Where(a => a.DeviceId == pmuId && !a.Finished && !a.Canceled)
					.OrderBy(a => a.MessageCounter).FirstOrDefault());
		}

		public WaveformRequest GetOrCreateRequest(int pmuId, uint counter, long? ticks, Range<uint> requestedRange, ushort channels)
		{
			// The end of the requested range is bounded to 0..127 before it is narrowed to a byte;
			// for example, an end of 200 gives 127 and an end of 5 gives 5.
			var lastBlock = (byte)requestedRange.End.LimitTo(0u, 127u);
			var request = FindRequest(pmuId, counter);
			bool changed;

			if (request == null)
			{
				// Without ticks the new request gets timestamp 0; otherwise the ticks become whole
				// Unix seconds.
				uint time = (uint)(ticks != null ? UnixTimeTag.DateTimeUTCToUnixTimeNoMs(ticks.Value) : 0);
				request = new WaveformRequest
				{
					DeviceId = pmuId,
					Timestamp = (int)time,
					MessageCounter = (int)counter,
					LastValidBlockNumber = lastBlock,
					RequestedChannels = (short)channels,
				};
				// If the save collides with an existing object, the request is looked up again,
				// and the method fails only if it is still absent.
				try
				{
					Session.Save(request);
					// Every successful save here, and every update below, increments this table's
					// version through TableVersionRepo.
					TableVersionRepo.IncrementVersion(Session, TableName);
				}
				catch (NHibernate.NonUniqueObjectException)
				{
					// Another process created this request while we were doing it
					request = FindRequest(pmuId, counter);
					if (request == null)
					{
						throw new InvalidOperationException("Cannot get/create waveform request for counter: " + counter);
					}
				}
			}

			//if more or different channel number is requested or we have now more blocks that we expected
			//then update this request
			changed = false;
			// The stored block number only grows, so a smaller or equal end leaves it alone. When
			// it grows, Canceled is always cleared, but Finished is cleared only if
			// EnumerateMissingBlocks then reports gaps.
			if (request.LastValidBlockNumber < lastBlock)
			{
				request.LastValidBlockNumber = lastBlock;
				//We have more blocks than requested before so it's no longer be finished
				if (request.Finished && request.EnumerateMissingBlocks().Any())
				{
					request.Finished = false;
				}
				if (request.Canceled)
				{
					request.Canceled = false;
				}
				changed = true;
			}

			var requestedChannels = channels;
			// Any change of channels, not only an increase, resets progress: zero channels marks
			// the request finished, and any other value clears both received-block flag words.
			// This overrides the Finished value set in the step above.
			if (request.RequestedChannels != (short)requestedChannels)
			{
				request.RequestedChannels = (short)requestedChannels;
				request.Finished = request.RequestedChannels == 0;
				if (!request.Finished)
				{
					request.ReceivedBlockFlagsLow = 0;
					request.ReceivedBlockFlagsHigh = 0;
				}
				changed = true;
			}

			// Update runs only when a field changed, so a plain lookup of an unchanged request
			// writes nothing.
			if (changed)
			{
				Session.Update(request);
				TableVersionRepo.IncrementVersion(Session, TableName);
			}
			return request;
		}


		/// <param name="timeRange">Timestamp range in UTC ticks</param>
		public IEnumerable<WaveformRequest> FindByTimeRange(Range<long> timeRange, bool finishedOnly)
		{
			var query = Session.Query<WaveformRequest>();
			return FilterQueryByTimeRange(timeRange, finishedOnly, query);
		}

		public static IEnumerable<WaveformRequest> FilterQueryByTimeRange(Range<Int64> timeRange, Boolean finishedOnly, IQueryable<WaveformRequest> query)
		{

			// Both ends are converted from UTC ticks to whole Unix seconds, and the filter
			// includes both ends, so a request stamped exactly at either end is returned.
			var from = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(timeRange.Start.ToDateTimeUtc());
			var to = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(timeRange.End.ToDateTimeUtc());
			if (finishedOnly)
				query = query.Where(a => a.Finished && from <= a.Timestamp && a.Timestamp <= to);
			else
				query = query.Where(a => from <= a.Timestamp && a.Timestamp <= to);
			// The query is returned without being run; it executes when the caller enumerates it.
			return query;
		}

		/// <param name="timeRange">Timestamp range in UTC ticks</param>
		public IEnumerable<WaveformRequestShortInfo> FindInfoByTimeRange(Range<long> timeRange, bool finishedOnly)
		{
			var query = Session.Query<WaveformRequest>();
			return FilterQueryInfoByTimeRange(timeRange, finishedOnly, query);
		}

		/// <summary>
		/// As an iterator, this method does nothing, not even the time conversion, until the caller
		/// starts enumerating, and each new enumeration runs the query again.
		/// </summary>
		public static IEnumerable<WaveformRequestShortInfo> FilterQueryInfoByTimeRange(Range<Int64> timeRange, Boolean finishedOnly, IQueryable<WaveformRequest> query)
		{


			var from = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(timeRange.Start.ToDateTimeUtc());
			var to = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(timeRange.End.ToDateTimeUtc());
			if (finishedOnly)
			{
				query = query.Where(a => a.Finished && from <= a.Timestamp && a.Timestamp <= to);
				foreach (var comtradeRequestResult in query)
				{
					yield return new WaveformRequestShortInfo
					{
						MessageCounter = comtradeRequestResult.MessageCounter,
						Timestamp = comtradeRequestResult.Timestamp,
						DeviceId = comtradeRequestResult.DeviceId,
						IsFinished = comtradeRequestResult.Finished
					};
				}
			}
			else
			{
				query = query.Where(a => from <= a.Timestamp && a.Timestamp <= to).AsQueryable();
				foreach (var comtradeRequestResult in query)
				{
					yield return new WaveformRequestShortInfo
					{
						MessageCounter = comtradeRequestResult.MessageCounter,
						Timestamp = comtradeRequestResult.Timestamp,
						DeviceId = comtradeRequestResult.DeviceId,
						IsFinished = comtradeRequestResult.Finished
					};
				}
			}
		}

		/// <param name="start">- Pagination: first item</param>
		/// <param name="count">- Pagination: items count</param>
		public ResultPage<WaveformRequestShortInfo> GetInfoPageSorted(int start, int count, String property, Boolean finishedOnly = false, Boolean descending = false)
		{
			var query = Session.Query<WaveformRequest>();
			return FilterQueryFinishedInfoPageSorted(start, count, property, finishedOnly, descending, query);
		}

		public List<ResultPage<WaveformRequestShortInfo>> GetAllPages(
			int pageSize, String sortProperty, Boolean finishedOnly = false, Boolean descending = false)
		{
			var query = Session.Query<WaveformRequest>();
			return GetAllPages(pageSize, sortProperty, finishedOnly, descending, query);
		}

		/// <summary>
		/// Unlike the single-page method, this one projects the whole filtered and sorted set and
		/// cuts it into chunks of pageSize. Every page carries the same total, counted before
		/// sorting.
		/// </summary>
		public static List<ResultPage<WaveformRequestShortInfo>> GetAllPages(
			int pageSize, String sortProperty, Boolean finishedOnly, Boolean descending, IQueryable<WaveformRequest> query)
		{
			IQueryable<WaveformRequest> qu = query;
			if (finishedOnly)
			{
				qu = qu.Where(r => r.Finished);
			}

			var totalCount = qu.Count();

			// Sorts by the property named in the string, in the direction given by the flag.
			qu = qu.OrderBy(sortProperty, descending);

			return qu.Select(x => new WaveformRequestShortInfo
			{
				MessageCounter = x.MessageCounter,
				Timestamp = x.Timestamp,
				DeviceId = x.DeviceId,
				IsFinished = x.Finished
			})
				.SplitIntoChunks(pageSize)
				.Select(chunk => new ResultPage<WaveformRequestShortInfo>(chunk.ToList(),
					totalCount)).ToList();
		}

		public static ResultPage<WaveformRequestShortInfo> FilterQueryFinishedInfoPageSorted(int start, int count, string property, bool finishedOnly, bool descending, IQueryable<WaveformRequest> query)
		{
			// A count of 0 returns the empty page without touching the database. A negative count
			// skips Take and returns every row from start onward, and a start of 0 or less skips
			// nothing.
			if (count == 0)
			{
				return ResultPage<WaveformRequestShortInfo>.Empty;
			}

			IQueryable<WaveformRequest> qu = query;
			if (finishedOnly)
			{
				qu = qu.Where(r => r.Finished);
			}

			// The total is counted before Skip and Take, so it covers every matching request. For
			// example, start 20 and count 10 return rows 21 to 30 of the sorted set, together with
			// the full total.
			var totalCount = qu.Count();

			qu = qu.OrderBy(property, descending);

			if (start > 0)
			{
				qu = qu.Skip(start);
			}

			if (count > 0)
			{
				qu = qu.Take(count);
			}

			var list = qu.Select(x => new WaveformRequestShortInfo
			{
				MessageCounter = x.MessageCounter,
				Timestamp = x.Timestamp,
				DeviceId = x.DeviceId,
				IsFinished = x.Finished
			}).ToList().AsIndexable();

			return new ResultPage<WaveformRequestShortInfo>(list, totalCount);
		}
		#endregion
	}
}
