/*
 * Holds one measurement frame as a flat serialisable record: four voltage and four current phasors
 * as real and imaginary floats, one frequency, one 64-bit digital word, and the timestamp and
 * status fields. The three From overloads fill it from a SimplePhasor, a MeasurementPacket or a
 * raw packet, the last one through SetValues, which routes each vector to its field by quantity
 * and phase number. GetVectors, GetScalars and GetDigitals turn the fields back into value
 * objects, and ToMeasurement hands those methods to a MeasurementWrapper. In both directions phase
 * 0 is the N slot and phases 1 to 3 are the numbered ones.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [ProtoContract]
    [ProtoInterProc(19)]
    public class MeasPacketInfoDTO
        : IInterProcMessage
    {
        /// <summary>
        /// Yields phases 0 to 3 for the requested quantity. Being an iterator, it throws
        /// NotImplementedException for any other quantity only when enumeration starts, not at the
        /// call itself.
        /// </summary>
        public IEnumerable<VectorValue> GetVectors(QuantityType qType)
        {
            if (qType == QuantityType.Voltage)
            {
                yield return new VectorValue(qType, 0, UNreal, UNimag);
                yield return new VectorValue(qType, 1, U1real, U1imag);
                yield return new VectorValue(qType, 2, U2real, U2imag);
                yield return new VectorValue(qType, 3, U3real, U3imag);
            }
            else if (qType == QuantityType.Current)
            {
                yield return new VectorValue(qType, 0, INreal, INimag);
                yield return new VectorValue(qType, 1, I1real, I1imag);
                yield return new VectorValue(qType, 2, I2real, I2imag);
                yield return new VectorValue(qType, 3, I3real, I3imag);
            }
            else
            {
                throw new System.NotImplementedException("no vectors for qType " + qType);
            }
        }

        /// <summary>
        /// Yields all eight phasors, voltage then current, each from phase 0 to 3, in the same
        /// numbering SetAppropriateVectorColumn reads, so a frame round-trips field for field.
        /// </summary>
        public IEnumerable<VectorValue> GetVectors()
        {
            var voltage = QuantityType.Voltage;
            yield return new VectorValue(voltage, 0, UNreal, UNimag);
            yield return new VectorValue(voltage, 1, U1real, U1imag);
            yield return new VectorValue(voltage, 2, U2real, U2imag);
            yield return new VectorValue(voltage, 3, U3real, U3imag);

            var current = QuantityType.Current;
            yield return new VectorValue(current, 0, INreal, INimag);
            yield return new VectorValue(current, 1, I1real, I1imag);
            yield return new VectorValue(current, 2, I2real, I2imag);
            yield return new VectorValue(current, 3, I3real, I3imag);
        }

        /// <summary>
        /// Frequency is the only scalar, reported at index 0.
        /// </summary>
        public IEnumerable<ScalarValue> GetScalars()
        {
            yield return new ScalarValue(QuantityType.Frequency, 0, Freq);
        }

        /// <summary>
        /// Only the first 64 digital flags are carried, as one channel.
        /// </summary>
        public IEnumerable<DigitalChannel64x> GetDigitals()
        {
            yield return new DigitalChannel64x(Digitals0);
        }

        /// <summary>
        /// Builds a new TimestampDTO on each call from the five timestamp fields.
        /// </summary>
        public TimestampDTO GetTimestamp()
        {
            return new TimestampDTO(TimeReceived, MessageCounter, ReportedTicks, QualityInfo, GpsStatus);
        }

        [ProtoMember(1)]
        public long TimeReceived { get; set; }
        [ProtoMember(2)]
        public long MessageCounter { get; set; }
        [ProtoMember(3)]
        public long ReportedTicks { get; set; }
        [ProtoMember(4)]
        public long QualityInfo { get; set; }
        [ProtoMember(5)]
        public GpsStatus GpsStatus { get; set; }
        /// <summary>
        /// Set to 1 from a SimplePhasor, copied from a MeasurementPacket, and set to the frame
        /// count of a raw packet.
        /// </summary>
        [ProtoMember(6)]
        // ReSharper disable once InconsistentNaming
        public byte Resolution { get; set; }
        public PacketStatus Status { get; set; }

        // Carried as its 64-bit value: protobuf-net writes an enum as a 32-bit number.
        [ProtoMember(7)]
        private long StatusValue { get => (long)Status; set => Status = (PacketStatus)value; }

        /// <summary>
        /// Phasor fields run in real and imaginary pairs from tag 10, N then phases 1 to 3, voltage
        /// before current.
        /// </summary>
        [ProtoMember(10)]
        public float UNreal { get; set; }
        [ProtoMember(11)]
        public float UNimag { get; set; }

        [ProtoMember(12)]
        public float U1real { get; set; }
        [ProtoMember(13)]
        public float U1imag { get; set; }

        [ProtoMember(14)]
        public float U2real { get; set; }
        [ProtoMember(15)]
        public float U2imag { get; set; }

        [ProtoMember(16)]
        public float U3real { get; set; }
        [ProtoMember(17)]
        public float U3imag { get; set; }

        [ProtoMember(18)]
        public float INreal { get; set; }
        [ProtoMember(19)]
        public float INimag { get; set; }

        [ProtoMember(20)]
        public float I1real { get; set; }
        [ProtoMember(21)]
        public float I1imag { get; set; }

        [ProtoMember(22)]
        public float I2real { get; set; }
        [ProtoMember(23)]
        public float I2imag { get; set; }

        [ProtoMember(24)]
        public float I3real { get; set; }
        [ProtoMember(25)]
        public float I3imag { get; set; }

        [ProtoMember(26)]
        public float Freq { get; set; }

        /// <summary>
        /// Holds the Flags word of the first DigitalChannel64x.
        /// </summary>
        [ProtoMember(27)]
        // ReSharper disable once InconsistentNaming
        public long Digitals0 { get; set; }

        /// <summary>
        /// Bit 60 marks the timestamp invalid; only the SimplePhasor overload copies this word, so
        /// the other two leave it 0 and IsTimestampValid true.
        /// </summary>
        [ProtoMember(28)]
        public long ExtendedFlags0 { get; set; }

        public MeasPacketInfoDTO() { }

        /// <summary>
        /// Copies every phasor, the frequency and both flag words directly, while QualityInfo is
        /// forced to 0 and Resolution to 1.
        /// </summary>
        public static MeasPacketInfoDTO From(SimplePhasor source)
        {
            return new MeasPacketInfoDTO
            {
                TimeReceived = source.TimeReceived,
                Resolution = 1,
                MessageCounter = source.MessageCounter,
                GpsStatus = source.GpsStatus,
                QualityInfo = 0,
                ReportedTicks = source.ReportedTicks,
                Status = source.Status,
                Digitals0 = source.Digitals0,
                ExtendedFlags0 = source.ExtendedFlags0,
                U1imag = source.U1imag,
                U1real = source.U1real,
                U2imag = source.U2imag,
                U2real = source.U2real,
                U3imag = source.U3imag,
                U3real = source.U3real,
                UNimag = source.UNimag,
                UNreal = source.UNreal,
                I1imag = source.I1imag,
                I1real = source.I1real,
                I2imag = source.I2imag,
                I2real = source.I2real, 
                I3imag = source.I3imag,
                I3real = source.I3real,
                INimag = source.INimag,
                INreal = source.INreal,
                Freq = source.Freq
            };
        }

        /// <summary>
        /// The explicit cast to Entities.Measurement throws InvalidCastException when the source is
        /// not one. A null Digitals0 becomes 0.
        /// </summary>
        public static MeasPacketInfoDTO From(Entities.MeasurementPacket source)
        {
            var measurement = (Entities.Measurement) source;
            var dto = new MeasPacketInfoDTO
            {
                TimeReceived = source.TimeReceived,
                Resolution = source.Resolution,
                MessageCounter = source.MessageCounter,
                GpsStatus = source.GpsStatus,
                QualityInfo = source.QualityInfo,
                ReportedTicks = measurement.ReportedTicks,
                Status = source.Status,
                Digitals0 = measurement.Digitals0 ?? 0,
                U1imag = measurement.U1imag,
                U1real = measurement.U1real,
                U2imag = measurement.U2imag,
                U2real = measurement.U2real,
                U3imag = measurement.U3imag,
                U3real = measurement.U3real,
                UNimag = measurement.UNimag,
                UNreal = measurement.UNreal,
                I1imag = measurement.I1imag,
                I1real = measurement.I1real,
                I2imag = measurement.I2imag,
                I2real = measurement.I2real,
                I3imag = measurement.I3imag,
                I3real = measurement.I3real,
                INimag = measurement.INimag,
                INreal = measurement.INreal,
                Freq = measurement.Freq
            };
            return dto;
        }

        public static MeasPacketInfoDTO From(IRawPacket source)
        {
            // Resolution records the frame count narrowed to a byte; without checked arithmetic
            // more than 255 frames wrap, so 256 frames store 0.
            var nFrames = source.DataFrames.Length;
            var dto = new MeasPacketInfoDTO
            {
                TimeReceived = source.Timestamp.TimeReceived,
                Resolution = (byte) nFrames,
                MessageCounter = source.Timestamp.MessageCounter,
                GpsStatus = source.Timestamp.GpsStatus,
                QualityInfo = source.Timestamp.QualityInfo,
                ReportedTicks = source.Timestamp.ReportedTicks,
                Status = source.Status
            };

            // Only the first data frame feeds the measurement fields; with no frames the phasors,
            // frequency and digitals all stay 0.
            if (nFrames > 0)
            {
                var frame = source.DataFrames.First();
                dto.SetValues(frame.Vectors, frame.Scalars, frame.Digitals);
            }

            return dto;
        }

        /// <summary>
        /// Each vector and scalar is written through its routing method, so an unknown quantity or
        /// phase number throws partway and the exception leaves From without a result. Only the
        /// first digital channel is kept.
        /// </summary>
        private void SetValues(IEnumerable<VectorValue> vectors, IEnumerable<ScalarValue> scalars,
            IEnumerable<DigitalChannel64x> digitals)
        {
            foreach (var vector in vectors)
            {
                SetAppropriateVectorColumn(vector);
            }

            foreach (var scalar in scalars)
            {
                SetAppropriateScalarColumn(scalar);
            }

            Digitals0 = digitals.FirstOrDefault().Flags;
        }

        /// <summary>
        /// Maps quantity and phase number to a pair of fields: a Voltage vector with phase 2 fills
        /// U2real and U2imag. A later vector with the same quantity and phase overwrites the
        /// earlier one.
        /// </summary>
        private void SetAppropriateVectorColumn(VectorValue vector)
        {
            var real = vector.Real;
            var imag = vector.Imag;

            var type = vector.Quantity;
            if (type == QuantityType.Voltage)
            {
                switch (vector.PhaseNumber)
                {
                    case 0:
                        UNreal = real;
                        UNimag = imag;
                        break;
                    case 1:
                        U1real = real;
                        U1imag = imag;
                        break;
                    case 2:
                        U2real = real;
                        U2imag = imag;
                        break;
                    case 3:
                        U3real = real;
                        U3imag = imag;
                        break;
                    default:
                        throw new System.InvalidOperationException("Invalid phase number");
                }
            }
            else if (type == QuantityType.Current)
            {
                switch (vector.PhaseNumber)
                {
                    case 0:
                        INreal = real;
                        INimag = imag;
                        break;
                    case 1:
                        I1real = real;
                        I1imag = imag;
                        break;
                    case 2:
                        I2real = real;
                        I2imag = imag;
                        break;
                    case 3:
                        I3real = real;
                        I3imag = imag;
                        break;
                    default:
                        throw new System.InvalidOperationException("Invalid phase number");
                }
            }
            else
            {
                throw new System.InvalidOperationException("Invalid vector quantity");
            }
        }

        private void SetAppropriateScalarColumn(ScalarValue scalar)
        {
            // The scalar's value is narrowed to float to fit the Freq field before the quantity is
            // checked.
            var real = (float) scalar.Value;

            if (scalar.Quantity == QuantityType.Frequency)
            {
                Freq = real;
            }
            else
            {
                throw new System.InvalidOperationException("Invalid scalar quantity");
            }
        }
        
        /// <summary>
        /// Depends only on Status, so the measured values play no part.
        /// </summary>
        public bool IsRealTime()
        {
            return Status.IsRealTime();
        }

        /// <summary>
        /// Passes the getter methods as delegates bound to this instance, while IsTimestampValid is
        /// read now and passed as a plain value.
        /// </summary>
        public IMeasurement ToMeasurement()
        {
            return new MeasurementWrapper(
                ReportedTicks,
                IsTimestampValid,
                GetVectors,
                GetScalars,
                GetDigitals,
                SimpleMeasurement.NoComputedValues);
        }

        public bool IsTimestampValid
        {
            // Tests only bit 60 of ExtendedFlags0: 0x1000000000000000 gives false, while 0 or any
            // word without that bit gives true.
            get { return (ExtendedFlags0 & 0x1000000000000000L) == 0; }
        }
    }
}
