/*
 * Converts paired voltage and current phasor sequences into an impedance sequence U/I, built in
 * polar form as |U|/|I| at angle φU − φI; for example, 100∠30° over 10∠−20° gives 10∠50°. Zip
 * pairs the samples lazily and stops at the shorter input.
 */
using Obtarel.Pmu.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Obtarel.Pmu.Analysis.Distance
{
    ///<summary>
    ///Obliczanie impedancji w przedziale czasowym
    ///</summary>
    public class WaveformImpedanceCalculator
    {
        private readonly double? _currentThreshold;

        public WaveformImpedanceCalculator(double? currentThreshold = null)
        {
            _currentThreshold = currentThreshold;
        }

        /// <summary>
        /// Calculates impedance waveform
        /// </summary>
        /// <param name="voltage">Voltage waveform U</param>
        /// <param name="current">Current waveform I</param>
        /// <returns>Impedance waveform</returns>
        public IEnumerable<Complex> CalculateImpedance(IEnumerable<Complex> voltage, IEnumerable<Complex> current)
        {
            // With a threshold, samples whose current magnitude is below it become NaN + NaN·i so
            // callers can recognise them; without one, a zero current gives a non-finite
            // magnitude.
            if (_currentThreshold.HasValue)
              return voltage.Zip(current, (u, i) => 
                {
                    var iMag = i.Magnitude;
                    return iMag < _currentThreshold ?
                    new Complex(double.NaN, double.NaN) : 
                    Complex.FromPolarCoordinates(u.Magnitude / i.Magnitude, u.Phase - i.Phase) ;
                });
            else
                return voltage.Zip(current, (u, i) => Complex.FromPolarCoordinates(u.Magnitude / i.Magnitude, u.Phase - i.Phase));
        }


    }
}
