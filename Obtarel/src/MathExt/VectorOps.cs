namespace Obtarel.MathExt
{
    public partial struct Vector
    {
        /// <summary>
        /// The complex conjugate: the same real part, the imaginary part negated.
        /// </summary>
        public Vector Conjugated() => new Vector(_real, -_imag, _text);

        /// <summary>
        /// The vector of length one with the same angle.
        /// </summary>
        public Vector Normalize() => this / Abs;

        public Vector Negate() => -this;
    }
}
