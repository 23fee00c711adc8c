/*
 * Immutable parsed screen reply: the screen code, format, raw bytes, whether it came from a
 * block-capable reply, and an optional request id and block number. Each instance is stamped with
 * TimeProvider.UtcNow when it is constructed.
 */
using Obtarel.Extensions;
using System;

namespace Obtarel.Pmu.Concentrator.Remote.Messages
{
    public class RawScreenInfo : IRawScreenInfo
    {
        public DateTime TimeRefreshed => _timeRefreshed;
        public ushort ScreenCode => _screenCode;
        public ScreenDataFormat Format => _format;
        public bool DeviceSupportsBlocks => _deviceSupportsBlocks;
        public int? BlockNumber => _blockNumber;
        public int? RequestId => _requestId;

        /// <summary>
        /// The array is stored as it was passed, so later changes made by the caller show through
        /// Data.
        /// </summary>
        public byte[] Data => _data;
        /// <summary>
        /// Width and Height are fixed at 320 by 240, whatever the Format or data length.
        /// </summary>
        public int Width => 320;
        public int Height => 240;

        public RawScreenInfo(ushort screenCode, ScreenDataFormat format, byte[] data, bool supportsBlocks, 
            int? requestId = null, int? blockNo = null)
        {
            _format = format;
            _timeRefreshed = TimeProvider.UtcNow;
            _screenCode = screenCode;
            _data = data;
            _requestId = requestId;
            _blockNumber = blockNo;
            _deviceSupportsBlocks = supportsBlocks;
        }

        /// <summary>
        /// Example: code 5, Uncompressed_320x240, 1200 bytes, counter 2, block 3 prints
        /// RawScreenInfo(code:5, format:Uncompressed_320x240, datalen:1200, counter:2, block:3); a
        /// null counter or block prints as empty.
        /// </summary>
        public override string ToString()
        {
            return $"RawScreenInfo(code:{_screenCode}, format:{_format}, datalen:{_data.Length}, " +
                $"counter:{_requestId}, block:{_blockNumber})";
        }

        private readonly DateTime _timeRefreshed;
        private readonly ushort _screenCode;
        private readonly ScreenDataFormat _format;
        private readonly bool _deviceSupportsBlocks;
        private readonly int? _blockNumber;
        private readonly int? _requestId;
        private readonly byte[] _data;
    }
}
