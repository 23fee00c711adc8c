/*
 * Wraps the base checker to blank out results for a set number of frames after a timestamp gap
 * larger than the threshold. Every call computes the base result first. The previous timestamp and
 * a skip counter are kept across calls, so one instance expects the frames of a single stream in
 * time order.
 */
using System;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	internal class ValueCheckerWithTimeGapSkipping : ValueChecker
	{
		private readonly long _timeGapThreshold;
		private readonly int _itemsToSkip;

		private long _previousTimestamp = -1;
		/// <summary>
		/// The counter starts at 1, not 0. With itemsToSkip of 3, frames 2 and 3 after the first
		/// frame are still suppressed. After a gap, the gap frame plus the next two are blanked,
		/// three frames in all.
		/// </summary>
		private int _itemsSkipped = 1;

		private static readonly ILog Log = LogManager.GetLogger( typeof( ValueCheckerWithTimeGapSkipping ) );

		public ValueCheckerWithTimeGapSkipping( AnalysisRule rule, double maxTimeGapInSeconds, int itemsToSkip )
		: base( rule )
		{
			_timeGapThreshold = (long) ( maxTimeGapInSeconds * TimeSpan.TicksPerSecond );
			_itemsToSkip = itemsToSkip;
		}

		public override IAnalysisResult CheckValue( double value, long timestamp, long previousTimestamp, ProcessingFlags flags )
		{
			var result = base.CheckValue( value, timestamp, previousTimestamp, flags );

			// The -1 sentinel means no frame has been seen yet. The first frame is returned
			// unchanged and only records its timestamp.
			var isFirstFrame = _previousTimestamp < 0;
			var gap = timestamp - _previousTimestamp;
			// Gap and threshold are both in ticks. With the factory's 1 second, any gap over
			// 10,000,000 ticks starts the skip window.
			var isGapTooLarge = gap > _timeGapThreshold;

			_previousTimestamp = timestamp;

			if ( isGapTooLarge && !isFirstFrame )
			{
				_itemsSkipped = 0;

				var message = ( "Time gap was " + new TimeSpan( gap ).ToDurationString( true ) ) + ".  " +
				              Environment.NewLine +
				              "Analysis rule: " + _rule.ToString() + Environment.NewLine +
				              "Next " + _itemsToSkip + " frames will not be analyzed.";

				Log.Debug( message );
			}

			if ( isFirstFrame || ( !isGapTooLarge && _itemsSkipped >= _itemsToSkip ) )
				return result;

			_itemsSkipped++;

			// A suppressed error is only logged, so an event inside the skip window shows in the
			// log but not in the results.
			if ( result.Type == AnalysisResultType.Error )
			{
				var pmuPrefix = "[Pmu{0:00}] ".FormatWith( _rule.LeftValue.PmuId );
				Log.Warn( pmuPrefix,
				          "Event analysis failed at ",
				          result.TimeExaminedUTC.ToString( "dd.MM.yy. HH:mm:ss" ),
				          " UTC, but event ignored", Environment.NewLine,
				          "Analysis rule: ", _rule.ToString() );
			}

			// The placeholder keeps both timestamps but carries NaN values and the default result
			// type. IgnoredDataPoint is added to the flags so consumers can tell it apart from a
			// real result.
			return new AnalysisResult
			       {
				       AbsError = double.NaN,
				       Value = double.NaN,
				       TimeExaminedUTC = result.TimeExaminedUTC,
				       PreviousTimeExaminedUTC = result.PreviousTimeExaminedUTC,
				       Type = default( AnalysisResultType ),
				       Flags = result.Flags | ProcessingFlags.IgnoredDataPoint
			       };
		}
	}
}
