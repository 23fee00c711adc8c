/*
 * Converts between values and raw bytes through the runtime's marshaling. Serialize writes a value
 * into unmanaged memory with StructureToPtr and copies the bytes back out. The Deserialize
 * overloads copy bytes into unmanaged memory and rebuild the value with PtrToStructure. Every byte
 * length comes from Marshal.SizeOf, so the layout is the marshaled one and no byte-order
 * conversion is done. Each call allocates its own unmanaged buffer and frees it in a finally
 * block.
 */
namespace Obtarel.Parsing
{
    using System;
    using System.Runtime.InteropServices;

    using Obtarel.Collections;

    public class RawSerializer
    {
        /// <summary>
        /// Serialize any object
        /// </summary>
        /// <typeparam name="T">T should be a primitive value, or a strucure of primitive values</typeparam>
        /// <param name="nativeObject"></param>
        /// <returns></returns>
        public static byte[] Serialize<T>(T nativeObject)
        {
            // A null nativeObject throws here, before any memory is allocated.
            var srcType = nativeObject.GetType();
            var rawSize = Marshal.SizeOf(nativeObject);

            // FreeHGlobal on IntPtr.Zero does nothing, so the finally block is harmless if
            // AllocHGlobal throws.
            var rawDataPtr = IntPtr.Zero;
            byte[] rawData = null;

            try
            {
                rawDataPtr = Marshal.AllocHGlobal(rawSize);
                // false tells StructureToPtr not to free old contents first, since the buffer was
                // just allocated.
                Marshal.StructureToPtr(nativeObject, rawDataPtr, false);
                rawData = new byte[rawSize];
                Marshal.Copy(rawDataPtr, rawData, 0, rawSize);
            }
            finally
            {
                Marshal.FreeHGlobal(rawDataPtr);
            }

            return rawData;
        }

        public static T Deserialize<T>(byte[] data)
        {
            return Deserialize<T>(data, 0);
        }


        /// <summary>
        /// DeSerialize an object
        /// </summary>
        /// <typeparam name="T">T should be a primitive value, or a strucure of primitive values</typeparam>
        /// <param name="rawData"></param>
        /// <param name="position">position in <paramref name="rawData"/> from which start parsing data</param>
        /// <returns></returns>
        public static T Deserialize<T>(byte[] rawData, int position)
        {
            rawData.ThrowIfNull(nameof(rawData));

            var dstype = typeof (T);
            var len = Marshal.SizeOf(dstype);

            // For example, an 8-byte struct at position 20 in a 24-byte array fails, since only 4
            // bytes remain.
            if (len > rawData.Length - position)
            {
                throw new ArithmeticException("not enough data in buffer");
            }

            var mem = Marshal.AllocHGlobal(len);

            try
            {
                Marshal.Copy(rawData, position, mem, len);

                return (T)Marshal.PtrToStructure(mem, dstype);
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }

        /// <summary>
        /// This reads from the start of the source, which must hold at least Marshal.SizeOf(T)
        /// bytes.
        /// </summary>
        public static T Deserialize<T>(IIndexable<byte> source)
        {
            var dstype = typeof(T);
            var len = Marshal.SizeOf(dstype);

            if (len > source.Length)
            {
                throw new ArithmeticException("not enough data in buffer");
            }

            // The first len bytes are copied into a managed array because Marshal.Copy needs an
            // array to read from.
            var bytes = source.Take(len).ToArray();
            var mem = Marshal.AllocHGlobal(len);

            try
            {
                Marshal.Copy(bytes, 0, mem, len);

                return (T)Marshal.PtrToStructure(mem, dstype);
            }
            finally
            {
                Marshal.FreeHGlobal(mem);
            }
        }
    }
}
