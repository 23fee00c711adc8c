/*
 * Third-order recursive low-pass filter over one stream of doubles. Each accepted reading is
 * divided by GAIN into a four-slot input history. The output weights those inputs 1, 3, 3, 1 and
 * adds scaled copies of the three previous outputs.
 */
using System.Linq;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    internal class BesselValueFilter
    {
        /// <summary>
        /// Gain
        /// </summary>
        private const double GAIN = 2.711023309e2;

        private const int ORDER = 3;

        private readonly double? _initialOutput;

        private int _inputCount = 0;

        private readonly double[] _xv = new double[ORDER + 1];
        private readonly double[] _yv = new double[ORDER + 1];

        public BesselValueFilter(double? initialOutput)
        {
            _initialOutput = initialOutput;
            // A given initial output fills the whole output history, so the recursion starts from
            // that level and the warm-up readings do not change it.
            if (initialOutput != null)
            {
                _yv[0] = initialOutput.Value;
                _yv[1] = initialOutput.Value;
                _yv[2] = initialOutput.Value;
                _yv[3] = initialOutput.Value;
            }
        }

        /// <summary>
        ///  Uses a simple bessel order 3 filter
        ///  The bessel filter has perfect 0 lag at dc  
        /// </summary>
        /// <param name="reading">The reading</param>
        /// <returns>Filtered reading</returns>
        public double Filter(double reading)
        {
            // Non-finite readings return NaN before the histories shift or the counter moves, so
            // they are skipped entirely.
            if (reading.IsNaNOrInfinite())
                return double.NaN;

            _xv[0] = _xv[1];
            _xv[1] = _xv[2];
            _xv[2] = _xv[3];
            _xv[3] = reading / GAIN;
            // The counter is tested before it is incremented, so counts 0, 1 and 2 return NaN, and
            // the fourth accepted reading gives the first output.
            if (_inputCount++ < ORDER)
            {
                // The seed is recomputed on each warm-up reading. After a first reading of 8 the
                // inputs hold 0, 0, 0, 8/GAIN, so the seed is 2. After a second reading of 8 the
                // seed becomes 4.
                if (_initialOutput == null)
                {
                    // The output history is seeded with the average of the inputs. Unfilled
                    // slots count as 0 in that average.
                    double val = _xv.Average() * GAIN;
                    if (val.IsNaNOrInfinite())
                        val = 0.0;
                    _yv[0] = val;
                    _yv[1] = val;
                    _yv[2] = val;
                    _yv[3] = val;
                }
                return double.NaN;
            }

            _yv[0] = _yv[1];
            _yv[1] = _yv[2];
            _yv[2] = _yv[3];
            // Here ORDER also serves as the weight 3 on the two middle inputs.
            _yv[3] = (_xv[0] + _xv[3]) + ORDER * (_xv[1] + _xv[2])
                     + (0.4226750651 * _yv[0])
                     + (-1.6550518354 * _yv[1])
                     + (2.2028676179 * _yv[2]);

            return _yv[3];
        }
    }
}
