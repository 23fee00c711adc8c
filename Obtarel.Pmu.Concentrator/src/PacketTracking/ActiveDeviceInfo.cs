/*
 * Tracks one device by its network number, restarting an elapsed timer whenever the device is
 * heard from. Equality and hashing use only that number, so two records for the same device match
 * as keys in sets and dictionaries.
 */
namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    using System;

    using Obtarel.Timers;

    public class ActiveDeviceInfo : IEquatable<ActiveDeviceInfo>
    {
        private readonly int _networkId;

        private ElapsedTimer _lastSeen = ElapsedTimer.Create(true);

        public ActiveDeviceInfo(int pmuId)
        {
            _networkId = pmuId;
        }

        public DateTime LastSeen => _lastSeen.LastTimeReset();

        public int NetworkId => _networkId;

        public void ResetTime()
        {
            _lastSeen.Reset();
        }

        /// <summary>
        /// A device counts as alive while fewer than ten seconds have elapsed since the last reset,
        /// so 9 counts as alive and 10 does not.
        /// </summary>
        public bool IsAlive => _lastSeen.SecondsElapsed64 < 10;

        public bool Equals(ActiveDeviceInfo other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return NetworkId == other.NetworkId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ActiveDeviceInfo);
        }

        public override int GetHashCode()
        {
            // Returning the number itself keeps equal records hashing alike.
            return _networkId;
        }
    }
}
