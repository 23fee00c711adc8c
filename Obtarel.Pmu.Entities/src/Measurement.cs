/*
 * Holds one phasor measurement sample as flat columns. It has a tick count, four voltage and four
 * current complex values (index 0 plus phases 1–3, each split into real and imaginary floats), a
 * frequency, and two optional flag words. Values arrive either positionally through SetPhasorValue
 * or as typed collections through SetValues, which sends each vector to a column by quantity and
 * phase number and each scalar by quantity. GetVectors, GetScalars and GetDigitals rebuild those
 * collections from the columns using the same index mapping, so stored values read back in the
 * shape they were written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Obtarel.Pmu.Entities
{
    public class Measurement : ISelfTrackIfTransient
    {

        // For ISelfTrackIfTransient semantics
        private bool _saved;

        public virtual long ReportedTicks { get; protected set; }
        public virtual float UNreal { get; protected set; }
        public virtual float UNimag { get; protected set; }
        public virtual float U1real { get; protected set; }
        public virtual float U1imag { get; protected set; }
        public virtual float U2real { get; protected set; }
        public virtual float U2imag { get; protected set; }
        public virtual float U3real { get; protected set; }
        public virtual float U3imag { get; protected set; }
        public virtual float INreal { get; protected set; }
        public virtual float INimag { get; protected set; }
        public virtual float I1real { get; protected set; }
        public virtual float I1imag { get; protected set; }
        public virtual float I2real { get; protected set; }
        public virtual float I2imag { get; protected set; }
        public virtual float I3real { get; protected set; }
        public virtual float I3imag { get; protected set; }
        public virtual float Freq { get; protected set; }
        /// <summary>
        /// Null is read as 0 by GetDigitals, so a missing value and an all-clear word look the same
        /// to readers.
        /// </summary>
        public virtual long? Digitals0 { get; protected set; }
        public virtual long? ExtendedFlags0 { get; protected set; }
        [XmlIgnore]
        public virtual ExtendedPhasorInfo ExtendedInfo
        {
            get
            {
                // A null flag word is decoded as 0 rather than failing.
                return ExtendedPhasorInfo.FromExtendedFlags(ExtendedFlags0 ?? 0);
            }
            set
            {
                // Replaces the whole flag word, so every extended bit comes from the assigned
                // value.
                ExtendedFlags0 = ExtendedPhasorInfo.ToExtendedFlags(value);
            }
        }

        /// <summary>
        /// Parameters interleave real and imaginary parts per phasor, while the body assigns them
        /// grouped by part; callers must follow the parameter order.
        /// </summary>
        public virtual void SetPhasorValue(float uNreal, float uNimag, float u1real, float u1imag, float u2real, float u2imag, float u3real, float u3imag, float iNreal, float iNimag, float i1real, float i1imag, float i2real, float i2imag, float i3real, float i3imag, float freq)
        { 
            UNreal = uNreal; U1real = u1real; U2real = u2real; U3real = u3real;
            UNimag = uNimag; U1imag = u1imag; U2imag = u2imag; U3imag = u3imag;
            INreal = iNreal; I1real = i1real; I2real = i2real; I3real = i3real;
            INimag = iNimag; I1imag = i1imag; I2imag = i2imag; I3imag = i3imag;
            Freq = freq;
        }

	public virtual void SetValues(IEnumerable<VectorValue> vectors, IEnumerable<ScalarValue> scalars, IEnumerable<DigitalChannel64x> digitals)
        {
            // Vectors are applied before scalars and digitals; if one throws, columns already set
            // keep their new values and later inputs are never applied.
            foreach (VectorValue vector in vectors) SetAppropriateVectorColumn(vector);
            foreach (ScalarValue scalar in scalars) SetAppropriateScalarColumn(scalar);
            // Only the first digital channel is kept; any further channels are ignored.
            Digitals0 = digitals.FirstOrDefault().Flags;
        }

        void SetAppropriateScalarColumn(ScalarValue scalar)
        {
            // The cast narrows the scalar to the float width of the column.
            float value = (float) scalar.Value;
            QuantityType qType = scalar.Channel.Quantity;
            // Frequency is the only accepted scalar quantity; anything else throws before any
            // column changes.
            if (qType == QuantityType.MeasuredFrequency) { Freq = value; return; }
            
            throw new InvalidOperationException("Invalid scalar quantity");
        }

        /// <summary>
        /// This is an iterator, so an unsupported qType throws on the first enumeration, not when
        /// the method is called.
        /// </summary>
        public virtual IEnumerable<VectorValue> GetVectors(QuantityType qType)
        {
            if (qType == QuantityType.Voltage)
            {
                // Index 0 reads the N columns and 1–3 read the numbered phases, the same mapping
                // SetAppropriateVectorColumn writes.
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
            else throw new NotImplementedException("no vectors for qType " + qType);
        }

        /// <summary>
        /// Yields eight vectors, all voltages before all currents, each group in index order 0, 1,
        /// 2, 3; feeding them back through SetValues restores the same columns.
        /// </summary>
        public virtual IEnumerable<VectorValue> GetVectors()
        {
            QuantityType voltage = QuantityType.Voltage;
            yield return new VectorValue(voltage, 0, UNreal, UNimag);
            yield return new VectorValue(voltage, 1, U1real, U1imag);
            yield return new VectorValue(voltage, 2, U2real, U2imag);
            yield return new VectorValue(voltage, 3, U3real, U3imag);
            QuantityType current = QuantityType.Current;
            yield return new VectorValue(current, 0, INreal, INimag);
            yield return new VectorValue(current, 1, I1real, I1imag);
            yield return new VectorValue(current, 2, I2real, I2imag);
            yield return new VectorValue(current, 3, I3real, I3imag);
        }

        public virtual IEnumerable<ScalarValue> GetScalars()
        {
            // Frequency is exposed as channel index 0, the only scalar this class stores.
            yield return new ScalarValue(QuantityType.MeasuredFrequency, 0, Freq);
        }

        public virtual IEnumerable<DigitalChannel64x> GetDigitals()
        {
            // Always yields exactly one channel, even when no digital word was stored.
            yield return new DigitalChannel64x(Digitals0 ?? 0);
        }

        void SetAppropriateVectorColumn(VectorValue vector)
        {
            float real = vector.Real;
            float imag = vector.Imag;
            QuantityType qType = vector.Quantity;

            if (qType == QuantityType.Voltage)
            {
                // Phase number 0 goes to the N columns, for example a voltage with PhaseNumber 2
                // fills U2real and U2imag; a number outside 0–3 reaches the throw below.
                if (vector.PhaseNumber == 0) { UNreal = real; UNimag = imag; return; }
                else if (vector.PhaseNumber == 1) { U1real = real; U1imag = imag; return; }
                else if (vector.PhaseNumber == 2) { U2real = real; U2imag = imag; return; }
                else if (vector.PhaseNumber == 3) { U3real = real; U3imag = imag; return; }
                throw new InvalidOperationException("Invalid phase number");
            }
            if (qType == QuantityType.Current)
            {
                if (vector.PhaseNumber == 0) { INreal = real; INimag = imag; return; }
                else if (vector.PhaseNumber == 1) { I1real = real; I1imag = imag; return; }
                else if (vector.PhaseNumber == 2) { I2real = real; I2imag = imag; return; }
                else if (vector.PhaseNumber == 3) { I3real = real; I3imag = imag; return; }
                throw new InvalidOperationException("Invalid phase number");
            }

            // Reached only when the quantity is neither Voltage nor Current.
            throw new InvalidOperationException("Invalid vector quantity");
        }

        #region ISelfTrackIfTransient Members

        public virtual bool IsSaved
        {
            get { return _saved; }
            set { this._saved = value; }
        }

        #endregion

    }
}
