/*
 * Equality for DeviceRequest objects, also used by ExportRequestEqualityComparer to match request
 * lists. Two requests are equal when both are null, when their Ids match, or when both network id
 * and status match.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class DeviceRequestEqualityComparer : IEqualityComparer<DeviceRequest>, IEqualityComparer
    {
        private static readonly DeviceRequestEqualityComparer _instance = new DeviceRequestEqualityComparer();
        public static DeviceRequestEqualityComparer Instance => _instance;

        public bool Equals(DeviceRequest x, DeviceRequest y)
        {
            if (x == null)
            {
                return y == null;
            }

            if (y == null)
            {
                return false;
            }

            // A matching Id settles equality at once, even when the network id or status differ.
            if (x.Id == y.Id)
            {
                return true;
            }

            return x.NetworkID == y.NetworkID
                   && x.Status == y.Status;
        }

        public int GetHashCode(DeviceRequest obj)
        {
            // Equality can hold through either the Id or the network id and status,
            // so every request must share one hash code.
            return 17;
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as DeviceRequest, y as DeviceRequest);
        }

        /// <summary>
        /// Anything that is not a DeviceRequest arrives as null and still hashes to the constant.
        /// </summary>
        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as DeviceRequest);
        }
    }
}
