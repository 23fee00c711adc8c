using Obtarel.Extensions;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
	/// <summary>
	/// First-order DC blocker, y[n] = x[n] - x[n-1] + factor * y[n-1]: removes the constant part
	/// of a signal and keeps its oscillations. Invalid input resets it, like DcAndStepBlocker.
	/// </summary>
	public class DcBlocker
	{
		private readonly double _factor;
		private bool _started;
		private double _previousSample;
		private double _output;

		public DcBlocker(double factor)
		{
			_factor = factor;
		}

		public double Process(double sample)
		{
			if (sample.IsNaNOrInfinite())
			{
				_started = false;
				return double.NaN;
			}

			_output = _started ? sample - _previousSample + _factor * _output : 0;
			_started = true;
			_previousSample = sample;
			return _output;
		}
	}
}
