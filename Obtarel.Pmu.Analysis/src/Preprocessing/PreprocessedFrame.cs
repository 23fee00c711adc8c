/*
 * Holds the immutable result of one FramePreprocessor.Process call. It carries timestamps in
 * ticks, processing flags, filtered voltage and current phasors, active and reactive power, and
 * the filtered scalar channels. Every field is set once in the constructor and exposed only
 * through getters. The value objects are snapshots built for this frame, but their lazy filter
 * delegates still reach the live preprocessors.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	internal class PreprocessedFrame : IPreprocessedFrame
	{
		private readonly long _timestamp;
		/// <summary>
		/// Timestamp of the frame processed before this one; it is 0 for the first frame of a
		/// preprocessor.
		/// </summary>
		private readonly long _prevTimestamp;
		/// <summary>
		/// TimeMismatch is set when the GPS status was not Locked.
		/// </summary>
		private readonly ProcessingFlags _flags;

		private readonly IPreprocessedValues _voltage;
		private readonly IPreprocessedValues _current;
		private readonly IPreprocessedPowerValues _activePower;
		private readonly IPreprocessedPowerValues _reactivePower;
		/// <summary>
		/// Its actual value is NaN when phase 1 voltage was too low and suppression was enabled.
		/// </summary>
		private readonly IPreprocessedValue<double> _measuredFrequency; 
		private readonly IPreprocessedValue<double> _batteryVoltage;
		private readonly IPreprocessedValue<double> _cpuTemperature;
		private readonly IPreprocessedValue<double> _frameDelay;

		public long Timestamp => _timestamp;
		public long PreviousTimestamp => _prevTimestamp;
		public ProcessingFlags Flags => _flags;
		public IPreprocessedValues Voltage => _voltage;
		public IPreprocessedValues Current => _current;
		public IPreprocessedPowerValues ActivePower => _activePower;
		public IPreprocessedPowerValues ReactivePower => _reactivePower;
		public IPreprocessedValue<double> MeasuredFrequency => _measuredFrequency;
		public IPreprocessedValue<double> BatteryVoltage => _batteryVoltage;
		public IPreprocessedValue<double> CpuTemperature => _cpuTemperature;
		public IPreprocessedValue<double> FrameDelay => _frameDelay;

		public PreprocessedFrame(long time, long previousTime, ProcessingFlags flags,
			IPreprocessedValues voltage, 
			IPreprocessedValues current,
			IPreprocessedPowerValues activePower,
			IPreprocessedPowerValues reactivePower,
			IPreprocessedValue<double> measuredFrequency,
			IPreprocessedValue<double> batteryVoltage, 
			IPreprocessedValue<double> cpuTemp,
			IPreprocessedValue<double> frameDelay)
		{
			_timestamp = time;
			_prevTimestamp = previousTime;
			_flags = flags;
			_voltage = voltage;
			_current = current;
			_activePower = activePower;
			_reactivePower = reactivePower;
			_measuredFrequency = measuredFrequency;
			_batteryVoltage = batteryVoltage;
			_cpuTemperature = cpuTemp;
			_frameDelay = frameDelay;
		}
	}
}
