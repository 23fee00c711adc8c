/*
 * Big-endian reads from and appends to byte sequences, as network protocols such as C37.118 need.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Conversion
{
    [System.CLSCompliant(false)]
    public static partial class BigEndianExt
    {
        /// <summary>
        /// Each member forwards to BigEndian, passing the extension target as the buffer or source
        /// argument.
        /// </summary>
        public static void AppendBytes(this IList<byte> data, ushort value) => BigEndian.AppendBytes(value, data);

        public static void AppendBytes(this IList<byte> data, short value) => BigEndian.AppendBytes(value, data);

        public static void AppendBytes(this IList<byte> data, float value) => BigEndian.AppendBytes(value, data);

        /// <summary>
        /// The offset is passed through unchanged and is not checked here.
        /// </summary>
        public static ushort ToUInt16(this IIndexable<byte> data, int offset) => BigEndian.ToUInt16(data, offset);

        public static short ToInt16(this IIndexable<byte> data, int offset) => BigEndian.ToInt16(data, offset);

        public static float ToSingle(this IIndexable<byte> data, int offset) => BigEndian.ToSingle(data, offset);
    }
}
