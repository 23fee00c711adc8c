/*
 * ValueGetter.CreateFor turns a value definition into a getter. A definition with a parent becomes
 * a ChainValueGetter that processes the parent getter's output, recursing down to a root whose
 * quantity type picks the concrete getter. AngleDerivator and SimpleDerivator compute a time
 * derivative from successive value and timestamp calls, keeping the last two distinct samples. The
 * angle version normalises the step first.
 */
using System;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Analyzers
{
	public class ValueGetter
	{
		public static IValueGetter CreateFor( ValueDefinition def )
		{
			// Only the root definition's Quantity is inspected. The processing at every level
			// above the root is applied by ChainValueGetter.
			if ( def.ParentValue != null )
				return new ChainValueGetter( CreateFor( def.ParentValue ), def );

			switch ( def.Quantity )
			{
				case QuantityType.Voltage:
				case QuantityType.Current:
					return new VectorValueGetter( def );

				case QuantityType.Power:
				case QuantityType.Impedance:
					return new PowerValueGetter( def );

				case QuantityType.MeasuredFrequency:
					return new MeasuredFrequencyValueGetter( def );

				case QuantityType.BatteryVoltage:
					return new BatteryVoltageGetter( def );

				case QuantityType.CpuTemperature:
					return new CpuTemperatureGetter( def );

				case QuantityType.FrameCommDelayRt:
					return new FrameCommDelayRtGetter( def );

				case QuantityType.GpsStatusValid:
					return new GpsStatusValidGetter( def );

				// A quantity with no getter fails when the getter is built.
				default:
					throw new System.NotImplementedException( "def.Quantity: " + def.Quantity );
			}
		}
	}

	/// <summary>
	/// Angle derivator
	/// </summary>
	public class AngleDerivator
	{
		/// <summary>
		/// These hold the two most recent distinct timestamps and their values. A previous
		/// timestamp of zero means no sample has been seen yet.
		/// </summary>
		private long _previousTimestamp;
		private long _currentTimestamp;

		private double _previousValue = Double.NaN;
		private double _currentValue = Double.NaN;

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger( typeof( AngleDerivator ) );

		/// <returns> in degrees per second</returns>
		public double GetDiff( double value, long timestamp )
		{
			// A sample older than the current one returns NaN and leaves the state untouched.
			if ( timestamp < _currentTimestamp )
				return double.NaN;

			// The first call only seeds both slots, because no derivative exists yet.
			if ( _previousTimestamp == 0 )
			{
				_previousTimestamp = timestamp;
				_currentTimestamp = timestamp;

				_previousValue = value;
				_currentValue = value;

				return double.NaN;
			}

			// A repeated timestamp keeps the stored pair. The new value is ignored, and the
			// previous derivative is returned again.
			if ( _currentTimestamp != timestamp )
			{
				_previousTimestamp = _currentTimestamp;
				_previousValue = _currentValue;

				_currentTimestamp = timestamp;
				_currentValue = value;
			}

			// Equal stored timestamps, possible only right after seeding, give NaN. A NaN or
			// infinite input also gives NaN, but if its timestamp is new it has already been
			// stored as the current value.
			if ( _previousTimestamp >= _currentTimestamp || value.IsNaNOrInfinite() )
				return double.NaN;

			var deltaT = ( _currentTimestamp - _previousTimestamp ) / (double) TimeSpan.TicksPerSecond;

			// The step is normalised before dividing, so wrap-around of the raw step is removed.
			return PhasorCalculator.NormalizeAngle( _currentValue - _previousValue ) / deltaT;
		}
	}

	/// <summary>
	/// Simple derivator
	/// </summary>
	public class SimpleDerivator
	{
		private long _previousTimestamp;
		private long _currentTimestamp;

		private double _previousValue = Double.NaN;
		private double _currentValue = Double.NaN;

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger( typeof( SimpleDerivator ) );

		/// <summary>
		/// Uses the same state handling as AngleDerivator, but without angle normalisation.
		/// </summary>
		public double GetDiff( double value, long timestamp )
		{
			if ( timestamp < _currentTimestamp )
				return double.NaN;

			if ( _previousTimestamp == 0 )
			{
				_previousTimestamp = timestamp;
				_currentTimestamp = timestamp;

				_previousValue = value;
				_currentValue = value;

				return double.NaN;
			}

			if ( _currentTimestamp != timestamp )
			{
				_previousTimestamp = _currentTimestamp;
				_previousValue = _currentValue;

				_currentTimestamp = timestamp;
				_currentValue = value;
			}

			if ( _previousTimestamp >= _currentTimestamp || value.IsNaNOrInfinite() )
				return double.NaN;

			var deltaT = ( _currentTimestamp - _previousTimestamp ) / (double) TimeSpan.TicksPerSecond;

			// Ticks are converted to seconds. Values 10 and 12 taken 1,000,000 ticks (0.1 s) apart
			// give (12 - 10) / 0.1 = 20 per second.
			return ( _currentValue - _previousValue ) / deltaT;
		}
	}
}
