/*
 * Turns a block's sample array into stored bytes and back. Write picks raw or LZ4-compressed bytes
 * and records the choice in the block's Flags. Read decompresses only when that flag is set, then
 * copies the bytes into a float array of the block's sample count.
 */
using System;
using System.Linq;
using Obtarel.Buffers;

namespace Obtarel.Pmu.Entities.Blocks
{
    public class MeasBlockSerializer
    {
        private readonly MeasSampleFlags[] _statuses;
        private readonly long _blockTimestamp;
        private readonly int _lenSeconds;
        private readonly int _samplesPerBlock;

        private readonly byte _fps;
        private readonly int _numberOfValidVals;

        public MeasBlockSerializer(long blockTimestamp, MeasSampleFlags[] statuses, int blockLenSeconds, byte fps)
        {
            _blockTimestamp = blockTimestamp;
            _statuses = statuses;
            _lenSeconds = blockLenSeconds;
            _fps = fps;

            // For example, 10 s at 50 fps gives 500 samples per block.
            _samplesPerBlock = blockLenSeconds * fps;
            // Counts the status entries other than Empty.
            _numberOfValidVals = statuses.Count(s => s != MeasSampleFlags.Empty);
        }

        public void Write(Quantity qty, MeasBlock block, Array Samples)
        {
            // Null or zero-length samples store no data and mark the block Empty.
            if(Samples == null || Samples.Length == 0)
            {
                block.BinaryData = null;
                block.Flags = MeasBlockFlags.Empty;
                return;
            }

            // Assumes four bytes per element, as with uint and float arrays. BlockCopy accepts
            // only arrays of primitive type.
            var bytes = new byte[Samples.Length*4];
            Buffer.BlockCopy(Samples, 0, bytes, 0, bytes.Length);
            var compressed = Compressor.CompressBinaryLZ4(bytes, 4);

            // Data that does not shrink is stored raw with no Compressed flag.
            if(compressed.Length >= bytes.Length)
            {
                //no compression needed - too small block
                block.BinaryData = bytes;
                block.Flags = MeasBlockFlags.None;
                return;
            }

            // The ratio must be at most 95%: 380 of 400 bytes is 95.0 and stays compressed, while
            // 390 of 400 is 97.5 and is stored raw.
            if(100.0 * compressed.Length / bytes.Length > 95)
            {
                //useless compression
                block.BinaryData = bytes;
                block.Flags = MeasBlockFlags.None;
                return;
            }

            block.BinaryData = compressed;
            block.Flags = MeasBlockFlags.Compressed;
        }

        public float[] Read(MeasBlock block)
        {
            if(block.BinaryData == null || block.BinaryData.Length == 0)
                return null;

            var bytes = block.BinaryData;

            // Only blocks flagged Compressed go through LZ4; raw blocks are copied as stored.
            if(block.Flags.HasFlag(MeasBlockFlags.Compressed))
                bytes = Compressor.UncompressBinaryLZ4(bytes, 4); //uncompress

            // The array length comes from NumberOfSamples, not from the byte count.
            var floats = new float[block.NumberOfSamples];
            Buffer.BlockCopy(bytes, 0, floats, 0, bytes.Length);

            return floats;
        }
    }
}
