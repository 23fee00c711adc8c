/*
 * Carries one device's measurement packet: device id, packet-level timestamp, GPS state, status
 * and native flags, plus a list of per-phasor measurement DTOs that From fills from the source
 * packet's measurements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract, ProtoInterProc(20), Serializable]
    public class MeasurementPacketDTO
        : IInterProcMessage
    {
        [ProtoMember(1)]
        public int DeviceId { get; set; }

        [ProtoMember(2)]
        public TimestampDTO Timestamp { get; set; }

        [ProtoMember(3)]
        public GpsStatus GpsStatus { get; set; }

        public PacketStatus PacketStatus { get; set; }

        // Carried as its 64-bit value: protobuf-net writes an enum as a 32-bit number.
        [ProtoMember(4)]
        private long PacketStatusValue { get => (long)PacketStatus; set => PacketStatus = (PacketStatus)value; }

        [ProtoMember(5)]
        public int? Flags { get; set; }

        /// <summary>
        /// The list is created with the object and has no setter, so From and deserialisation fill
        /// it in place.
        /// </summary>
        [ProtoMember(6)]
        public List<PhasorMeasurementDTO> Measurements { get { return _measurements; } }
        private readonly List<PhasorMeasurementDTO> _measurements = new List<PhasorMeasurementDTO>();

        /// <summary>
        /// Starts with an empty timestamp so Timestamp is not null on a freshly constructed
        /// instance.
        /// </summary>
        public MeasurementPacketDTO()
        {
            Timestamp = new TimestampDTO();
        }

        public static MeasurementPacketDTO From(MeasurementPacket source)
        {
            // This timestamp is read once and shared by every PhasorMeasurementDTO built below.
            var ts = source.GetTimestamp();

            var dto = new MeasurementPacketDTO
            {
                DeviceId = source.DeviceId,
                Timestamp = TimestampDTO.From(source.GetTimestamp()),
                GpsStatus = source.GpsStatus,
                Flags = source.NativeFlags,
                PacketStatus = source.Status
            };

            dto.Measurements.AddRange(source.Measurements.Select(m => PhasorMeasurementDTO.From(ts, m)));
            return dto;
        }

        /// <summary>
        /// Depends only on PacketStatus, not on the measurements.
        /// </summary>
        public bool IsRealTime()
        {
            return PacketStatus.IsRealTime();
        }
    }
}
