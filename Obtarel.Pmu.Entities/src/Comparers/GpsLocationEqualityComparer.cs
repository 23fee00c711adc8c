using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    /// <summary>
    /// Equal by Id, or by the same name and exact coordinates.
    /// </summary>
    public class GpsLocationEqualityComparer : IEqualityComparer<GpsLocation>, IEqualityComparer
    {
        private static readonly GpsLocationEqualityComparer _instance = new GpsLocationEqualityComparer();
        public static GpsLocationEqualityComparer Instance => _instance;

        public bool Equals(GpsLocation x, GpsLocation y)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            if (x.Id == y.Id)
            {
                return true;
            }

            return x.Name == y.Name
                   && x.Latitude == y.Latitude
                   && x.Longitude == y.Longitude;
        }

        public int GetHashCode(GpsLocation obj)
        {
            // Equal locations may match only by Id or only by name and coordinates,
            // so no single field can feed the hash without splitting equal items.
            return 17;
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as GpsLocation, y as GpsLocation);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as GpsLocation);
        }
    }
}
