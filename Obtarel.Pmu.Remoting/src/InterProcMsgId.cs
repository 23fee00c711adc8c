namespace Obtarel.Pmu.Remoting
{
    /// <summary>
    /// Protobuf sub-type ids of the user commands that name theirs here instead of as a number.
    /// </summary>
    public static class InterProcMsgId
    {
        public const int StartFlashUpload = 24;
        public const int StartMeasurementGroupCommand = 25;
        public const int CreateMultipleWaveformRequests = 30;
    }
}
