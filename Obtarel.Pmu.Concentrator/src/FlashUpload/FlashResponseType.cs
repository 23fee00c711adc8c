/*
 * Replies a device can give during a flash upload: readiness, per-page and CRC results, finalize
 * outcomes, and error causes.
 */
using Obtarel.Collections;
using Obtarel.Conversion;

namespace Obtarel.Pmu.Concentrator.FlashUpload
{
    public enum FlashResponseType
    {
        Unknown,
        ReadyToReceive,
        ReadyToReceiveXmc,
        R2WaitingEraseRequest,
        PageReceiveSuccess,
        PageReceiveError,
        CrcCheckOk,
        CrcCheckError,
        FinalizeSuccess,
        FinalizeError,

        /// <summary>
        /// The FwError_ members form a separate group of error causes, apart from the page, CRC and
        /// finalize results above.
        /// </summary>
        FwError_Unknown,
        FwError_StartedByDiffSource,
        FwError_PageProgedNewDataDiff,
        FwError_PageProgrammedCrc,
        FwError_UnexpectedSequence,
        FwError_DeviceRefusedProgramming,
    }
}
