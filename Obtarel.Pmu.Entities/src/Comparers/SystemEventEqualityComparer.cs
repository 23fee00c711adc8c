/*
 * Equality for system events. An equal Id decides at once; otherwise network id, type, detection
 * time, reason, message counter and additional info must all match.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.Comparers
{
    public class SystemEventEqualityComparer : IEqualityComparer<SystemEvent>, IEqualityComparer
    {
        private static readonly SystemEventEqualityComparer _instance = new SystemEventEqualityComparer();

        public static SystemEventEqualityComparer Instance
        {
            get { return _instance; }
        }

        public bool Equals(SystemEvent x, SystemEvent y)
        {
            if(x == null)
                return y == null;

            if(y == null)
                return false;

            if(x.Id == y.Id)
                return true;

            return x.NetworkId == y.NetworkId && x.Type == y.Type && x.TimeDetected == y.TimeDetected &&
                   x.Reason == y.Reason && x.MessageCounter == y.MessageCounter && x.AdditionalInfo == y.AdditionalInfo;
        }

        public int GetHashCode(SystemEvent obj)
        {
            // A null event hashes to 0.
            if(obj == null)
                return 0;

            // Combines four fields with multiplier 31 and leaves out TimeDetected and
            // AdditionalInfo. For example, NetworkId 1 with the other three at 0 gives
            // 218*31*31*31 = 6494438.
            return ((((7 * 31) + obj.NetworkId) * 31 + (int)obj.Type) * 31 + (int)obj.Reason) * 31 + (int)obj.MessageCounter;
        }

        public bool Equals(object x, object y)
        {
            return Equals(x as SystemEvent, y as SystemEvent);
        }

        public int GetHashCode(object obj)
        {
            return GetHashCode(obj as SystemEvent);
        }
    }
}
