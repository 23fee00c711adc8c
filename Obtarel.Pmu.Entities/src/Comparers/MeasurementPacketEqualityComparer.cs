/*
 * Equality for measurement packets. Header fields are compared one by one, then
 * MeasurementEqualityComparer is asked about the two packets, and the last step compares only the
 * counts of their Measurements lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class MeasurementPacketEqualityComparer : IEqualityComparer<MeasurementPacket>, IEqualityComparer
    {
        private static readonly MeasurementPacketEqualityComparer _instance = new MeasurementPacketEqualityComparer();

        public static MeasurementPacketEqualityComparer Instance
        {
            get { return _instance; }
        }

        public bool Equals(MeasurementPacket x, MeasurementPacket y)
        {
            if(x == null)
                return y == null;

            if(y == null)
                return false;

            // There is no Id shortcut here; every header field below must match.
            if(x.TimeReceived != y.TimeReceived)
                return false;

            if(x.MessageCounter != y.MessageCounter)
                return false;

            if(x.QualityInfo != y.QualityInfo)
                return false;

            if(x.ReportedTicks != y.ReportedTicks)
                return false;

            if(x.GpsStatus != y.GpsStatus)
                return false;

            if(x.DeviceId != y.DeviceId)
                return false;

            if(x.Resolution != y.Resolution)
                return false;

            if(x.Status != y.Status)
                return false;

            if(!MeasurementEqualityComparer.Instance.Equals(x, y))
                return false;


            return x.Measurements.Count == y.Measurements.Count;
        }

        public int GetHashCode(MeasurementPacket obj)
        {
            // Hashes on DeviceId and whole seconds of ReportedTicks, both of which Equals requires
            // to match, so equal packets hash alike. For example, DeviceId 5 at 3 s gives 5 ^ 303
            // = 298.
            return obj.DeviceId ^ (int)((obj.ReportedTicks / TimeSpan.TicksPerSecond) * 101);
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as MeasurementPacket, y as MeasurementPacket);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as MeasurementPacket);
        }
    }
}
