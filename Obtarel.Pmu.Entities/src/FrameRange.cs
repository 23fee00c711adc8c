/*
 * Pairs a message-counter range with a time range and converts between them through one offset:
 * the whole seconds of the start time minus the start counter, so one counter step maps to one
 * second. Conversions, intersections and the Start/End views all go through that offset. It is
 * cached lazily and cleared whenever Time or Counter is replaced. Intersections and moves build
 * new FrameRange instances, and each derives its own offset from its own starts.
 */
using System;
using System.Diagnostics;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
	public class FrameRange : IRange<FrameTimeInfo>
	{
		private Obtarel.Collections.Range<uint> _counterRange;

		private Obtarel.Collections.Range<DateTime> _timeRange;

		private long _timeToCounterOffset;

		public Obtarel.Collections.Range<uint> Counter
		{
			get
			{
				return _counterRange;
			}
			set
			{
				_counterRange = value;
				_timeToCounterOffset = 0;
			}
		}

		public Obtarel.Collections.Range<DateTime> Time
		{
			get
			{
				return _timeRange;
			}
			set
			{
				_timeRange = value;
				_timeToCounterOffset = 0;
			}
		}

		public long TimeToCounterOffset
		{
			[DebuggerStepThrough]
			get
			{
				// Zero doubles as "not yet computed", so an offset that really is zero is
				// recomputed on every read; setting Time or Counter clears the cached value.
				if (_timeToCounterOffset == 0)
				{
                    _timeToCounterOffset = FrameRange.GetTimeToCounterOffset(Time.Start.Ticks, Counter.Start);
				}
				return _timeToCounterOffset;
			}
		}

		public static long GetTimeToCounterOffset(long ticks, uint counter)
		{
			// Example: a start time 1000 s from tick zero with start counter 40 gives 1000 - 40 =
			// 960; sub-second ticks are dropped by the integer division.
			return ticks / TimeSpan.TicksPerSecond - counter;
		}

		/// <summary>
		/// Both ranges start at zero values, so the offset is DateTime.MinValue seconds minus 0,
		/// which is 0, until real ranges are set.
		/// </summary>
		public FrameRange()
		{
			_counterRange = new Obtarel.Collections.Range<uint>(0u, 0u);
			_timeRange = new Obtarel.Collections.Range<DateTime>(DateTime.MinValue, DateTime.MinValue);
		}

		public FrameRange(FrameTimeInfo start, FrameTimeInfo end)
		{
			_counterRange = new Obtarel.Collections.Range<uint>((uint)start.MessageCounter, (uint)end.MessageCounter);
			_timeRange = new Obtarel.Collections.Range<DateTime>(start.ReportedTicks.ToDateTimeUtc(), end.ReportedTicks.ToDateTimeUtc());
		}

		public FrameRange(Obtarel.Collections.Range<uint> counter, Obtarel.Collections.Range<DateTime> time)
		{
			_counterRange = counter;
			_timeRange = time;
		}

		public FrameRange(Obtarel.Collections.Range<uint> counter, Obtarel.Collections.Range<long> time)
		{
			_counterRange = counter;
			_timeRange = time.Project((long t) => t.ToDateTimeUtc());
		}

		public uint TimeToCounter(DateTime time)
		{
			// With offset 960, a time 1005 s from tick zero gives counter 45; a time earlier than
			// the offset clamps to 0 instead of wrapping the uint.
			long counter = time.Ticks / TimeSpan.TicksPerSecond - TimeToCounterOffset;
			if (counter < 0)
			{
				return 0u;
			}
			return (uint)counter;
		}

		public DateTime CounterToTime(uint counter)
		{
			// Inverse of TimeToCounter: counter 45 with offset 960 gives 1005 s. The result always
			// falls on a whole second and has an unspecified DateTimeKind.
			return new DateTime((counter + TimeToCounterOffset) * TimeSpan.TicksPerSecond);
		}

		public Obtarel.Collections.Range<uint> TimeRangeToCounterRange(Obtarel.Collections.Range<DateTime> timeRange)
		{
			return timeRange.Project(TimeToCounter);
		}

		public Obtarel.Collections.Range<DateTime> CounterRangeToTimeRange(Obtarel.Collections.Range<uint> counterRange)
		{
			return counterRange.Project(CounterToTime);
		}

		public FrameRange IntersectWithTimeRange(Obtarel.Collections.Range<DateTime> timeRange)
		{
			Obtarel.Collections.Range<DateTime> range = Time.IntersectWith(timeRange);
			// A null intersection means there is no overlap and is passed on as null; otherwise
			// the counter range is derived through this instance's offset.
			if (range == null)
			{
				return null;
			}
			return new FrameRange(TimeRangeToCounterRange(range), range);
		}

		public FrameRange IntersectWithCounterRange(Obtarel.Collections.Range<uint> counterRange)
		{
			Obtarel.Collections.Range<uint> range = Counter.IntersectWith(counterRange);
			if (range == null)
			{
				return null;
			}
			return new FrameRange(range, CounterRangeToTimeRange(range));
		}

		public override string ToString()
		{
			return "Time: {0}, Counter: {1}".FormatWith(Time, Counter);
		}

		public FrameTimeInfo End => new FrameTimeInfo
		{
			MessageCounter = (int)Counter.End,
			ReportedTicks = Time.End.Ticks
		};

		public FrameTimeInfo Start => new FrameTimeInfo
		{
			MessageCounter = (int)Counter.Start,
			ReportedTicks = Time.Start.Ticks
		};

		public FrameRange MoveStart(uint newCounterStart, DateTime newTimeStart)
		{
			return new FrameRange(_counterRange.MoveStart(newCounterStart), _timeRange.MoveStart(newTimeStart));
		}

		public FrameRange MoveEnd(uint newCounterEnd, DateTime newTimeEnd)
		{
			return new FrameRange(_counterRange.MoveEnd(newCounterEnd), _timeRange.MoveEnd(newTimeEnd));
		}
	}
}
