/*
 * Base of the byte order converters: reads and writes integers and floats in the byte order of
 * the derived class, which supplies only the byte loops (FromBytes, CopyBytesImpl,
 * AppendBytesImpl). Endian.Little and Endian.Big are the shared instances.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obtarel.Collections;

namespace Obtarel.Conversion
{
  [CLSCompliant(false)]
  public abstract class Endian
  {
    /// <summary>
    /// Both instances are created once and shared by every caller.
    /// </summary>
    public static Endian Little { get; } = new LittleEndianBitConverter();

    public static Endian Big { get; } = new BigEndianBitConverter();

    /// <summary>
    /// Any value other than BigEndian returns Little.
    /// </summary>
    public static Endian Instance(Endianness endianness) => endianness == Endianness.BigEndian ? Big : Little;

    public abstract Endianness Endianness { get; }

    public abstract bool IsLittleEndian();

    /// <summary>
    /// Each signed and unsigned width is widened to long and sent to these Impl methods, which
    /// write only the low `bytes` bytes.
    /// </summary>
    protected abstract void CopyBytesImpl(long value, int bytes, byte[] buffer, int index);

    protected abstract void CopyBytesImpl(long value, int bytes, IList<byte> buffer, int index);

    protected abstract void AppendBytesImpl(long value, int bytes, IList<byte> buffer);

    protected abstract long FromBytes(IIndexable<byte> buffer, int startIndex, int bytesToConvert);

    protected abstract long FromBytes(ILargeIndexable<byte> buffer, long startIndex, long bytesToConvert);

    #region Read

    /// <summary>
    /// FromBytes gives an unsigned value in a long, and the unchecked narrowing restores the sign.
    /// Bytes FF FE read as 0xFFFE, which becomes -2 as a short.
    /// </summary>
    public short ToInt16(IIndexable<byte> value, int startIndex) => unchecked((short)FromBytes(value, startIndex, 2));

    public ushort ToUInt16(IIndexable<byte> value, int startIndex) => unchecked((ushort)FromBytes(value, startIndex, 2));

    /// <summary>
    /// Three bytes never exceed 0xFFFFFF, so FromLowBits keeps the full value and cannot throw
    /// here.
    /// </summary>
    public UInt24 ToUInt24(IIndexable<byte> value, int startIndex) => UInt24.FromLowBits(unchecked((uint)FromBytes(value, startIndex, 3)));

    public int ToInt32(IIndexable<byte> value, int startIndex) => unchecked((int)FromBytes(value, startIndex, 4));

    public uint ToUInt32(IIndexable<byte> value, int startIndex) => unchecked((uint)FromBytes(value, startIndex, 4));

    public long ToInt64(IIndexable<byte> value, int startIndex) => FromBytes(value, startIndex, 8);

    /// <summary>
    /// Eight bytes fill the whole long, so the top bit lands in its sign. The unchecked cast
    /// reinterprets that bit, so all FF gives -1 and then ulong.MaxValue.
    /// </summary>
    public ulong ToUInt64(IIndexable<byte> value, int startIndex) => unchecked((ulong)FromBytes(value, startIndex, 8));

    /// <summary>
    /// The four bytes are read as an int and their bits reused as a float, so byte order applies to
    /// the IEEE bit pattern. In big-endian, 3F 80 00 00 is 1.0f.
    /// </summary>
    public float ToSingle(IIndexable<byte> value, int startIndex) => new Int32SingleUnion(ToInt32(value, startIndex)).AsSingle;

    public ushort ToUInt16(ILargeIndexable<byte> value, long startIndex) => unchecked((ushort)FromBytes(value, startIndex, 2));

    public uint ToUInt32(ILargeIndexable<byte> value, long startIndex) => unchecked((uint)FromBytes(value, startIndex, 4));

    #endregion

    #region GetBytes

    public byte[] GetBytes(short value) => GetBytes(value, 2);

    public byte[] GetBytes(ushort value) => GetBytes(value, 2);

    public byte[] GetBytes(int value) => GetBytes(value, 4);

    public byte[] GetBytes(uint value) => GetBytes(value, 4);

    public byte[] GetBytes(long value) => GetBytes(value, 8);

    /// <summary>
    /// The unchecked cast keeps the bit pattern, so ulong.MaxValue becomes -1 and is written as
    /// eight FF bytes.
    /// </summary>
    public byte[] GetBytes(ulong value) => GetBytes(unchecked((long)value), 8);

    public byte[] GetBytes(float value) => GetBytes(new Int32SingleUnion(value).AsInt32, 4);

    private byte[] GetBytes(long value, int bytes)
    {
      var buffer = new byte[bytes];
      CopyBytesImpl(value, bytes, buffer, 0);
      return buffer;
    }

    #endregion

    #region CopyBytes

    public void CopyBytes(short value, byte[] buffer, int index) => CopyBytesImpl(value, 2, buffer, index);

    public void CopyBytes(ushort value, byte[] buffer, int index) => CopyBytesImpl(value, 2, buffer, index);

    /// <summary>
    /// The value goes through UInt24's uint conversion and stays within three bytes.
    /// </summary>
    public void CopyBytes(UInt24 value, byte[] buffer, int index) => CopyBytesImpl((uint)value, 3, buffer, index);

    public void CopyBytes(int value, byte[] buffer, int index) => CopyBytesImpl(value, 4, buffer, index);

    public void CopyBytes(uint value, byte[] buffer, int index) => CopyBytesImpl(value, 4, buffer, index);

    public void CopyBytes(long value, byte[] buffer, int index) => CopyBytesImpl(value, 8, buffer, index);

    public void CopyBytes(ulong value, byte[] buffer, int index) => CopyBytesImpl(unchecked((long)value), 8, buffer, index);

    public void CopyBytes(float value, byte[] buffer, int index) => CopyBytesImpl(new Int32SingleUnion(value).AsInt32, 4, buffer, index);

    #endregion

    /// <summary>
    /// Overlays an int and a float on the same four bytes, to read one as the other.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Int32SingleUnion
    {
      /// <summary>
      /// Both fields share offset 0 and occupy the same four bytes. Writing one and reading the
      /// other reinterprets the bits without numeric conversion.
      /// </summary>
      [FieldOffset(0)]
      private readonly int _int;

      [FieldOffset(0)]
      private readonly float _float;

      public Int32SingleUnion(int value)
      {
        // A struct constructor must assign every field. The overlapping field is zeroed first so
        // that the assignment of value, coming last, is the one kept.
        _float = 0;
        _int = value;
      }

      public Int32SingleUnion(float value)
      {
        _int = 0;
        _float = value;
      }

      public int AsInt32 => _int;

      public float AsSingle => _float;
    }
  }
}
