/*
 * Flash upload modes numbered 0 to 6. Stopped, Waiting, EraseInProgress, RequestingCrcCheck and
 * WaitingFinalizeConfirmation reuse those values.
 */
namespace Obtarel.Pmu.Entities
{
    public enum FlashUploadMode
    {
        Idle = 0,
        InitialStartRequest = 1,
        R2RequestingFlashErase = 2,
        SendingPages = 3,
        FinalCrcCheck = 4,
        Finalizing = 5,
        Finished = 6,
        Stopped = Idle,
        Waiting = InitialStartRequest,
        EraseInProgress = R2RequestingFlashErase,
        RequestingCrcCheck = FinalCrcCheck,
        WaitingFinalizeConfirmation = Finalizing,
    }
}
