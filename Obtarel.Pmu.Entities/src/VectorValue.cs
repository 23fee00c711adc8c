/*
 * Represents a complex phasor as float real and imaginary parts tagged with a quantity and a phase
 * number, with arithmetic, polar conversions and factory methods. Angle and amplitude are computed
 * on first read and cached in private nullable fields, which both constructors clear. Binary
 * operators between two values keep the left operand's quantity and phase number and ignore the
 * right one's.
 */
using System;
using Obtarel.Extensions;
using Obtarel.MathExt;

namespace Obtarel.Pmu.Entities
{
    public struct VectorValue : IEquatable<VectorValue>
    {
        public readonly float Real;
        public readonly float Imag;
        public readonly QuantityType Quantity;
        public readonly byte PhaseNumber;

        private float? _angle;
        /// <summary>
        /// Atan2 gives radians in the range -π to π; for example, Real 0 and Imag 1 give π/2. The
        /// result is stored in this copy of the struct, so a copy taken before the first read
        /// computes it again.
        /// </summary>
        public float Angle
        {
            get { return _angle.HasValue ? (float) _angle : (float) (_angle = (float) (Math.Atan2(Imag, Real))); }
        }

        /// <summary>
        /// Converts the cached radian angle to degrees, so π/2 becomes 90.
        /// </summary>
        public float AngleDegrees
        {
            get { return (float)(Angle / Math.PI * 180); }
        }

        private float? _amplitude;
        /// <summary>
        /// Length of (Real, Imag), computed in double from float products and cast back to float;
        /// for example, 3 and 4 give 5.
        /// </summary>
        public float Amplitude
        {
            get { return _amplitude.HasValue ? (float) _amplitude : (float) (_amplitude = (float) (Math.Sqrt(Real*Real + Imag*Imag))); }
        }

        public static VectorValue Zero(QuantityType q, byte ph)
        {
            return new VectorValue(q, ph, 0, 0);
        }

        public static VectorValue One(QuantityType q, byte ph)
        {
            // A unit vector at angle zero, which is the identity for the complex product operator.
            return new VectorValue(q, ph, 1, 0);
        }

        public Vector ToVector()
        {
            return new Vector(Real, Imag);
        }
        
        public VectorValue(QuantityType quantity, byte phaseNumber, float real, float imag)
        {
            Real = real;
            Imag = imag;
            Quantity = quantity;
            PhaseNumber = phaseNumber;
            _angle = null;
            _amplitude = null;
        }

        /// <summary>
        /// Narrows both parts to float, so digits beyond float precision are lost.
        /// </summary>
        public VectorValue(QuantityType quantity, byte phaseNumber, double real, double imag)
        {
            Real = (float)real;
            Imag = (float)imag;
            Quantity = quantity;
            PhaseNumber = phaseNumber;
            _angle = null;
            _amplitude = null;
        }

        public VectorValue ChangeQuantity(QuantityType quantityType)
        {
            // Returns this value unchanged when the quantity already matches, which also keeps any
            // cached angle and amplitude.
            return Quantity == quantityType ? this : new VectorValue(quantityType, PhaseNumber, Real, Imag);
        }

        public VectorValue ChangePhaseNo(byte phaseNo)
        {
            return PhaseNumber == phaseNo ? this : new VectorValue(Quantity, phaseNo, Real, Imag);
        }
        
        /// <summary>
        /// Compares parts with exact float equality. Values that differ only by rounding are
        /// unequal, and a NaN part makes a value unequal to itself.
        /// </summary>
        public bool Equals(VectorValue other)
        {
            // ReSharper disable once CompareOfFloatsByEqualityOperator
            return other.Real == Real && other.Imag == Imag && other.Quantity == Quantity && other.PhaseNumber == PhaseNumber;
        }
        
        public override bool Equals(Object obj)
        {
            // Returns false when obj is null or not a VectorValue.
            return obj is VectorValue && Equals((VectorValue) obj);
        }

        public override int GetHashCode()
        {
            // Uses only the fields that Equals compares, so the lazy cache fields do not affect it.
            return ((Real.GetHashCode()*101 + Imag.GetHashCode())*101 + (int) Quantity)*101 + PhaseNumber;
        }

        /// <summary>
        /// Divides in polar form, dividing amplitudes and subtracting angles; the result takes the
        /// given quantity and phase rather than either input's. For example, 2∠0.5 divided by 4∠0.2
        /// gives 0.5∠0.3. A zero-amplitude b gives infinite or NaN parts.
        /// </summary>
        public static VectorValue Divide(VectorValue a, VectorValue b, QuantityType quantity, byte phase)
        {
            return VectorValue.CreateFromMagAngle(quantity, phase, a.Amplitude / b.Amplitude, a.Angle - b.Angle);
        }

        public static VectorValue operator /(VectorValue vector, float scalar)
        {
            return new VectorValue(vector.Quantity, vector.PhaseNumber, vector.Real/scalar, vector.Imag/scalar);
        }

        public static VectorValue operator *(VectorValue vector, float scalar)
        {
            return new VectorValue(vector.Quantity, vector.PhaseNumber, vector.Real * scalar, vector.Imag * scalar);
        }

        public static VectorValue operator *(float scalar, VectorValue vector)
        {
            return new VectorValue(vector.Quantity, vector.PhaseNumber, vector.Real*scalar, vector.Imag*scalar);
        }

        public static VectorValue operator /(VectorValue vector, double scalar)
        {
            return new VectorValue(vector.Quantity, vector.PhaseNumber, vector.Real / scalar, vector.Imag / scalar);
        }

        public static VectorValue operator *(VectorValue vector, double scalar)
        {
            return new VectorValue(vector.Quantity, vector.PhaseNumber, vector.Real * scalar, vector.Imag * scalar);
        }

        public static VectorValue operator *(double scalar, VectorValue vector)
        {
            return new VectorValue(vector.Quantity, vector.PhaseNumber, vector.Real * scalar, vector.Imag * scalar);
        }

        public static VectorValue operator +(VectorValue a, VectorValue b)
        {
            return new VectorValue(a.Quantity, a.PhaseNumber, a.Real + b.Real, a.Imag + b.Imag);
        }

        public static VectorValue operator -(VectorValue a, VectorValue b)
        {
            return new VectorValue(a.Quantity, a.PhaseNumber, a.Real - b.Real, a.Imag - b.Imag);
        }

        public static VectorValue operator -(VectorValue a)
        {
            return new VectorValue(a.Quantity, a.PhaseNumber, -a.Real, -a.Imag);
        }

        public static VectorValue operator *(VectorValue a, VectorValue b)
        {
            // Complex product: (1+2i) times (3+4i) gives -5+10i.
            return new VectorValue(a.Quantity, a.PhaseNumber, a.Real * b.Real - a.Imag * b.Imag, a.Imag * b.Real + a.Real * b.Imag);
        }

        public static VectorValue operator /(VectorValue a, VectorValue b)
        {
            // Same polar division as Divide, but the result keeps a's quantity and phase number.
            return CreateFromMagAngle(a.Quantity, a.PhaseNumber, a.Amplitude/b.Amplitude, a.Angle - b.Angle);
        }

        public VectorValue Rotate(float angle)
        {
            // Multiplies by a unit vector, turning the phasor counter-clockwise by the angle in
            // radians while keeping its amplitude; (1,0) turned by π/2 gives about (0,1). The unit
            // vector's phase 0 does not matter, because the product keeps this value's phase
            // number.
            return this * CreateUnitVector(Quantity, 0, angle);
        }

        public VectorValue Rotate(double angle)
        {
            return this * CreateUnitVector(Quantity, 0, angle);
        }

        public static VectorValue CreateUnitVector(QuantityType q, byte phase, float angle)
        {
            return new VectorValue(q, phase, (float) Math.Cos(angle), (float) Math.Sin(angle));
        }

        public static VectorValue CreateUnitVector(QuantityType q, byte phase, double angle)
        {
            return new VectorValue(q, phase, (float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        public static VectorValue CreateFromMagAngle(QuantityType q, byte phase, float magnitude, float radians)
        {
            // Cos and sin are computed in double and cast to float before the float
            // multiplication, whereas the double overload multiplies in double and casts once.
            return new VectorValue(q, phase, magnitude * (float)Math.Cos(radians), magnitude * (float)Math.Sin(radians));
        }

        public static VectorValue CreateFromReIm(QuantityType q, byte phase, double real, double imag)
        {
            return new VectorValue(q, phase, real, imag);
        }

        public static VectorValue CreateFromMagAngle(QuantityType q, byte phase, double magnitude, double radians)
        {
            return new VectorValue(q, phase, (float)(magnitude * Math.Cos(radians)), (float)(magnitude * Math.Sin(radians)));
        }

        public static VectorValue CreateFromMagAngleDegrees(QuantityType q, byte phase, double magnitude, double degrees)
        {
            // Converts degrees to radians first, so 180 becomes π and gives about (-magnitude, 0).
            var radians = degrees / 180 * Math.PI;
            return new VectorValue(q, phase, (float)(magnitude * Math.Cos(radians)), (float)(magnitude * Math.Sin(radians)));
        }

        public override string ToString()
        {
            // Shows both the rectangular and the polar form to three decimal places, with the
            // angle in degrees.
            return ObjectExt.FormatInvariant("(Re:{0:0.000},Im:{1:0.000} / Abs:{2:0.000},Ph:{3:0.000}deg)", this.Real, this.Imag, this.Amplitude, this.AngleDegrees);
        }
    }
}
