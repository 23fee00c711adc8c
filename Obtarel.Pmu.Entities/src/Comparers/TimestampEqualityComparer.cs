/*
 * Equality for timestamps. An equal Id decides at once; otherwise time received, message counter,
 * quality info, reported ticks and GPS status must all match.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class TimestampEqualityComparer : IEqualityComparer<Timestamp>, IEqualityComparer
    {
        private static readonly TimestampEqualityComparer _instance = new TimestampEqualityComparer();

        public static TimestampEqualityComparer Instance
        {
            get { return _instance; }
        }

        public bool Equals(Timestamp x, Timestamp y)
        {
            if(x == null)
                return y == null;

            if(y == null)
                return false;

            if(x.Id == y.Id)
                return true;

            return x.TimeReceived == y.TimeReceived && x.MessageCounter == y.MessageCounter &&
                   x.QualityInfo == y.QualityInfo && x.ReportedTicks == y.ReportedTicks && x.GpsStatus == y.GpsStatus;
        }

        public int GetHashCode(Timestamp obj)
        {
            // Multiplication binds tighter than ^, so this is (MessageCounter hash * 31) XOR the
            // ReportedTicks hash. The field comparison in Equals also requires both of these to
            // match.
            return obj.MessageCounter.GetHashCode() * 31 ^ obj.ReportedTicks.GetHashCode();
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as Timestamp, y as Timestamp);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as Timestamp);
        }
    }
}
