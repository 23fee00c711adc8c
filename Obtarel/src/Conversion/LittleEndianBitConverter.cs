/*
 * Writes integers into byte arrays or lists with the least significant byte first, and rebuilds
 * them by reading those bytes back in reverse, as the little-endian form of the Endian base. The
 * base class decides when these protected hooks are called and how many bytes they handle; each
 * hook here only walks the given count from the given index. Reading accepts either an int-indexed
 * or a long-indexed source, so large buffers use the same loop with long counters.
 */
namespace Obtarel.Conversion
{
    using System.Collections.Generic;

    using Obtarel.Collections;

    /// <summary>
    /// Converts values to and from bytes in little endian order.
    /// </summary>
    public sealed class LittleEndianBitConverter : Endian
    {
        /// <summary>
        /// Gets the endianness of this converter.
        /// </summary>
        /// <value>
        /// <see cref="Conversion.Endianness.LittleEndian" />.
        /// </value>
        public sealed override Endianness Endianness
        {
            get { return Endianness.LittleEndian; }
        }
        
        /// <summary>
        /// Checks whether the system this LittleEndianBitConverter is running on uses little endian.
        /// </summary>
        /// <returns>
        /// True when the system uses little endian; false otherwise.
        /// </returns>
        public override sealed bool IsLittleEndian()
        {
            // Returns a constant: this converter reports little endian wherever it runs.
            return true;
        }

        /// <summary>
        /// Copy the bytes of the specified value into the specified byte array, beginning at the specified index.
        /// </summary>
        /// <param name="value">
        /// The value to copy the bytes from.
        /// </param>
        /// <param name="bytes">
        /// The number of bytes to convert.
        /// </param>
        /// <param name="buffer">
        /// The byte array to copy the bytes to.
        /// </param>
        /// <param name="index">
        /// The index of the byte array to start copying to.
        /// </param>
        protected override void CopyBytesImpl(long value, int bytes, byte[] buffer, int index)
        {
            // Emits the lowest byte first. For example, value 0x1234 with bytes 2 and index 0
            // gives buffer[0] = 0x34 and buffer[1] = 0x12. Higher bytes beyond the count are
            // dropped, and index + bytes must fit the array or an IndexOutOfRangeException is
            // thrown.
            for (int i = 0; i < bytes; i++)
            {
                buffer[i + index] = (byte)(value & 0xFF);
                // The shift is arithmetic on a long, so a negative value fills any byte past the
                // eighth with 0xFF, while a non-negative value fills them with 0x00.
                value >>= 8;
            }
        }

        /// <summary>
        /// Copy the bytes of the specified value into the specified byte list, beginning at the specified index.
        /// </summary>
        /// <param name="value">
        /// The value to copy the bytes from.
        /// </param>
        /// <param name="bytes">
        /// The number of bytes to convert.
        /// </param>
        /// <param name="buffer">
        /// The byte list to copy the bytes to.
        /// </param>
        /// <param name="index">
        /// The index of the byte list to start copying to.
        /// </param>
        protected override void CopyBytesImpl(long value, int bytes, IList<byte> buffer, int index)
        {
            // Uses the same lowest-first order as the array overload, but overwrites existing list
            // elements through the indexer, so the list must already hold at least index + bytes
            // items.
            for (int i = 0; i < bytes; i++)
            {
                buffer[i + index] = (byte)(value & 0xFF);
                value >>= 8;
            }
        }

        /// <summary>
        /// Append the bytes of the specified value to the specified byte list.
        /// </summary>
        /// <param name="value">
        /// The value to copy the bytes from.
        /// </param>
        /// <param name="bytes">
        /// The number of bytes to convert.
        /// </param>
        /// <param name="buffer">
        /// The byte list to copy the bytes to.
        /// </param>
        protected override void AppendBytesImpl(long value, int bytes, IList<byte> buffer)
        {
            // Grows the list by exactly bytes items instead of overwriting, so no prior size is
            // needed; a count of zero or less adds nothing.
            for (int i = 0; i < bytes; i++)
            {
                buffer.Add((byte)(value & 0xFF));
                value >>= 8;
            }
        }

        /// <summary>
        /// Converts an array of bytes to an integer.
        /// </summary>
        /// <param name="buffer">
        /// The array containing the bytes to convert.
        /// </param>
        /// <param name="startIndex">
        /// The index of the first byte to start converting.
        /// </param>
        /// <param name="bytesToConvert">
        /// The number of bytes to convert.
        /// </param>
        /// <returns>
        /// The equivalent integer of the specified number of bytes.
        /// </returns>
        protected override long FromBytes(IIndexable<byte> buffer, int startIndex, int bytesToConvert)
        {
            var returnValue = 0L;
            for (var i = 0; i < bytesToConvert; i++)
            {
                // Walks from the last byte down to the first, shifting the total left before each
                // OR, so the first byte ends up lowest. For example, bytes 0x34, 0x12 at
                // startIndex 0 with count 2 give 0x12, then 0x12 << 8 | 0x34 = 0x1234. Bytes are
                // zero-extended, so four 0xFF bytes give 4294967295, not -1. With more than eight
                // bytes, the bytes read first are shifted out, and a count of zero returns 0.
                returnValue = returnValue << 8 | buffer[startIndex + bytesToConvert - 1 - i];
            }

            return returnValue;
        }

        /// <summary>
        /// Converts an array of bytes to an integer.
        /// </summary>
        /// <param name="buffer">
        /// The array containing the bytes to convert.
        /// </param>
        /// <param name="startIndex">
        /// The index of the first byte to start converting.
        /// </param>
        /// <param name="bytesToConvert">
        /// The number of bytes to convert.
        /// </param>
        /// <returns>
        /// The equivalent integer of the specified number of bytes.
        /// </returns>
        protected override long FromBytes(ILargeIndexable<byte> buffer, long startIndex, long bytesToConvert)
        {
            var returnValue = 0L;
            for (var i = 0L; i < bytesToConvert; i++)
            {
                // Uses the same reverse walk as the int overload, with long index arithmetic so
                // that start positions beyond int range can be addressed.
                returnValue = returnValue << 8 | buffer[startIndex + bytesToConvert - 1 - i];
            }

            return returnValue;
        }
    }
}
