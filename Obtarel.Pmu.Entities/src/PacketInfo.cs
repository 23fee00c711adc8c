/*
 * Immutable snapshot of a packet stream: its status, current frame rate, a counter-to-time offset
 * and an optional requested rate. Changing the request never mutates an instance, because
 * SetActiveRequest and ClearActiveRequest return copies that carry the other fields over. Equality
 * compares every field, and rates are compared through their Value.
 */
using System;

namespace Obtarel.Pmu.Entities
{
    public class PacketInfo : IEquatable<PacketInfo>
    {
        private readonly PacketStatus _status;
        private readonly Fps _speed;
        private readonly bool _requestActive;
        private readonly Fps _requestSpeed;
        private readonly long _counterToTimeOffset;

        public PacketStatus Status { get { return _status; } }
        public Fps Speed { get { return _speed; } }
        public bool IsRequestActive { get { return _requestActive; } }
        public Fps RequestSpeed { get { return _requestSpeed; } }
        public long CounterToTimeOffset { get { return _counterToTimeOffset; } }

        public PacketInfo(PacketStatus status, Fps speed, long counterToTimeOffset, Fps requestSpeed) {
            _speed = speed;
            _status = status;
            _counterToTimeOffset = counterToTimeOffset;
            _requestSpeed = requestSpeed;
            // The active flag is derived rather than passed in, so it always agrees with the
            // request speed: any speed other than stopped counts as an active request.
            _requestActive = !_requestSpeed.IsStopped();
        }

        /// <summary>
        /// Builds an instance with no pending request, since Fps.Stopped makes IsRequestActive
        /// false; the delta argument is stored as the counter-to-time offset.
        /// </summary>
        public PacketInfo(PacketStatus status, Fps speed, long utcReceivedTimeDelta) 
            : this(status, speed, utcReceivedTimeDelta, Fps.Stopped) {
        }


        public PacketInfo SetActiveRequest(Fps requestSpeed) {
            return new PacketInfo(_status, _speed, _counterToTimeOffset, requestSpeed);
        }

        public PacketInfo ClearActiveRequest() {
            return new PacketInfo(_status, _speed, _counterToTimeOffset);
        }

        public bool Equals(PacketInfo other) {
            if (other == null)
                return false;
            return _status == other.Status &&
                   _speed.Value == other.Speed.Value &&
                   _requestActive == other.IsRequestActive &&
                   _requestSpeed.Value == other.RequestSpeed.Value &&
                   _counterToTimeOffset == other.CounterToTimeOffset;
        }

        public override bool Equals(object obj) {
            return Equals(obj as PacketInfo);
        }

        /// <summary>
        /// Request fields are left out, so instances that differ only in their request share a
        /// hash, which stays consistent with Equals.
        /// </summary>
        public override int GetHashCode() {
            unchecked {
                int hashCode = 397 * 31;
                hashCode = (hashCode * 31) + _status.GetHashCode();
                hashCode = (hashCode * 31) + _speed.GetHashCode();
                hashCode = (hashCode * 31) + _counterToTimeOffset.GetHashCode();
                return hashCode;
            }
        }

        public override string ToString() {
            // Request state and the offset are not part of the text.
            return _status + " at " + _speed;
        }
    }
}
