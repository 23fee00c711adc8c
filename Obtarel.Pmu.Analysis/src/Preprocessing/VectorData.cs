/*
 * Holds the filtered amplitude, angle and frequency snapshots of one phasor for a frame, as built
 * by VectorPreprocessor; Abs exposes the amplitude.
 */
namespace Obtarel.Pmu.Analysis.Preprocessing
{
	public class VectorData
	{
		private readonly PreprocessedValue<double> _amplitude;
		private readonly PreprocessedValue<double> _angle;
		private readonly PreprocessedValue<double> _frequency;

		public PreprocessedValue<double> Abs => _amplitude;
		public PreprocessedValue<double> Angle => _angle;
		public PreprocessedValue<double> Frequency => _frequency;

		public VectorData(PreprocessedValue<double> amp, PreprocessedValue<double> angle, PreprocessedValue<double> frequency)
		{
			_amplitude = amp;
			_angle = angle;
			_frequency = frequency;
		}
	}
}
