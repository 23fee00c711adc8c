using System;
using System.IO;

namespace Obtarel.Collections
{
    public static partial class LargeIndexableExt
    {
        /// <summary>
        /// Indexes a seekable stream through a cache of numberOfItemsInCache blocks of preloadBytes
        /// bytes each, loaded as the indexer reaches them.
        /// </summary>
        public static ILargeIndexable<byte> AsIndexable(this Stream stream, int preloadBytes, int numberOfItemsInCache)
        {
            return new StreamLargeIndexable(stream, preloadBytes, numberOfItemsInCache, 0);
        }

        /// <summary>
        /// Copies up to length bytes from offset into an in-memory window, fewer at the end of the
        /// source; null when offset lies past the end.
        /// </summary>
        public static IIndexable<byte> CreateSmallWindow(this ILargeIndexable<byte> source, long offset, int length)
        {
            if (offset < 0 || offset >= source.Length)
                return null;
            var bytes = new byte[(int)Math.Min(length, source.Length - offset)];
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = source[offset + i];
            return bytes.AsIndexable();
        }
    }
}
