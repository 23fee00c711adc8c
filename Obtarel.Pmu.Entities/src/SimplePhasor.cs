/*
 * Holds one device frame in flat columns that mirror the measurement packet's own, and builds the
 * IMeasurement views from them each time they are read. FromMeasPacket fills an instance from a
 * packet, Clone duplicates it, and the Mutable part writes values back into the same columns.
 * SimplePhasorStatus keeps only a packet's time and status columns.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Flat copy of one frame of one device with its packet's time and status. As an IMeasurement
    /// it gives the eight phasors (neutral first), the frequency and one digital word; its time is
    /// valid unless the GPS-invalid bit of ExtendedFlags0 is set.
    /// </summary>
    public partial class SimplePhasor : ISimplePhasor, IMutablePmuMeasurement
    {
        public int PmuId { get; set; }
        public long ReportedTicks { get; set; }
        public long MessageCounter { get; set; }
        public long QualityInfo { get; set; }
        public long TimeReceived { get; set; }
        public GpsStatus GpsStatus { get; set; }
        public PacketStatus Status { get; set; }
        public float UNreal { get; set; }
        public float UNimag { get; set; }
        public float U1real { get; set; }
        public float U1imag { get; set; }
        public float U2real { get; set; }
        public float U2imag { get; set; }
        public float U3real { get; set; }
        public float U3imag { get; set; }
        public float INreal { get; set; }
        public float INimag { get; set; }
        public float I1real { get; set; }
        public float I1imag { get; set; }
        public float I2real { get; set; }
        public float I2imag { get; set; }
        public float I3real { get; set; }
        public float I3imag { get; set; }
        public float Freq { get; set; }
        public int NativeFlags { get; set; }
        public long Digitals0 { get; set; }
        public long ExtendedFlags0 { get; set; }
        /// <summary>
        /// Not part of ISimplePhasor; FromMeasPacket reads it from the low 16 bits of QualityInfo
        /// in hundredths, so 2345 gives 23.45.
        /// </summary>
        public float CpuTemperature { get; set; }

        /// <summary>
        /// Same column as the explicit IMutablePmuMeasurement.Timestamp setter in the Mutable part,
        /// so setting one changes the other.
        /// </summary>
        public long Timestamp => ReportedTicks;

        /// <summary>
        /// Only the GPS-invalid bit decides this; GpsStatus and Status play no part here.
        /// </summary>
        public bool IsTimestampValid => (ExtendedFlags0 & ExtendedPhasorInfo.GpsInvalidFlag) == 0;

        /// <summary>
        /// Voltages come first, then currents, each in phases 0 to 3. Every enumeration builds
        /// fresh values from the current columns, so values already read do not follow later
        /// changes.
        /// </summary>
        public IEnumerable<VectorValue> Vectors
        {
            get
            {
                yield return new VectorValue(QuantityType.Voltage, 0, UNreal, UNimag);
                yield return new VectorValue(QuantityType.Voltage, 1, U1real, U1imag);
                yield return new VectorValue(QuantityType.Voltage, 2, U2real, U2imag);
                yield return new VectorValue(QuantityType.Voltage, 3, U3real, U3imag);
                yield return new VectorValue(QuantityType.Current, 0, INreal, INimag);
                yield return new VectorValue(QuantityType.Current, 1, I1real, I1imag);
                yield return new VectorValue(QuantityType.Current, 2, I2real, I2imag);
                yield return new VectorValue(QuantityType.Current, 3, I3real, I3imag);
            }
        }

        public IEnumerable<ScalarValue> Scalars
        {
            // Always exactly one scalar, the frequency at phase 0.
            get { yield return new ScalarValue(QuantityType.MeasuredFrequency, 0, Freq); }
        }

        public IEnumerable<ComputedValue> OtherValues => Enumerable.Empty<ComputedValue>();

        public IEnumerable<DigitalChannel64x> Digitals
        {
            // Exactly one digital word; SetValues likewise writes back only the first channel.
            get { yield return new DigitalChannel64x(Digitals0); }
        }

        /// <summary>
        /// A shallow copy; every field is a value type, so the clone shares nothing with the
        /// original.
        /// </summary>
        public SimplePhasor Clone() => (SimplePhasor)MemberwiseClone();

        /// <summary>
        /// The packet's own columns, which hold its first frame.
        /// </summary>
        public static SimplePhasor FromMeasPacket(MeasurementPacket p)
        {
            // Null Digitals0 and ExtendedFlags0 in the packet become 0, so such a frame also
            // counts as having a valid timestamp.
            return new SimplePhasor
            {
                PmuId = p.DeviceId,
                ReportedTicks = p.ReportedTicks,
                MessageCounter = p.MessageCounter,
                QualityInfo = p.QualityInfo,
                TimeReceived = p.TimeReceived,
                GpsStatus = p.GpsStatus,
                Status = p.Status,
                UNreal = p.UNreal, UNimag = p.UNimag,
                U1real = p.U1real, U1imag = p.U1imag,
                U2real = p.U2real, U2imag = p.U2imag,
                U3real = p.U3real, U3imag = p.U3imag,
                INreal = p.INreal, INimag = p.INimag,
                I1real = p.I1real, I1imag = p.I1imag,
                I2real = p.I2real, I2imag = p.I2imag,
                I3real = p.I3real, I3imag = p.I3imag,
                Freq = p.Freq,
                NativeFlags = p.NativeFlags,
                Digitals0 = p.Digitals0 ?? 0,
                ExtendedFlags0 = p.ExtendedFlags0 ?? 0,
                CpuTemperature = (p.QualityInfo & 0xFFFF) / 100f
            };
        }
    }

    /// <summary>
    /// Time and status of one packet of one device.
    /// </summary>
    public class SimplePhasorStatus
    {
        public int PmuId { get; set; }
        public long ReportedTicks { get; set; }
        /// <summary>
        /// Treats the ticks as UTC; the DateTime constructor throws ArgumentOutOfRangeException
        /// when ReportedTicks lies outside its range.
        /// </summary>
        public System.DateTime ReportedTimeUtc => new System.DateTime(ReportedTicks, System.DateTimeKind.Utc);
        public long MessageCounter { get; set; }
        public GpsStatus GpsStatus { get; set; }
        public PacketStatus Status { get; set; }
    }
}
