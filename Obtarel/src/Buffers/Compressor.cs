/*
 * Compresses and decompresses byte arrays with LZ4, and can first regroup the bytes so that the
 * byte at each position of every fixed-width word sits together. Shuffling runs before wrapping
 * and unshuffling runs after unwrapping, so both public methods must be given the same width.
 */
using LZ4;

namespace Obtarel.Buffers
{
    public class Compressor
    {
        /// <summary>
        /// Copies out the byte at offset group of each word, one offset at a time, assuming the
        /// length is a multiple of the width. For example, width 4 over a0..a7 yields
        /// a0,a4,a1,a5,a2,a6,a3,a7.
        /// </summary>
        private static byte[] WordShuffleEncoder(byte[] source, int shuffleWord)
        {
            byte[] word_shuffled_data = new byte[source.Length];
            int counter = 0;
            for (int group = 0; group < shuffleWord; group++)
            {
                for (int j = 0; j < word_shuffled_data.Length; j += shuffleWord)
                {
                    word_shuffled_data[counter] = source[group + j];
                    counter++;
                }
            }
            return word_shuffled_data;
        }

        /// <summary>
        /// Reverses the encoder by writing each input byte, in order, back to its offset within its
        /// word.
        /// </summary>
        private static byte[] WordShuffleDecoder(byte[] source, int shuffleWord)
        {
            byte[] unshuffledData = new byte[source.Length];
            int counter = 0;
            for (int group = 0; group < shuffleWord; group++)
            {
                for (int j = 0; j < unshuffledData.Length; j += shuffleWord)
                {
                    unshuffledData[group + j] = source[counter];
                    counter++;
                }
            }
            return unshuffledData;
        }

        public static byte[] CompressBinaryLZ4(byte[] data, int? wordShuffleWidth = null)
        {
            if (wordShuffleWidth != null) data = WordShuffleEncoder(data, wordShuffleWidth.Value);
            return LZ4Codec.Wrap(data, 0, int.MaxValue);
        }

        public static byte[] UncompressBinaryLZ4(byte[] data, int? wordShuffleWidth = null)
        {
            byte[] r = LZ4Codec.Unwrap(data, 0);
            if (wordShuffleWidth != null) r = WordShuffleDecoder(r, wordShuffleWidth.Value);
            return r;
        }
    }
}
