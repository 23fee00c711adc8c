/*
 * Wire form of one phasor measurement: a tick offset and reported time, the real and imaginary
 * parts of four voltage and four current phasors, frequency, a 64-bit digital word and extended
 * flags. From builds it from a PhasorMeasurement and a base Timestamp. GetVectors, GetScalars and
 * GetDigitals expose the values in the shape the measurement model uses. ToMeasurement hands these
 * methods to a MeasurementWrapper along with the reported time and the timestamp validity read
 * from ExtendedFlags0.
 */
using ProtoBuf;
using Obtarel.Pmu.Entities;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Remoting.DTOs
{
    [Serializable]
    [ProtoContract]
    [ProtoInterProc( 26 )]
    public class PhasorMeasurementDTO : IInterProcMessage
    {
        #region PROPERTIES
        /// <summary>
        /// From sets a new Guid each time, so two conversions of the same measurement get different
        /// ids.
        /// </summary>
        [ ProtoMember( 1 ) ]
        public virtual Guid Id { get; set; }

        [ProtoMember( 2 )]
        public virtual int TicksOffset { get; set; }

        /// <summary>
        /// Absolute time, computed in From as the base timestamp plus TicksOffset.
        /// </summary>
        [ProtoMember( 3 )]
        public virtual long ReportedTicks { get; set; }

        [ProtoMember( 4 )]
        public virtual float UNreal { get; set; }

        [ProtoMember( 5 )]
        public virtual float UNimag { get; set; }

        [ProtoMember( 6 )]
        public virtual float U1real { get; set; }

        [ProtoMember( 7 )]
        public virtual float U1imag { get; set; }

        [ProtoMember( 8 )]
        public virtual float U2real { get; set; }

        [ProtoMember( 9 )]
        public virtual float U2imag { get; set; }

        [ProtoMember( 10 )]
        public virtual float U3real { get; set; }

        [ProtoMember( 11 )]
        public virtual float U3imag { get; set; }

        [ProtoMember( 12 )]
        public virtual float INreal { get; set; }

        [ProtoMember( 13 )]
        public virtual float INimag { get; set; }

        [ProtoMember( 14 )]
        public virtual float I1real { get; set; }

        [ProtoMember( 15 )]
        public virtual float I1imag { get; set; }

        [ProtoMember( 16 )]
        public virtual float I2real { get; set; }

        [ProtoMember( 17 )]
        public virtual float I2imag { get; set; }

        [ProtoMember( 18 )]
        public virtual float I3real { get; set; }

        [ProtoMember( 19 )]
        public virtual float I3imag { get; set; }

        [ProtoMember( 20 )]
        public virtual float Freq { get; set; }

        [ProtoMember( 21 )]
        public virtual long Digitals0 { get; set; }

        /// <summary>
        /// Only bit 60 is read here, by IsTimestampValid. From leaves this field at 0.
        /// </summary>
        [ ProtoMember(22)]
        public long ExtendedFlags0 { get; set; }

        #endregion

        #region CODE

        public PhasorMeasurementDTO() { }

        /// <summary>
        /// Copies every phasor part and the frequency one to one. Example: a base ReportedTicks of
        /// 1000 and a TicksOffset of 200 give a ReportedTicks of 1200.
        /// </summary>
        public static PhasorMeasurementDTO From(Timestamp firstTimestamp, PhasorMeasurement source)
        {
            var dto = new PhasorMeasurementDTO()
            {
                Id = Guid.NewGuid(),
                TicksOffset = source.TicksOffset,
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

            // A null Digitals0 on the source becomes 0.
            dto.Digitals0 = source.Digitals0.GetValueOrDefault();
            dto.ReportedTicks = firstTimestamp.ReportedTicks + source.TicksOffset;
            return dto;
        }

        /// <summary>
        /// Yields four vectors, with index 0 for the UN pair and 1 to 3 for the numbered pairs.
        /// Because this is an iterator, an unsupported qType such as Frequency throws only when
        /// enumeration starts, not when the method is called.
        /// </summary>
        public virtual IEnumerable<VectorValue> GetVectors(QuantityType qType)
        {


            if (qType == QuantityType.Voltage)
            {
                yield return new VectorValue(QuantityType.Voltage, 0, UNreal, UNimag);
                yield return new VectorValue(QuantityType.Voltage, 1, U1real, U1imag);
                yield return new VectorValue(QuantityType.Voltage, 2, U2real, U2imag);
                yield return new VectorValue(QuantityType.Voltage, 3, U3real, U3imag);
            }
            else if (qType == QuantityType.Current)
            {
                yield return new VectorValue(QuantityType.Current, 0, INreal, INimag);
                yield return new VectorValue(QuantityType.Current, 1, I1real, I1imag);
                yield return new VectorValue(QuantityType.Current, 2, I2real, I2imag);
                yield return new VectorValue(QuantityType.Current, 3, I3real, I3imag);

            }
            else
            {
                throw new NotImplementedException("no vectors for qType " + qType);
            }

        }

        /// <summary>
        /// Yields all eight vectors, the four voltages before the four currents, with the same
        /// indices as the filtered overload.
        /// </summary>
        public virtual IEnumerable<VectorValue> GetVectors()
        {
            var voltage = QuantityType.Voltage;
            yield return new VectorValue(voltage, 0, UNreal, UNimag);
            yield return new VectorValue(voltage, 1, U1real, U1imag);
            yield return new VectorValue(voltage, 2, U2real, U2imag);
            yield return new VectorValue(voltage, 3, U3real, U3imag);

            //current
            var current = QuantityType.Current;
            yield return new VectorValue(current, 0, INreal, INimag);
            yield return new VectorValue(current, 1, I1real, I1imag);
            yield return new VectorValue(current, 2, I2real, I2imag);
            yield return new VectorValue(current, 3, I3real, I3imag);
        }

        /// <summary>
        /// Frequency is the only scalar, sent at index 0.
        /// </summary>
        public virtual IEnumerable<ScalarValue> GetScalars()
        {
            yield return new ScalarValue( QuantityType.Frequency, 0, Freq );
        }

        /// <summary>
        /// All 64 digital bits go out as one channel.
        /// </summary>
        public IEnumerable<DigitalChannel64x> GetDigitals()
        {
            yield return new DigitalChannel64x(Digitals0);
        }



        /// <summary>
        /// Conver to timestamp aware measurement
        /// </summary>
        public IMeasurement ToMeasurement()
        {
            // ReportedTicks and timestamp validity are captured now. The value methods are passed
            // as delegates bound to this object, so the wrapper reads the current field values
            // whenever it calls them.
            return new MeasurementWrapper(ReportedTicks, IsTimestampValid, GetVectors, GetScalars, GetDigitals, SimpleMeasurement.NoComputedValues);
        }

        public bool IsTimestampValid
        {
            // Valid when bit 60 is clear: an ExtendedFlags0 of 0 gives true, 1L << 60 gives false,
            // and the other bits do not matter.
            get { return (ExtendedFlags0 & (1L << 60)) == 0; }
        }
        #endregion


    }
}
