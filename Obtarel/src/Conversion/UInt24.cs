/*
 * Unsigned 24-bit integer, as three-byte length and scaling fields carry it. It converts
 * implicitly to uint; from uint only explicitly, and values above MaxValue throw unless
 * FromLowBits is used to keep the low 24 bits.
 */
using System;

namespace Obtarel
{
  [CLSCompliant(false)]
  [Serializable]
  public struct UInt24 : IEquatable<UInt24>
  {
    public const uint MaxValue = 0xFFFFFF;

    private readonly uint _value;

    public UInt24(uint value)
    {
      if (value > MaxValue)
        throw new OverflowException("Value does not fit in 24 bits: " + value);
      _value = value;
    }

    public static UInt24 FromLowBits(uint value) => new UInt24(value & MaxValue);

    public static implicit operator uint(UInt24 value) => value._value;

    public static explicit operator UInt24(uint value) => new UInt24(value);

    public bool Equals(UInt24 other) => _value == other._value;

    public override bool Equals(object obj) => obj is UInt24 other && Equals(other);

    public override int GetHashCode() => (int)_value;

    public override string ToString() => _value.ToString();
  }
}
