/*
 * Upload parameters: block size in bytes, page size in blocks, target regions, and whether data
 * must be sent as ASCII.
 */
using System.Collections.Generic;
using Obtarel.Conversion;

namespace Obtarel.Pmu.Concentrator.FlashUpload
{
    public interface IFlashUploadSettings
    {
        ushort BlockSizeInBytes { get; }
        IEnumerable<FlashUploadRegion> Regions { get; }
        bool MustSendAsciiData { get; }
        ushort PageSizeInBlocks { get; }
    }
}
