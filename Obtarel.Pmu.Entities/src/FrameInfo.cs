/*
 * Holds per-frame metadata for one measurement: FromMeasPacket copies device, clock status,
 * counter, resolution, ticks and packet status out of a packet, Fps derives the rate from
 * Resolution, and IsSaved holds the flag the tracking interface reads.
 */
using System;
using Obtarel.Core.Entities;

namespace Obtarel.Pmu.Entities
{
    public class FrameInfo : FrameTimeInfo, IEquatable<FrameInfo>, ISelfTrackIfTransient, IFrameInfo
    {
        private bool _saved;

        public virtual int PmuId { get; set; }
        public virtual GpsStatus GpsStatus { get; set; }
        public virtual PacketStatus Status { get; set; }
        public virtual byte Resolution { get; set; }

        // ReSharper disable once InconsistentNaming
        protected DateTime _LastModifiedOn { get; set; }

        /// <summary>
        /// A new Fps is built from Resolution on every read, so it always follows the current
        /// Resolution.
        /// </summary>
        public virtual Fps Fps => new Fps(Resolution);

        /// <summary>
        /// Identity rests on MessageCounter alone, so frames from different devices with the same
        /// counter compare equal; GetHashCode returns that same counter to stay consistent.
        /// </summary>
        public virtual bool Equals(FrameInfo other)
        {
            if (other == null) return false;
            return MessageCounter == other.MessageCounter;
        }

        public override bool Equals(object obj) => Equals(obj as FrameInfo);

        public override int GetHashCode()
        {
            return MessageCounter;
        }

        public static FrameInfo FromMeasPacket(MeasurementPacket meas)
        {
            return new FrameInfo()
            {
                PmuId = meas.DeviceId,
                GpsStatus = meas.GpsStatus,
                MessageCounter = (int)meas.MessageCounter,
                Resolution = meas.Resolution,
                ReportedTicks = meas.ReportedTicks,
                Status = meas.Status
            };
        }

        public virtual FrameInfo Clone() => this.ShallowCopy();

        // ISelfTrackIfTransient implementation
        public virtual bool IsSaved { get { return _saved; } set { _saved = value; } }
    }
}
