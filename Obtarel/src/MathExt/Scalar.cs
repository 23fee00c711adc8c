/*
 * An immutable name-and-number pair with value equality: two instances are equal only when both
 * the double and the name match, and the hash mixes both in the same order. Because the fields are
 * readonly, ChangeValue returns a new instance that keeps the name and carries the new number.
 */
namespace Obtarel.MathExt
{
    using System;

    public struct Scalar : IEquatable<Scalar>
    {
        private readonly double _value;
        private readonly string _text;

        public double Value => _value;

        public string Name => _text;

        public Scalar(string name, double value)
        {
            _value = value;
            _text = name;
        }

        public bool Equals(Scalar other)
        {
            return other._value == _value && other._text == _text;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // The exact type test rejects null and boxed values of any other type before the
            // unboxing cast.
            if (obj.GetType() != typeof (Scalar)) return false;

            var other = (Scalar) obj;

            return other._value == _value && other._text == _text;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Overflow is fine, just wrap
                int hash = (int)2166136261;
                hash = (hash * 16777619) + _value.GetHashCode();

                // A null name is left out of the hash, so such values hash on the number alone;
                // Equals also treats two null names as matching.
                if (_text != null)
                    hash = (hash * 16777619) + _text.GetHashCode();

                return hash;
            }
        }

        public Scalar ChangeValue(double newValue)
        {
            return new Scalar(Name, newValue);
        }
    }
}
