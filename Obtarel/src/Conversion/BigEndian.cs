/*
 * Converts between primitive numbers and big-endian byte sequences, with the most significant byte
 * at the lowest index. The readers build a value from consecutive positions of a byte[] or an
 * IIndexable<byte>, starting at offset. CopyBytes overwrites existing positions of a byte[] or
 * IList<byte>, and AppendBytes adds bytes to the end of an IList<byte>. Floats pass through
 * Endian.Int32SingleUnion and the int overloads, so they use the same 32-bit byte order. No method
 * checks null or bounds and nothing is kept between calls, so the read and write overloads for one
 * type give back each other's values.
 */
using System;
using System.Runtime.CompilerServices;
using Obtarel.Collections;

namespace Obtarel.Conversion {

    public static class BigEndian {

        #region Read

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long ToInt64(byte[] arr, int offset) {
            // Each byte is widened to long before shifting. A byte promoted only to int would use
            // just the low five bits of the shift count (56 & 31 = 24) and lose the high bytes.
            // Example: 00 00 00 00 00 00 01 02 gives 0x0102 = 258, and a first byte of 0x80 or
            // above gives a negative result.
            return (((long)arr[offset]) << 56)
                | (((long)arr[offset + 1]) << 48)
                | (((long)arr[offset + 2]) << 40)
                | (((long)arr[offset + 3]) << 32)
                | (((long)arr[offset + 4]) << 24)
                | (((long)arr[offset + 5]) << 16)
                | (((long)arr[offset + 6]) << 8)
                | ((long)arr[offset + 7]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static ulong ToUInt64(byte[] arr, int offset) {
            // Same assembly as the long reader but in ulong, so a first byte of 0xFF gives a large
            // positive value instead of a negative one: eight 0xFF bytes give
            // 18446744073709551615.
            return (((ulong)arr[offset]) << 56)
                | (((ulong)arr[offset + 1]) << 48)
                | (((ulong)arr[offset + 2]) << 40)
                | (((ulong)arr[offset + 3]) << 32)
                | (((ulong)arr[offset + 4]) << 24)
                | (((ulong)arr[offset + 5]) << 16)
                | (((ulong)arr[offset + 6]) << 8)
                | ((ulong)arr[offset + 7]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static uint ToUInt32(byte[] arr, int offset) {
            // Casting each byte to uint keeps the whole expression unsigned, so 80 00 00 00 reads
            // as 2147483648 with no further conversion.
            return (((uint)arr[offset]) << 24)
                | (((uint)arr[offset + 1]) << 16)
                | (((uint)arr[offset + 2]) << 8)
                | ((uint)arr[offset + 3]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToInt32(byte[] arr, int offset) {
            // The bytes are promoted to int without a cast, and a first byte of 0x80 or more
            // shifts into the sign bit, which gives the two's complement value directly: FF FF FF
            // FE reads as -2. The window is offset through offset + 3, and for a byte[] an index
            // past the end throws IndexOutOfRangeException.
            return ((arr[offset]) << 24)
                | ((arr[offset + 1]) << 16)
                | ((arr[offset + 2]) << 8)
                | (arr[offset + 3]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static ushort ToUInt16(byte[] arr, int offset) {
            // The OR is computed as int and then cut to 16 bits, so FF FE gives 0xFFFE = 65534
            // here, while ToInt16 maps the same bytes to -2.
            return (ushort)((arr[offset] << 8)
                | arr[offset + 1]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static short ToInt16(byte[] arr, int offset) {
            // The cast to short treats the top bit of the 16-bit result as the sign, so FF FE
            // reads as -2 and 7F FF as 32767.
            return (short)((arr[offset] << 8)
                | arr[offset + 1]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static char ToChar(byte[] arr, int offset) {
            // The two bytes form one UTF-16 code unit with the high byte first, so 00 41 gives
            // 'A'. Surrogate halves are returned as they are.
            return (char)((arr[offset] << 8)
                | arr[offset + 1]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte ToByte(byte[] arr, int offset) {
            return arr[offset];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ToSingle(byte[] arr, int offset) {
            // The four bytes are first combined as a big-endian int and only then handed to
            // Endian.Int32SingleUnion. CopyBytes(float) goes through the same int, so the two
            // paths agree on byte order.
            var i = ToInt32(arr, offset);
            var u = new Endian.Int32SingleUnion(i);
            return u.AsSingle;
        }
        #region IIndexable<byte>

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long ToInt64(IIndexable<byte> arr, int offset) {
            // Mirrors the byte[] reader but fetches each position through the IIndexable<byte>
            // indexer, so what happens at an out-of-range offset depends on that indexer. Widening
            // to long before shifting is needed for the same reason as above.
            return (((long)arr[offset]) << 56)
                | (((long)arr[offset + 1]) << 48)
                | (((long)arr[offset + 2]) << 40)
                | (((long)arr[offset + 3]) << 32)
                | (((long)arr[offset + 4]) << 24)
                | (((long)arr[offset + 5]) << 16)
                | (((long)arr[offset + 6]) << 8)
                | ((long)arr[offset + 7]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static ulong ToUInt64(IIndexable<byte> arr, int offset) {
            // Unsigned counterpart of the IIndexable long reader; each of the eight positions is
            // one indexer call.
            return (((ulong)arr[offset]) << 56)
                | (((ulong)arr[offset + 1]) << 48)
                | (((ulong)arr[offset + 2]) << 40)
                | (((ulong)arr[offset + 3]) << 32)
                | (((ulong)arr[offset + 4]) << 24)
                | (((ulong)arr[offset + 5]) << 16)
                | (((ulong)arr[offset + 6]) << 8)
                | ((ulong)arr[offset + 7]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static uint ToUInt32(IIndexable<byte> arr, int offset) {
            return (((uint)arr[offset]) << 24)
                | (((uint)arr[offset + 1]) << 16)
                | (((uint)arr[offset + 2]) << 8)
                | ((uint)arr[offset + 3]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToInt32(IIndexable<byte> arr, int offset) {
            // Sign behaviour matches the byte[] int reader: 00 00 01 00 gives 256, and a first
            // byte of 0x80 or more gives a negative value.
            return ((arr[offset]) << 24)
                | ((arr[offset + 1]) << 16)
                | ((arr[offset + 2]) << 8)
                | (arr[offset + 3]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static ushort ToUInt16(IIndexable<byte> arr, int offset) {
            // FF FE yields 65534 here, as with the byte[] overload.
            return (ushort)((arr[offset] << 8)
                | arr[offset + 1]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static short ToInt16(IIndexable<byte> arr, int offset) {
            return (short)((arr[offset] << 8)
                | arr[offset + 1]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static char ToChar(IIndexable<byte> arr, int offset) {
            return (char)((arr[offset] << 8)
                | arr[offset + 1]);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static byte ToByte(IIndexable<byte> arr, int offset) {
            return arr[offset];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ToSingle(IIndexable<byte> arr, int offset) {
            // Uses the IIndexable ToInt32 overload, so the float is read in the same byte order as
            // the byte[] version.
            int i = ToInt32(arr, offset);
            var u = new Endian.Int32SingleUnion(i);
            return u.AsSingle;
        }

        #endregion

        #region Write To

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(byte value, byte[] arr, int offset) {
            arr[offset + 0] = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(ushort value, byte[] arr, int offset) {
            // Right shifts take the high byte first, and the (byte) cast keeps only the low eight
            // bits, which relies on the default unchecked context. For example, 0x1234 is stored
            // as 12 34.
            arr[offset + 0] = (byte)(value >> 8);
            arr[offset + 1] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(short value, byte[] arr, int offset) {
            // Shifting a negative short is arithmetic and fills with sign bits, but the cast drops
            // them. So -2 is stored as FF FE, the same bytes as the ushort 65534.
            arr[offset + 0] = (byte)(value >> 8);
            arr[offset + 1] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(uint value, byte[] arr, int offset) {
            // Bytes are written in order from offset, so if the array is too short the earlier
            // positions have already changed when IndexOutOfRangeException is thrown. For example,
            // 0x12345678 becomes 12 34 56 78.
            arr[offset + 0] = (byte)(value >> 24);
            arr[offset + 1] = (byte)(value >> 16);
            arr[offset + 2] = (byte)(value >> 8);
            arr[offset + 3] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(int value, byte[] arr, int offset) {
            // Writes the exact bytes ToInt32 reads, so ToInt32 at the same offset returns the
            // original value; -1 becomes FF FF FF FF.
            arr[offset + 0] = (byte)(value >> 24);
            arr[offset + 1] = (byte)(value >> 16);
            arr[offset + 2] = (byte)(value >> 8);
            arr[offset + 3] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(ulong value, byte[] arr, int offset) {
            // The array is written in place and never grown, so it must hold at least offset + 8
            // positions.
            arr[offset + 0] = (byte)(value >> 56);
            arr[offset + 1] = (byte)(value >> 48);
            arr[offset + 2] = (byte)(value >> 40);
            arr[offset + 3] = (byte)(value >> 32);
            arr[offset + 4] = (byte)(value >> 24);
            arr[offset + 5] = (byte)(value >> 16);
            arr[offset + 6] = (byte)(value >> 8);
            arr[offset + 7] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(long value, byte[] arr, int offset) {
            // Signed shifts of a negative long carry the sign into the high bits, but each cast
            // keeps only the low byte. The output therefore matches the ulong overload for the
            // same bit pattern.
            arr[offset + 0] = (byte)(value >> 56);
            arr[offset + 1] = (byte)(value >> 48);
            arr[offset + 2] = (byte)(value >> 40);
            arr[offset + 3] = (byte)(value >> 32);
            arr[offset + 4] = (byte)(value >> 24);
            arr[offset + 5] = (byte)(value >> 16);
            arr[offset + 6] = (byte)(value >> 8);
            arr[offset + 7] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(float value, byte[] arr, int offset) {
            // Goes through the int writer, so a float takes four bytes in the order ToSingle
            // expects.
            var u = new Endian.Int32SingleUnion(value);
            CopyBytes(u.AsInt32, arr, offset);
        }

        #endregion
        #region IList<byte>

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(byte value, System.Collections.Generic.IList<byte> arr, int offset) {
            // These overloads assign through the IList<byte> indexer, so the positions must
            // already exist. For a List<byte> each index must be below Count, or
            // ArgumentOutOfRangeException is thrown; nothing is ever added.
            arr[offset + 0] = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(ushort value, System.Collections.Generic.IList<byte> arr, int offset) {
            arr[offset + 0] = (byte)(value >> 8);
            arr[offset + 1] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(short value, System.Collections.Generic.IList<byte> arr, int offset) {
            arr[offset + 0] = (byte)(value >> 8);
            arr[offset + 1] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(uint value, System.Collections.Generic.IList<byte> arr, int offset) {
            // Same byte order as the byte[] writer. A byte[] passed as IList<byte> works here,
            // because only the indexer is used.
            arr[offset + 0] = (byte)(value >> 24);
            arr[offset + 1] = (byte)(value >> 16);
            arr[offset + 2] = (byte)(value >> 8);
            arr[offset + 3] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(int value, System.Collections.Generic.IList<byte> arr, int offset) {
            arr[offset + 0] = (byte)(value >> 24);
            arr[offset + 1] = (byte)(value >> 16);
            arr[offset + 2] = (byte)(value >> 8);
            arr[offset + 3] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void CopyBytes(ulong value, System.Collections.Generic.IList<byte> arr, int offset) {
            arr[offset + 0] = (byte)(value >> 56);
            arr[offset + 1] = (byte)(value >> 48);
            arr[offset + 2] = (byte)(value >> 40);
            arr[offset + 3] = (byte)(value >> 32);
            arr[offset + 4] = (byte)(value >> 24);
            arr[offset + 5] = (byte)(value >> 16);
            arr[offset + 6] = (byte)(value >> 8);
            arr[offset + 7] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(long value, System.Collections.Generic.IList<byte> arr, int offset) {
            arr[offset + 0] = (byte)(value >> 56);
            arr[offset + 1] = (byte)(value >> 48);
            arr[offset + 2] = (byte)(value >> 40);
            arr[offset + 3] = (byte)(value >> 32);
            arr[offset + 4] = (byte)(value >> 24);
            arr[offset + 5] = (byte)(value >> 16);
            arr[offset + 6] = (byte)(value >> 8);
            arr[offset + 7] = (byte)(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void CopyBytes(float value, System.Collections.Generic.IList<byte> arr, int offset) {
            var u = new Endian.Int32SingleUnion(value);
            // The float goes through the IList int writer and lands as four big-endian bytes.
            CopyBytes(u.AsInt32, arr, offset);
        }

        #endregion
        #region ICollection<byte>

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void AppendBytes(byte value, System.Collections.Generic.IList<byte> arr) {
            // The Append overloads call Add, so the list grows by the value's width and its
            // existing contents are untouched. A fixed-size list, such as a byte[] seen as
            // IList<byte>, throws NotSupportedException.
            arr.Add(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void AppendBytes(ushort value, System.Collections.Generic.IList<byte> arr) {
            // The order of the Add calls sets the byte order: the high byte goes in first, so
            // 0x1234 appends 12 and then 34.
            arr.Add((byte)(value >> 8));
            arr.Add((byte)(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(short value, System.Collections.Generic.IList<byte> arr) {
            arr.Add((byte)(value >> 8));
            arr.Add((byte)(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void AppendBytes(uint value, System.Collections.Generic.IList<byte> arr) {
            // Four separate Add calls; if one throws, the bytes added before it stay in the list.
            arr.Add((byte)(value >> 24));
            arr.Add((byte)(value >> 16));
            arr.Add((byte)(value >> 8));
            arr.Add((byte)(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(int value, System.Collections.Generic.IList<byte> arr) {
            arr.Add((byte)(value >> 24));
            arr.Add((byte)(value >> 16));
            arr.Add((byte)(value >> 8));
            arr.Add((byte)(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [CLSCompliant(false)]
        public static void AppendBytes(ulong value, System.Collections.Generic.IList<byte> arr) {
            // Follows the same shift sequence as CopyBytes, so the appended run can be read back
            // with ToUInt64 at the list's Count from before the call.
            arr.Add((byte)(value >> 56));
            arr.Add((byte)(value >> 48));
            arr.Add((byte)(value >> 40));
            arr.Add((byte)(value >> 32));
            arr.Add((byte)(value >> 24));
            arr.Add((byte)(value >> 16));
            arr.Add((byte)(value >> 8));
            arr.Add((byte)(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(long value, System.Collections.Generic.IList<byte> arr) {
            // As with CopyBytes, the sign bits from shifting a negative long are dropped by each
            // cast, so -1 appends eight 0xFF bytes.
            arr.Add((byte)(value >> 56));
            arr.Add((byte)(value >> 48));
            arr.Add((byte)(value >> 40));
            arr.Add((byte)(value >> 32));
            arr.Add((byte)(value >> 24));
            arr.Add((byte)(value >> 16));
            arr.Add((byte)(value >> 8));
            arr.Add((byte)(value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendBytes(float value, System.Collections.Generic.IList<byte> arr) {
            var u = new Endian.Int32SingleUnion(value);
            // Delegates to the int appender, so four bytes are added in the order ToSingle reads
            // them.
            AppendBytes(u.AsInt32, arr);
        }

        #endregion

        #endregion
    }
}
