/*
 * Builds a packet from a Timestamp, a status and its frames, and keeps the timestamp's parts as
 * separate fields that GetTimestamp puts back together. AddMeasurement links each frame back to
 * the packet and keeps Resolution in step with the frame count. It also copies the first frame's
 * phasor values, digitals and extended flags into the packet itself, and NativeFlags likewise
 * comes from the first frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// One packet of one device: its timestamp and status, and one PhasorMeasurement per frame.
    /// The packet's own phasor columns hold the first frame, so a packet row alone gives one value
    /// per second; Resolution is the number of frames.
    /// </summary>
    public class MeasurementPacket : Measurement
    {
        /// <summary>
        /// Starts empty, so AddMeasurement also works on instances made by the protected
        /// constructor.
        /// </summary>
        private IList<PhasorMeasurement> _measurements = new List<PhasorMeasurement>();

        protected MeasurementPacket()
        {
        }

        public MeasurementPacket(int pmuId, Timestamp timestamp, PacketStatus status, IEnumerable<PhasorMeasurement> measurements)
        {
            DeviceId = pmuId;
            ReportedTicks = timestamp.ReportedTicks;
            TimeReceived = timestamp.TimeReceived;
            MessageCounter = timestamp.MessageCounter;
            QualityInfo = timestamp.QualityInfo;
            GpsStatus = timestamp.GpsStatus;
            Status = status;

            // Frames are added in the order given, so the first one enumerated supplies the
            // packet's own columns.
            foreach (var m in measurements)
                AddMeasurement(m);
        }

        public virtual int DeviceId { get; protected set; }
        public virtual int PmuId => DeviceId;
        public virtual long TimeReceived { get; protected set; }
        public virtual long MessageCounter { get; protected set; }
        public virtual long QualityInfo { get; protected set; }
        public virtual GpsStatus GpsStatus { get; protected set; }
        public virtual PacketStatus Status { get; set; }
        public virtual byte Resolution { get; protected set; }
        /// <summary>
        /// Zero for a packet with no frames.
        /// </summary>
        public virtual int NativeFlags => Measurements.Count > 0 ? Measurements[0].NativeFlags : 0;

        public virtual IList<PhasorMeasurement> Measurements
        {
            get { return _measurements; }
            // Replacing the list changes where AddMeasurement adds frames, but the packet's
            // columns and Resolution are not recomputed.
            protected set { _measurements = value; }
        }

        public virtual int MeasurementCount => Measurements.Count;

        /// <summary>
        /// The same list as Measurements, not a copy.
        /// </summary>
        public virtual IList<PhasorMeasurement> Phasors => Measurements;

        public virtual DateTime ReportedTimeUtc => new DateTime(ReportedTicks, DateTimeKind.Utc);

        /// <summary>
        /// Adds one frame. The first frame also fills the packet's own columns.
        /// </summary>
        public virtual void AddMeasurement(PhasorMeasurement measurement)
        {
            // Set on every frame, including later ones, so each frame can reach its packet.
            measurement.ParentPacket = this;
            if (Measurements.Count == 0)
            {
                SetPhasorValue(measurement.UNreal, measurement.UNimag, measurement.U1real, measurement.U1imag, measurement.U2real, measurement.U2imag,
                    measurement.U3real, measurement.U3imag, measurement.INreal, measurement.INimag, measurement.I1real, measurement.I1imag,
                    measurement.I2real, measurement.I2imag, measurement.I3real, measurement.I3imag, measurement.Freq);
                Digitals0 = measurement.Digitals0;
                ExtendedFlags0 = measurement.ExtendedFlags0;
            }
            Measurements.Add(measurement);
            // Capped at 255 to fit a byte: 300 frames give Resolution 255 while Measurements still
            // holds all 300.
            Resolution = (byte)Math.Min(byte.MaxValue, Measurements.Count);
        }

        /// <summary>
        /// A packet whose frames carry no invalid-frame reason.
        /// </summary>
        public virtual bool IsLive() => (Status & PacketStatus.FrameInvalidMask) == 0;

        /// <summary>
        /// Rebuilds the Timestamp that the constructor took apart, from the same five stored
        /// fields.
        /// </summary>
        public virtual Timestamp GetTimestamp() => new Timestamp(TimeReceived, MessageCounter, ReportedTicks, QualityInfo, GpsStatus);

        public override string ToString() => $"Packet: Pmu {DeviceId}, Counter {MessageCounter}, {ReportedTimeUtc:yyyy-MM-dd HH:mm:ss}, Status {Status}, GPS {GpsStatus}";
    }
}
