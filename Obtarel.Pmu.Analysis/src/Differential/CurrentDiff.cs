/*
 * Evaluates a restrained differential check on two phasors: the operate quantity is the magnitude
 * of their sum and the restrain quantity is the sum of their magnitudes. IsTriggered compares the
 * two against a three-segment characteristic taken from DiffThresholdSettings.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.Differential
{
    public struct CurrentDiff
    {
        
        private readonly double _operate;
        private readonly double _restrain;

        public double Operate => _operate;

        public double Restrain => _restrain;

        public CurrentDiff(double operate, double restrain)
        {
            _operate = operate;
            _restrain = restrain;
        }

        public CurrentDiff(VectorValue a, VectorValue b)
        {
            _operate = (a + b).Amplitude;
            _restrain = a.Amplitude + b.Amplitude;
        }

        public CurrentDiff(MathExt.Vector a, MathExt.Vector b)
        {
            _operate = (a + b).Abs;
            _restrain = a.Abs + b.Abs;
        }

        /// <summary>
        /// Worked case: with idminAmp 0.2, endS1Amp 1, endS2Amp 3 and slopeS2 0.5, a restrain of 2
        /// and an operate of 0.6 give idmin = 0.5*(2-1)+0.2 = 0.7, so this returns false.
        /// </summary>
        public bool IsTriggered(DiffThresholdSettings thresholds)
        {
            if (_operate < thresholds.idminAmp)
            {
                return false;
            }

            if (_restrain < thresholds.endS1Amp)
            {
                return true;
            }

            double idmin = 0;
            if (_restrain < thresholds.endS2Amp)
            {
                idmin = thresholds.slopeS2 * (_restrain - thresholds.endS1Amp) + thresholds.idminAmp;
            }
            else
            {
                idmin = thresholds.slopeS3 * (_restrain - thresholds.endS2Amp) + thresholds.iAtEndS2Amp;
            }
            return (_operate >= idmin);
        }

    }
}
