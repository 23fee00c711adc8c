/*
 * Settings a loader reads: whether to load the core boot, the firmware file and its flash data,
 * and the internal and external address ranges.
 */
using Obtarel.Flash;
using Obtarel.Collections;
using System;

namespace Obtarel.FirmwareUpload
{
    public interface ILoaderSettings
    {
        bool LoadCoreBoot { get; }
        string FwFileName { get; }

        IFlashData GetFwFlashData();
        Range<uint> InternalRange { get; }
        Range<uint> ExternalRange { get; }
    }
}
