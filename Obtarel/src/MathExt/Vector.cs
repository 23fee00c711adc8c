/*
 * A complex value such as a phasor, optionally named after its channel. Real and Imag are its
 * rectangular parts; Abs and Angle (radians) its polar form.
 */
namespace Obtarel.MathExt
{
    using System;

    public partial struct Vector
    {
        private readonly double _real;
        private readonly double _imag;
        /// <summary>
        /// Name and Text both return this one field, so they always agree.
        /// </summary>
        private readonly string _text;

        public static Vector Zero => new Vector(0, 0);

        public double Real => _real;

        public double Imag => _imag;

        public string Name => _text;

        public string Text => _text;

        public double Abs => Math.Sqrt(_real * _real + _imag * _imag);

        /// <summary>
        /// Atan2 handles a zero real part and picks the quadrant: (0, 1) gives π/2, and (-1, 0)
        /// gives π.
        /// </summary>
        public double Angle => Math.Atan2(_imag, _real);

        public double AngleDegrees => Angle * 180 / Math.PI;

        public Vector(double real, double imag, string name = null)
        {
            _real = real;
            _imag = imag;
            _text = name;
        }

        public static Vector CreateFromMagAngle(double magnitude, double angle, string name = null)
        {
            // Magnitude 2 at angle π/2 gives about (0, 2); Cos and Sin leave rounding noise in the
            // zero part.
            return new Vector(magnitude * Math.Cos(angle), magnitude * Math.Sin(angle), name);
        }

        public static Vector CreateUnitVector(double angle)
        {
            return CreateFromMagAngle(1, angle);
        }

        public Vector Rotate(double angle)
        {
            // Multiplying by a unit vector turns the value by the angle, keeps its magnitude and
            // keeps this vector's name.
            return this * CreateUnitVector(angle);
        }

        /// <summary>
        /// All binary operators keep the left operand's name and drop the right one's.
        /// </summary>
        public static Vector operator +(Vector a, Vector b) => new Vector(a._real + b._real, a._imag + b._imag, a._text);

        public static Vector operator -(Vector a, Vector b) => new Vector(a._real - b._real, a._imag - b._imag, a._text);

        public static Vector operator -(Vector a) => new Vector(-a._real, -a._imag, a._text);

        /// <summary>
        /// Complex product (a+bi)(c+di) = (ac−bd) + (ad+bc)i: (1, 2) * (3, 4) gives (-5, 10).
        /// </summary>
        public static Vector operator *(Vector a, Vector b) =>
            new Vector(a._real * b._real - a._imag * b._imag, a._real * b._imag + a._imag * b._real, a._text);

        public static Vector operator /(Vector a, Vector b)
        {
            // d is |b|², so this multiplies by b's conjugate and divides by d; a zero b gives NaN
            // or infinity, not an exception.
            var d = b._real * b._real + b._imag * b._imag;
            return new Vector((a._real * b._real + a._imag * b._imag) / d, (a._imag * b._real - a._real * b._imag) / d, a._text);
        }

        public static Vector operator *(Vector a, double b) => new Vector(a._real * b, a._imag * b, a._text);

        public static Vector operator *(double a, Vector b) => b * a;

        public static Vector operator /(Vector a, double b) => new Vector(a._real / b, a._imag / b, a._text);

        /// <summary>
        /// Name "U1" with parts 1 and 2 gives "U1(1, 2)"; without a name it gives "(1, 2)", with
        /// numbers in the current culture.
        /// </summary>
        public override string ToString() => $"{_text}({_real}, {_imag})";
    }
}
