/*
 * Keeps a decaying average: the first value seeds it, and each later value moves it a 1/tau share
 * of the gap.
 */
using System.Collections.Concurrent;

namespace Obtarel.Diagnostics
{
    public class DecayingAverage
    {
        private double? speed;
        private readonly double _tau = 5;

        public DecayingAverage(double tau)
        {
            _tau = tau;
        }

        public void Update(double newValue)
        {
            if (!speed.HasValue)
            {
                speed = newValue;
                return;
            }

            // Tau 5, average 10 and value 20 give 12.
            speed = speed + (newValue - speed) / _tau;
        }

        public double Average => speed ?? 0;
    }
}
