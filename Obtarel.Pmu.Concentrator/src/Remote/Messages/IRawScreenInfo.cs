/*
 * Raw screen data as received: the bytes, their format, the optional block number and request id,
 * the code, the timestamp and the size.
 */
using System;

namespace Obtarel.Pmu.Concentrator.Remote.Messages
{
    public interface IRawScreenInfo
    {
        byte[] Data { get; }
        ScreenDataFormat Format { get; }
        bool DeviceSupportsBlocks { get; }
        int? BlockNumber { get; }
        int? RequestId { get; }
        ushort ScreenCode { get; }
        DateTime TimeRefreshed { get; }
        int Width { get; }
        int Height { get; }
    }

    /// <summary>
    /// Tells whether a message holds only a screen number, a whole uncompressed image, or blocks.
    /// </summary>
    public enum ScreenDataFormat
    {
        CurrentScreenNumberOnly,
        Uncompressed_320x240,
        Uncompressed_320x240_300B_block
    }
}
