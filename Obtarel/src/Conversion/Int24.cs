/*
 * Signed 24-bit integer, as C37.118 analog scaling fields carry it: the low 24 bits of a value,
 * with bit 23 as the sign.
 */
using System;

namespace Obtarel
{
  public struct Int24
  {
    private readonly int _value;

    private Int24(int value)
    {
      _value = value;
    }

    public static implicit operator int(Int24 value) => value._value;

    [CLSCompliant(false)]
    public static explicit operator uint(Int24 value) => (uint)value._value;

    [CLSCompliant(false)]
    public static explicit operator Int24(uint value) => new Int24(((int)value << 8) >> 8);

    public static explicit operator Int24(decimal value) => (Int24)(uint)(int)value;

    public override string ToString() => _value.ToString();
  }
}
