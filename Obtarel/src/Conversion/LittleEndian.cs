/*
 * Converts between primitive numeric values and little-endian byte sequences, where the byte at
 * the lowest index holds the least significant bits. The read methods take a Byte[] or
 * IIndexable<Byte> plus an offset and combine consecutive bytes with shifts and ORs. The write
 * methods split a value with right shifts into bytes, which are either written at an offset
 * (CopyBytes) or added to the end of a list (AppendBytes). Single values pass through
 * Endian.Int32SingleUnion and the Int32 overloads, so their byte order matches the integer
 * methods. No method checks bounds or null itself, and no state is kept, so calls need no
 * particular order.
 */
using Obtarel.Collections;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Obtarel.Conversion
{
    /// <summary>
    /// Contians little endian converters.
    /// </summary>
    public static class LittleEndian
    {
        #region Convert to

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Int64 ToInt64(Byte[] arr, int offset)
        {
            // Each byte is widened to Int64 before shifting because an int shift count is masked
            // to its low five bits, so shifting an int by 32 would act as a shift by 0 and the
            // upper four bytes would collide with the lower ones. Example: bytes 01 02 00 00 00 00
            // 00 00 give 0x0201 = 513, and a last byte of 0x80 or more makes the result negative.
            return ((Int64)arr[offset + 0] << 0) | ((Int64)arr[offset + 1] << 8) | ((Int64)arr[offset + 2] << 16) | ((Int64)arr[offset + 3] << 24)
                | ((Int64)arr[offset + 4] << 32) | ((Int64)arr[offset + 5] << 40) | ((Int64)arr[offset + 6] << 48) | ((Int64)arr[offset + 7] << 56);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UInt64 ToUInt64(Byte[] arr, int offset)
        {
            // Same layout as ToInt64 but with unsigned widening, so a last byte of 0x80 or more
            // gives a value of at least 2^63 instead of a negative one; eight FF bytes give
            // UInt64.MaxValue.
            return ((UInt64)arr[offset + 0] << 0) | ((UInt64)arr[offset + 1] << 8) | ((UInt64)arr[offset + 2] << 16) | ((UInt64)arr[offset + 3] << 24)
                | ((UInt64)arr[offset + 4] << 32) | ((UInt64)arr[offset + 5] << 40) | ((UInt64)arr[offset + 6] << 48) | ((UInt64)arr[offset + 7] << 56);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UInt32 ToUInt32(Byte[] arr, int offset)
        {
            // Bytes are combined as an int, so a fourth byte of 0x80 or more makes that int
            // negative, and the uint cast keeps the same bits in an unchecked context. Example: FF
            // FF FF FF gives int -1 and then 4294967295. A shift of 24 fits within an int, so no
            // widening is needed, unlike in the 64-bit readers.
            return (uint)((arr[offset + 0] << 0) | (arr[offset + 1] << 8) | (arr[offset + 2] << 16) | (arr[offset + 3] << 24));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Int32 ToInt32(Byte[] arr, int offset)
        {
            // The byte at offset + 3 lands in bits 24 to 31 and so supplies the sign: 00 00 00 80
            // reads as Int32.MinValue and 01 00 00 00 reads as 1.
            return (arr[offset + 0] << 0) | (arr[offset + 1] << 8) | (arr[offset + 2] << 16) | (arr[offset + 3] << 24);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UInt16 ToUInt16(Byte[] arr, int offset)
        {
            // The two bytes form a value from 0 to 65535 inside an int, which the cast narrows
            // without loss; 34 12 reads as 0x1234.
            return (UInt16)((arr[offset + 0] << 0) | (arr[offset + 1] << 8));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Int16 ToInt16(Byte[] arr, int offset)
        {
            // The combined int can reach 65535, and the narrowing cast keeps its low 16 bits, so
            // in an unchecked context FF FF reads as -1 and 00 80 as Int16.MinValue.
            return (Int16)((arr[offset + 0] << 0) | (arr[offset + 1] << 8));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Char ToChar(Byte[] arr, int offset)
        {
            // Reads one UTF-16 code unit with the low byte first, so 41 00 gives 'A'; no surrogate
            // pairing or validation is done.
            return (Char)((arr[offset + 0] << 0) | (arr[offset + 1] << 8));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Byte ToByte(Byte[] arr, int offset)
        {
            return (arr[offset]);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Single ToSingle(Byte[] arr, int offset)
        {
            // Byte order is settled entirely by ToInt32, so the four bytes are read low byte
            // first. Turning that integer into the returned Single is left to
            // Endian.Int32SingleUnion, and CopyBytes(Single, ...) goes the other way through the
            // same type.
            var intVal = ToInt32(arr, offset);
            var union = new Endian.Int32SingleUnion(intVal);
            return union.AsSingle;
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Int64 ToInt64(IIndexable<Byte> arr, int offset)
        {
            // Mirrors the Byte[] reader, but each of the eight bytes is fetched by a separate
            // IIndexable indexer call, so the behaviour on an out-of-range offset depends on that
            // indexer. The Int64 widening before each shift is needed for the same reason as in
            // the array version.
            return ((Int64)arr[offset + 0] << 0) | ((Int64)arr[offset + 1] << 8) | ((Int64)arr[offset + 2] << 16) | ((Int64)arr[offset + 3] << 24)
                | ((Int64)arr[offset + 4] << 32) | ((Int64)arr[offset + 5] << 40) | ((Int64)arr[offset + 6] << 48) | ((Int64)arr[offset + 7] << 56);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UInt64 ToUInt64(IIndexable<Byte> arr, int offset)
        {
            return ((UInt64)arr[offset + 0] << 0) | ((UInt64)arr[offset + 1] << 8) | ((UInt64)arr[offset + 2] << 16) | ((UInt64)arr[offset + 3] << 24)
                | ((UInt64)arr[offset + 4] << 32) | ((UInt64)arr[offset + 5] << 40) | ((UInt64)arr[offset + 6] << 48) | ((UInt64)arr[offset + 7] << 56);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UInt32 ToUInt32(IIndexable<Byte> arr, int offset)
        {
            // Uses the same unchecked int-to-uint reinterpretation as the array overload, so FF FF
            // FF FF again gives 4294967295.
            return (uint)((arr[offset + 0] << 0) | (arr[offset + 1] << 8) | (arr[offset + 2] << 16) | (arr[offset + 3] << 24));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Int32 ToInt32(IIndexable<Byte> arr, int offset)
        {
            return (arr[offset + 0] << 0) | (arr[offset + 1] << 8) | (arr[offset + 2] << 16) | (arr[offset + 3] << 24);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static UInt16 ToUInt16(IIndexable<Byte> arr, int offset)
        {
            return (UInt16)((arr[offset + 0] << 0) | (arr[offset + 1] << 8));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Int16 ToInt16(IIndexable<Byte> arr, int offset)
        {
            // The sign comes from the byte at offset + 1, exactly as in the array overload.
            return (Int16)((arr[offset + 0] << 0) | (arr[offset + 1] << 8));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Char ToChar(IIndexable<Byte> arr, int offset)
        {
            return (Char)((arr[offset + 0] << 0) | (arr[offset + 1] << 8));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Byte ToByte(IIndexable<Byte> arr, int offset)
        {
            return (arr[offset]);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Single ToSingle(IIndexable<Byte> arr, int offset)
        {
            // Follows the same ToInt32 path as the Byte[] version, so both read the same bytes in
            // the same order.
            var intVal = ToInt32(arr, offset);
            var union = new Endian.Int32SingleUnion(intVal);
            return union.AsSingle;
        }
        #endregion

        #region Copy bytes

        #region Array

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(UInt16 value, Byte[] arr, int offset)
        {
            // Bytes are written low first: 0x1234 writes 34 at offset and 12 at offset + 1. The
            // Byte cast keeps only the low 8 bits of each shifted value.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Int16 value, Byte[] arr, int offset)
        {
            // value is promoted to int and shifted arithmetically. For -2 (0xFFFE), the second
            // byte is the low 8 bits of -1, giving FE FF, which are the same bytes as UInt16
            // 65534.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(UInt32 value, Byte[] arr, int offset)
        {
            // Writes offset through offset + 3 in order. If the array is too short, the first
            // write past its end throws and the bytes before it stay written.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Int32 value, Byte[] arr, int offset)
        {
            // The arithmetic shift fills the high bytes with sign bits, so -1 writes FF FF FF FF
            // and ToInt32 reads that back as -1.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(UInt64 value, Byte[] arr, int offset)
        {
            // Shift counts of 32 and above work here because value is already 64 bits wide;
            // 0x0102030405060708 writes 08 07 06 05 04 03 02 01.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
            arr[offset + 4] = (Byte)(value >> 32);
            arr[offset + 5] = (Byte)(value >> 40);
            arr[offset + 6] = (Byte)(value >> 48);
            arr[offset + 7] = (Byte)(value >> 56);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Int64 value, Byte[] arr, int offset)
        {
            // Mirror of ToInt64(Byte[], int): any Int64 written here and read back from the same
            // offset returns unchanged.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
            arr[offset + 4] = (Byte)(value >> 32);
            arr[offset + 5] = (Byte)(value >> 40);
            arr[offset + 6] = (Byte)(value >> 48);
            arr[offset + 7] = (Byte)(value >> 56);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Single value, Byte[] arr, int offset)
        {
            // Routes through the Int32 overload so that the float's bytes follow the same
            // little-endian layout that ToSingle reads back.
            var union = new Endian.Int32SingleUnion(value);
            CopyBytes(union.AsInt32, arr, offset);
        }
        #endregion

        #region IList

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(UInt16 value, IList<Byte> arr, int offset)
        {
            // The IList overloads assign through the indexer instead of adding, so every target
            // position must already exist. For example, List<Byte> throws
            // ArgumentOutOfRangeException for an index at or beyond Count.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Int16 value, IList<Byte> arr, int offset)
        {
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(UInt32 value, IList<Byte> arr, int offset)
        {
            // Each byte is a separate indexer call, so a failure partway through leaves the
            // earlier bytes already changed.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Int32 value, IList<Byte> arr, int offset)
        {
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(UInt64 value, IList<Byte> arr, int offset)
        {
            // Uses the same 64-bit shifts as the array overload, with each byte assigned through
            // the list indexer.
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
            arr[offset + 4] = (Byte)(value >> 32);
            arr[offset + 5] = (Byte)(value >> 40);
            arr[offset + 6] = (Byte)(value >> 48);
            arr[offset + 7] = (Byte)(value >> 56);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Int64 value, IList<Byte> arr, int offset)
        {
            arr[offset + 0] = (Byte)(value >> 0);
            arr[offset + 1] = (Byte)(value >> 8);
            arr[offset + 2] = (Byte)(value >> 16);
            arr[offset + 3] = (Byte)(value >> 24);
            arr[offset + 4] = (Byte)(value >> 32);
            arr[offset + 5] = (Byte)(value >> 40);
            arr[offset + 6] = (Byte)(value >> 48);
            arr[offset + 7] = (Byte)(value >> 56);
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(Single value, IList<Byte> arr, int offset)
        {
            // Uses the same Int32 routing as the array overload, so array and list destinations
            // receive identical bytes.
            var union = new Endian.Int32SingleUnion(value);
            CopyBytes(union.AsInt32, arr, offset);
        }

        #endregion

        #region List
        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(UInt16 value, IList<Byte> arr)
        {
            // AppendBytes adds to the end instead of overwriting, so the list grows by the value's
            // size; 0x1234 appends 34 then 12. A fixed-size IList, such as a Byte[] seen through
            // IList, rejects Add with NotSupportedException.
            arr.Add((Byte)(value >> 0));
            arr.Add((Byte)(value >> 8));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(Int16 value, IList<Byte> arr)
        {
            arr.Add((Byte)(value >> 0));
            arr.Add((Byte)(value >> 8));
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(UInt32 value, IList<Byte> arr)
        {
            // 0x12345678 is appended as 78 56 34 12, the layout that ToUInt32 reads back from the
            // list's former end.
            arr.Add((Byte)(value >> 0));
            arr.Add((Byte)(value >> 8));
            arr.Add((Byte)(value >> 16));
            arr.Add((Byte)(value >> 24));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(Int32 value, IList<Byte> arr)
        {
            // Arithmetic shifts make a negative value append sign-filled high bytes, so -1 adds FF
            // FF FF FF.
            arr.Add((Byte)(value >> 0));
            arr.Add((Byte)(value >> 8));
            arr.Add((Byte)(value >> 16));
            arr.Add((Byte)(value >> 24));
        }

        /// <exclude />
        [CLSCompliant(false)]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(UInt64 value, IList<Byte> arr)
        {
            // Makes eight Add calls in order; if one fails partway, the bytes already added stay
            // in the list.
            arr.Add((Byte)(value >> 0));
            arr.Add((Byte)(value >> 8));
            arr.Add((Byte)(value >> 16));
            arr.Add((Byte)(value >> 24));
            arr.Add((Byte)(value >> 32));
            arr.Add((Byte)(value >> 40));
            arr.Add((Byte)(value >> 48));
            arr.Add((Byte)(value >> 56));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(Int64 value, IList<Byte> arr)
        {
            arr.Add((Byte)(value >> 0));
            arr.Add((Byte)(value >> 8));
            arr.Add((Byte)(value >> 16));
            arr.Add((Byte)(value >> 24));
            arr.Add((Byte)(value >> 32));
            arr.Add((Byte)(value >> 40));
            arr.Add((Byte)(value >> 48));
            arr.Add((Byte)(value >> 56));
        }

        /// <exclude />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(Single value, IList<Byte> arr)
        {
            // Appends the same four bytes that CopyBytes(Single, ...) would write at an offset.
            var union = new Endian.Int32SingleUnion(value);
            AppendBytes(union.AsInt32, arr);
        }
        #endregion

        #endregion
    }
}
