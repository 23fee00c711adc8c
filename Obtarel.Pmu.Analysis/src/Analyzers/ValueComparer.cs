/*
 * Builds, once per rule, a function that reduces a left and a right frame to one difference: the
 * left value minus the reference value. The difference is angle-normalised when the left property
 * is an angle, and can then be passed through a PT1 filter. The filter is captured by the closure,
 * so its state carries across calls. One comparer should therefore see a single time-ordered
 * stream of pairs.
 */
using System;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Analysis.ChannelGetters;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class ValueComparer
	{
		private readonly Func<IPreprocessedFrame, IPreprocessedFrame, double> _comparer;
		private readonly IValueGetter _getter;
		private readonly IValueGetter _refGetter;

		public static ValueComparer CreateFor( AnalysisRule rule )
		{
			return new ValueComparer( rule );
		}

		private ValueComparer( AnalysisRule rule )
		{
			_getter = ValueGetter.CreateFor( rule.LeftValue );

			// With no right value, only the left getter is built and no comparison function is
			// set.
			if ( rule.RightValue == null )
			{
				return;
			}

			_refGetter = ValueGetter.CreateFor( rule.RightValue );

			// tau falls back to 5.0 when the rule's processing params do not define it.
			var tau = rule.ProcessingParams.GetOrDefault( "tau", 5.0 );

			var filter = new FilterHelper( new PT1Filter( tau ) );

			switch ( rule.Comparing )
			{
				case AnalysisProcessing.NoProcessing:
					// Angle differences go through NormalizeAngle so that wrap-around of the raw
					// difference is removed before the result is used.
					if ( rule.LeftValue.Property == AnalysisProperty.Angle )
					{
						_comparer = ( l, r ) =>
						            {
							            var diff = _getter.GetValue( l ) - _refGetter.GetValue( r );

							            return PhasorCalculator.NormalizeAngle( diff );
						            };
					}
					else
					{
						_comparer = ( l, r ) => _getter.GetValue( l ) - _refGetter.GetValue( r );
					}
					break;

				case AnalysisProcessing.LowPassFiltered:
					if ( rule.LeftValue.Property == AnalysisProperty.Angle )
					{
						_comparer = ( l, r ) =>
						            {
							            var time = l.Timestamp;

							            var diff = _getter.GetValue( l ) - _refGetter.GetValue( r );
							            var result = PhasorCalculator.NormalizeAngle( diff );

							            // Normalising happens before filtering, so the low-pass
							            // smooths the unwrapped difference rather than raw wrap
							            // jumps.
							            result = filter.Process( result, time );

							            return result;
						            };
					}
					else
					{
						_comparer = ( l, r ) =>
						            {
							            var diff = _getter.GetValue( l ) - _refGetter.GetValue( r );

							            return filter.Process( diff, l.Timestamp );
						            };
					}
					break;

				case AnalysisProcessing.HighPassFiltered:
					if ( rule.LeftValue.Property == AnalysisProperty.Angle )
					{
						_comparer = ( l, r ) =>
						            {
							            var diff = _getter.GetValue( l ) - _refGetter.GetValue( r );
							            var angle = PhasorCalculator.NormalizeAngle( diff );

							            // High-pass is the signal minus its low-pass output. A
							            // constant difference of 2.0 drives the PT1 output toward
							            // 2.0, so the result decays toward 0.
							            var inverseAngle = filter.Process( angle, l.Timestamp );

							            return angle - inverseAngle;
						            };
					}
					else
					{
						_comparer = ( l, r ) =>
						            {
							            var diff = _getter.GetValue( l ) - _refGetter.GetValue( r );
							            var inverseDiff = filter.Process( diff, l.Timestamp );

							            return diff - inverseDiff;
						            };
					}
					break;

				default:
					// Any other Comparing mode, such as a derivative, is rejected when the
					// comparer is built, not on first use.
					throw new NotImplementedException( "rule.Comparing: " + rule.Comparing );
			}
		}

		public double GetDifference( IPreprocessedFrame left, IPreprocessedFrame right )
		{
			return _comparer( left, right );
		}
	}
}
