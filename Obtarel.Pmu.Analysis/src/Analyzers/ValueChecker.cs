/*
 * Turns a computed value into a Valid or Error result by comparing its distance from the rule's
 * expected value with the error threshold. CreateFor walks the rule's left-value chain. When any
 * stage in that chain needs settling time, it returns a checker that suppresses results after time
 * gaps.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class ValueChecker : IValueChecker
	{
		protected readonly AnalysisRule _rule;

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger( typeof( ValueChecker ) );

		protected ValueChecker( AnalysisRule rule )
		{
			_rule = rule;
		}

		public static ValueChecker CreateFor( AnalysisRule rule )
		{
			// Counts how many frames to suppress after a gap, summed over the whole parent chain.
			// Each non-measured frequency stage, DerivativeHarmonics stage or HighPassFiltered
			// stage adds one, and each noisy derivative stage adds two. For example, a
			// HighPassFiltered stage whose parent is DerivativeNoisy gives 1 + 2 = 3.
			int times = 0;

			var def = rule.LeftValue;

			while ( def != null )
			{
				if ( def.Property == AnalysisProperty.Frequency && def.Quantity != QuantityType.MeasuredFrequency )
				{
					// Skip extra filtering of frequency calculated from nominal fq + angle diff
					times++;
				}

				if ( def.Processing == AnalysisProcessing.DerivativeHarmonics )
				{
					times++;
				}

				if ( def.Processing == AnalysisProcessing.DerivativeNoisy || def.Processing == AnalysisProcessing.DerivativeHarmonicsNoisy )
				{
					times += 2;
				}

				if ( def.Processing == AnalysisProcessing.HighPassFiltered )
				{
					times++;
				}

				def = def.ParentValue;
			}

			if ( times > 0 )
				return new ValueCheckerWithTimeGapSkipping( rule, 1, times );

			return new ValueChecker( rule );
		}

		public virtual IAnalysisResult CheckValue( double value, long timestamp, long previousTimestamp, ProcessingFlags flags )
		{
			// With Both, the absolute deviation is tested. Negative flips the sign, so a value
			// above the expected value counts as positive. Other directions keep ExpectedValue
			// minus value. Example: expected 50, value 50.3, threshold 0.2 and Both give 0.3 >
			// 0.2, so Error. Equalling the threshold is still Valid.
			var diff = _rule.ExpectedValue - value;

			switch ( _rule.Direction )
			{
				case ThresholdDirection.Both:
					diff = Math.Abs( diff );
					break;
				case ThresholdDirection.Negative: // diff is ExpectedValue - value, so * -1 to invert it
					diff = -diff;
					break;
			}

			DateTime? prevTime = null;
			// A non-positive previous timestamp is treated as absent and leaves
			// PreviousTimeExaminedUTC null.
			if ( previousTimestamp > 0 )
			{
				prevTime = previousTimestamp.ToDateTimeUtc();
			}

			// diff = frame - reference
			var type = diff > _rule.ErrorThreshold ? AnalysisResultType.Error : AnalysisResultType.Valid;

			return new AnalysisResult
			       {
				       Type = type,
				       Value = value,
				       AbsError = diff,
				       TimeExaminedUTC = timestamp.ToDateTimeUtc(),
				       PreviousTimeExaminedUTC = prevTime,
				       Flags = flags
			       };
		}
	}
}
