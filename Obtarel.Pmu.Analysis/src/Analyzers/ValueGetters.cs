/*
 * Concrete value getters. ChainValueGetter applies one processing stage to its parent getter's
 * output: none, PT1 low-pass, high-pass as signal minus low-pass, or a derivative. The leaf
 * getters read battery voltage, frame delay or GPS status from a preprocessed frame. Each getter
 * builds its function once in the constructor and captures any filter or derivator. State
 * therefore persists between GetValue calls, and a getter belongs to one time-ordered frame
 * stream.
 */
using System;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Analysis.Preprocessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	internal class ChainValueGetter : IValueGetter
	{
		private readonly Func<IPreprocessedFrame, double> _processing;

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger( typeof( ChainValueGetter ) );

		public ChainValueGetter( IValueGetter getter, ValueDefinition def )
		{
			// tau falls back to 5.0. Each chain level creates its own filter, so stages never
			// share filter state.
			var tau = def.ProcessingParams.GetOrDefault( "tau", 5.0 );
			var processingFilter = new PT1Filter( tau ).UseInternalTimeTracking();

			switch ( def.Processing )
			{
				case AnalysisProcessing.NoProcessing:
					_processing = f => getter.GetValue( f );
					break;

				case AnalysisProcessing.LowPassFiltered:
					_processing = f => processingFilter.Process( getter.GetValue( f ), f.Timestamp );
					break;

				case AnalysisProcessing.HighPassFiltered:
					// High-pass is the parent value minus its low-passed value. A constant input
					// therefore tends toward 0 as the filter settles.
					_processing = f => getter.GetValue( f ) - processingFilter.Process( getter.GetValue( f ), f.Timestamp );
					break;

				case AnalysisProcessing.DerivativeHarmonics:
					// The angle-aware derivator is chosen when this stage or its direct parent is
					// an angle. A derivative of an angle-valued stage therefore still removes
					// wrap-around.
					if ( def.Property == AnalysisProperty.Angle || ( def.ParentValue != null && def.ParentValue.Property == AnalysisProperty.Angle ) )
					{
						var derivator = new AngleDerivator();

						_processing = f => derivator.GetDiff( getter.GetValue( f ), f.Timestamp );
					}
					else
					{
						var derivator = new SimpleDerivator();

						_processing = f => derivator.GetDiff( getter.GetValue( f ), f.Timestamp );
					}
					break;

				default:
					// Any other processing mode throws when the getter is built.
					throw new System.NotImplementedException( "def.Processing: " + def.Processing );
			}
		}

		public double GetValue( IPreprocessedFrame frame )
		{
			return _processing( frame );
		}
	}

	internal class BatteryVoltageGetter : IValueGetter
	{
		private readonly Func<IPreprocessedFrame, double> _getter;

		public BatteryVoltageGetter( ValueDefinition def )
		{
			// Filtering uses the frame's own BatteryVoltage channel through GetFilteredValue(tau)
			// rather than a local PT1. The derivative uses a derivator owned by this getter.
			var tau = def.ProcessingParams.GetOrDefault( "tau", 5.0 );
			var derivator = new SimpleDerivator();

			switch ( def.Processing )
			{
				case AnalysisProcessing.NoProcessing:
					_getter = f => f.BatteryVoltage.Actual;
					break;

				case AnalysisProcessing.LowPassFiltered:
					_getter = f => f.BatteryVoltage.GetFilteredValue( tau );
					break;

				case AnalysisProcessing.HighPassFiltered:
					_getter = f => f.BatteryVoltage.Actual - f.BatteryVoltage.GetFilteredValue( tau );
					break;

				case AnalysisProcessing.DerivativeHarmonics:
					_getter = f => derivator.GetDiff( f.BatteryVoltage.Actual, f.Timestamp );
					break;

				default:
					throw new System.NotImplementedException( "def.Processing: " + def.Processing );
			}
		}

		public double GetValue( IPreprocessedFrame frame )
		{
			return _getter( frame );
		}
	}

	internal class GpsStatusValidGetter : IValueGetter
	{
		public GpsStatusValidGetter( ValueDefinition def )
		{

		}

		public double GetValue( IPreprocessedFrame frame )
		{
			var gpsError = frame.Flags.IsFlagSet( ProcessingFlags.GpsError );

			// The result is 1 for a frame without the GpsError flag and 0 for one with it, so GPS
			// validity can be thresholded as a number.
			return gpsError ? 0 : 1;
		}
	}

	internal class FrameCommDelayRtGetter : IValueGetter
	{
		private readonly Func<IPreprocessedFrame, double> _getter;

		public FrameCommDelayRtGetter( ValueDefinition def )
		{
			// Works like BatteryVoltageGetter, but on the frame's FrameDelay channel.
			var tau = def.ProcessingParams.GetOrDefault( "tau", 5.0 );
			var derivator = new SimpleDerivator();

			switch ( def.Processing )
			{
				case AnalysisProcessing.NoProcessing:
					_getter = f => f.FrameDelay.Actual;
					break;

				case AnalysisProcessing.LowPassFiltered:
					_getter = f => f.FrameDelay.GetFilteredValue( tau );
					break;

				case AnalysisProcessing.HighPassFiltered:
					_getter = f => f.FrameDelay.Actual - f.FrameDelay.GetFilteredValue( tau );
					break;

				case AnalysisProcessing.DerivativeHarmonics:
					_getter = f => derivator.GetDiff( f.FrameDelay.Actual, f.Timestamp );
					break;

				default:
					throw new System.NotImplementedException( "def.Processing: " + def.Processing );
			}
		}

		public double GetValue( IPreprocessedFrame frame )
		{
			return _getter( frame );
		}
	}
}
