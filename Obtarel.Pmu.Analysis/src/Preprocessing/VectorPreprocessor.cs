/*
 * Filters one phasor stream. Each Process call splits the vector into amplitude, angle and a
 * frequency estimate from the angle change since the previous call, and feeds each part to its own
 * ValuePreprocessor.
 */
using System;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Preprocessing
{
	internal class VectorPreprocessor
	{
		private readonly double _gridFrequency;
		private ValuePreprocessor _angle = new ValuePreprocessor();
		private ValuePreprocessor _amplitude = new ValuePreprocessor();
		private ValuePreprocessor _frequency = new ValuePreprocessor();
		private long _previousTime;

		private VectorData _previousFrame;

		public ValuePreprocessor Angle => _angle;
		public ValuePreprocessor Amplitude => _amplitude;
		public ValuePreprocessor Frequency => _frequency;

		public VectorPreprocessor(double gridFrequency)
		{
			_gridFrequency = gridFrequency;
		}

		public VectorData Process(long timestamp, VectorValue vector)
		{
			// On the first call or a non-increasing timestamp, filters get one day as elapsed time
			// and no frequency is computed.
			double elapsed = 60 * 60 * 24;
			double elapsedSeconds = 0;
			if (timestamp > _previousTime && _previousTime != 0)
			{
				elapsed = (timestamp - _previousTime) / (double) TimeSpan.TicksPerSecond;
				elapsedSeconds = elapsed;
			}
			_previousTime = timestamp;

			float valueAmp = vector.Amplitude;
			double valueAngle = double.NaN;
			double valueFreq = double.NaN;

			// At 0.2 or less (per unit for scaled voltages), angle and frequency are NaN.
			if (valueAmp > 0.2)
			{
				valueAngle = vector.Angle;
				if (elapsedSeconds > 0)
				{
					valueFreq = CalculateFrequency(valueAngle, _angle.Value, elapsedSeconds);
				}
			}

			_angle.Process(valueAngle, elapsed);
			_amplitude.Process(valueAmp, elapsed);
			_frequency.Process(valueFreq, elapsed);

			_previousFrame = new VectorData(_amplitude.Preprocessed, _angle.Preprocessed, _frequency.Preprocessed);

			return _previousFrame;
		}

		public VectorData Value => _previousFrame;

		private double CalculateFrequency(double currentAngle, double prevAngle, double elapsedSeconds)
		{
			// Example: at a 50 Hz grid, an angle advance of 0.0314 rad in 0.02 s gives
			// 0.0314/0.02/2π ≈ 0.25, so 50.25 Hz.
			return (PhasorCalculator.NormalizeAngleRadian(currentAngle - prevAngle) / elapsedSeconds / 2 / Math.PI) +
				   _gridFrequency;
		}
	}
}
