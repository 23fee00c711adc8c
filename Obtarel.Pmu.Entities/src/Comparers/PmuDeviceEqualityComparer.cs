/*
 * Equality for PMU devices. An equal Id decides at once; otherwise network id, creation date,
 * active flag, name, description and fps must all match.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class PmuDeviceEqualityComparer : IEqualityComparer<PmuDevice>, IEqualityComparer
    {
        private static readonly PmuDeviceEqualityComparer _instance = new PmuDeviceEqualityComparer();

        public static PmuDeviceEqualityComparer Instance
        {
            get { return _instance; }
        }

        public bool Equals(PmuDevice x, PmuDevice y)
        {
            if(x == null)
                return y == null;

            if(y == null)
                return false;

            if(x.Id == y.Id)
                return true;

            return x.NetworkID == y.NetworkID && x.DateCreated == y.DateCreated && x.IsActive == y.IsActive &&
                   x.Name == y.Name && x.Description == y.Description && x.Fps == y.Fps;
        }

        public int GetHashCode(PmuDevice obj)
        {
            // Mixes NetworkID with DateCreated's hash shifted right by 16. The shift drops the low
            // 16 bits, so dates whose hashes differ only there add the same term.
            return ((17 * 31) + obj.NetworkID.GetHashCode()) * 31 + (obj.DateCreated.GetHashCode() >> 16);
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as PmuDevice, y as PmuDevice);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as PmuDevice);
        }
    }
}
