/*
 * Names the quantity an analysis works on: values 0 to 5, short aliases of those, then further
 * values 6 to 10.
 */
namespace Obtarel.Pmu.Entities
{
    public enum AnalysisProperty
    {
        Undefined = 0,
        Angle = 1,
        Magnitude = 2,
        Frequency = 3,
        Real = 4,
        Imaginary = 5,

        None = Undefined,
        Phase = Angle,
        Abs = Magnitude,
        Freq = Frequency,
        Imag = Imaginary,
        /// <summary>
        /// Analog shares value 2 with Magnitude and Abs, so they cannot be told apart at run time.
        /// </summary>
        Analog = Magnitude,
        Phasor = 6,
        Fundamental = 7,
        Oscillation = 8,
        Source = 9,
        Status = 10,
    }
}
