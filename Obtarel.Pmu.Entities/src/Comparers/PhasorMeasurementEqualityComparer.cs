/*
 * Treats two phasor measurements as equal when their ReportedTicks match, ignoring every other
 * property, and hashes on that same value.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class PhasorMeasurementEqualityComparer : IEqualityComparer<PhasorMeasurement>, IEqualityComparer
    {
        private static readonly PhasorMeasurementEqualityComparer _instance = new PhasorMeasurementEqualityComparer();

        public static PhasorMeasurementEqualityComparer Instance
        {
            get { return _instance; }
        }

        public bool Equals(PhasorMeasurement x, PhasorMeasurement y)
        {
            if(x == null)
                return y == null;

            if(y == null)
                return false;

            // Measurements with the same ticks but different values compare equal, so a set using
            // this comparer keeps one per timestamp.
            return x.ReportedTicks == y.ReportedTicks;
        }

        public int GetHashCode(PhasorMeasurement obj)
        {
            return obj.ReportedTicks.GetHashCode();
        }

        public bool Equals(object x, object y)
        {
            // Arguments that are not phasor measurements become null before comparison.
            return Equals(x as PhasorMeasurement, y as PhasorMeasurement);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as PhasorMeasurement);
        }
    }
}
