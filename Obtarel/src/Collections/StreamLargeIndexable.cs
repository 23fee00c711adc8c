/*
 * Exposes a seekable stream as 64-bit-indexed bytes by reading fixed-size blocks into an
 * AccessCache keyed by block number. With readAhead 0, the indexer loads blocks itself. Otherwise
 * a background thread, woken through an AutoResetEvent each time the indexer moves to another
 * block, loads that block and the next readAhead blocks while the indexer spins until its block
 * appears. The latest block is also kept in _currentBlock, so reads within one block skip the
 * cache. Dispose only stops the thread, and the stream stays open for its caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Obtarel.Collections
{
    public class StreamLargeIndexable : ILargeIndexable<byte>, IDisposable
    {
        private readonly int _maxItemsInCache;
        private readonly int _blockSize;
        private readonly int _readAhead;

        private AccessCache<int, byte[]> _diskCache;
        private int _currentBlockIdx = -1;
        private byte[] _currentBlock;
        private readonly Stream _inputStream;
        private readonly AutoResetEvent _signalLoadingThreadToContinue;
        private readonly Thread _asyncLoadingThread;
        private volatile bool _shouldRunAsyncLoadingLoop;

        public StreamLargeIndexable(Stream input, int blockSize, int cacheSize, int readAhead = 2)
        {
            _inputStream = input;
            _maxItemsInCache = cacheSize;
            _blockSize = blockSize;
            _readAhead = readAhead;

            // The cache is grown when it cannot hold the read-ahead window. For example, cacheSize
            // 1 with readAhead 2 becomes 3, which is room for the current block plus two more.
            if (_maxItemsInCache <= _readAhead)
                _maxItemsInCache = _readAhead + 1;

            if (_readAhead > 0)
            {
                _signalLoadingThreadToContinue = new AutoResetEvent(false);
                _shouldRunAsyncLoadingLoop = true;
                _asyncLoadingThread = new Thread(BackgroundBlocksLoading) {IsBackground = true};
                _asyncLoadingThread.Start();
            }
            
            // The cache is created after the thread starts, which works because the thread only
            // touches it after the indexer sets the event.
            _diskCache = new AccessCache<int, byte[]>(_maxItemsInCache);
        }

        /// <summary>
        /// _currentBlockIdx is read once, so a concurrent move by the indexer does not shift the
        /// range mid-pass. With current 4 and readAhead 2, the thread loads blocks 4, 5 and 6 and
        /// stops early at a short block, meaning the end of the stream. Since the event
        /// auto-resets, several Set calls made before the thread wakes produce a single pass.
        /// </summary>
        private void BackgroundBlocksLoading()
        {
            while (_shouldRunAsyncLoadingLoop)
            {
                _signalLoadingThreadToContinue.WaitOne();
                if (!_shouldRunAsyncLoadingLoop)
                    return;
                
                var current = _currentBlockIdx;
                if (0 <= current)
                {
                    for (int i = current; i <= current + _readAhead; i++)
                    {
                        var block = LoadBlock(_blockSize, i);
                        if (block.Length < _blockSize)
                            break;
                    }
                }
            }
        }

        public byte this[long index]
        {
            get
            {
                int blockSize = _blockSize;
                // Splits the index into a block number and a position within the block. For
                // example, with blockSize 4096, index 10000 is block 2, byte 1808.
                var blockOfIndex = (int)(index / blockSize);
                if (_currentBlockIdx != blockOfIndex)
                {
                    _currentBlockIdx = blockOfIndex;
                    if (_readAhead == 0)
                    {
                        _currentBlock = LoadBlock(blockSize, blockOfIndex);
                    }
                    else
                    {
                        _signalLoadingThreadToContinue.Set();
                        // Waits by yielding the time slice until the background thread has put the
                        // block in the cache.
                        while (!_diskCache.TryGetValue(_currentBlockIdx, out _currentBlock))
                            Thread.Sleep(0);
                    }
                }
                
                var indexInBlock = (int)(index % blockSize);
                return _currentBlock[indexInBlock];
            }
        }

        /// <summary>
        /// GetOrCreate runs the loader only on a cache miss. A block starting at or past the end of
        /// the stream is returned empty. A seek happens only when Position differs from the block
        /// start, so blocks read in sequence avoid seeking. The final block is trimmed to the bytes
        /// that remain: a 10,000-byte stream with blockSize 4096 gives block 2 a length of 1808.
        /// </summary>
        private byte[] LoadBlock(int blockSize, int blockIdx)
        {
            return _diskCache.GetOrCreate(blockIdx, i =>
            {
                var start = (long)i * blockSize;
                if (start >= _inputStream.Length)
                    return new byte[0];
                    
                if (_inputStream.Position != start)
                    _inputStream.Seek(start, SeekOrigin.Begin);

                if (_inputStream.Length - _inputStream.Position < blockSize)
                    blockSize = (int) (_inputStream.Length - _inputStream.Position);

                var block = new byte[blockSize];
                _inputStream.Read(block, 0, blockSize);
                return block;
            });
        }

        /// <summary>
        /// This reads the stream's current length on every call.
        /// </summary>
        public long Length => _inputStream.Length;

        public IEnumerator<byte> GetEnumerator() => new LargeIndexableEnumerator<byte>(this);
        IEnumerator IEnumerable.GetEnumerator() => new LargeIndexableEnumerator<byte>(this);
        public void Dispose() => Dispose(true);

        /// <summary>
        /// With no background thread there is nothing to stop. Otherwise the flag is cleared before
        /// Set so that the woken thread sees it and returns, and Join waits for that to happen
        /// before the event is disposed.
        /// </summary>
        private void Dispose(bool managed)
        {
            if (managed)
            {
                if (_asyncLoadingThread == null)
                    return;
                
                if (_asyncLoadingThread.IsAlive)
                {
                    _shouldRunAsyncLoadingLoop = false;
                    _signalLoadingThreadToContinue.Set();
                    _asyncLoadingThread.Join();
                    _signalLoadingThreadToContinue.Dispose();
                }
            }
        }        
    }
}
