namespace Obtarel.Pmu.Entities
{
    public partial struct ExtendedPhasorInfo
    {
        /// <summary>
        /// A null latency means the frame carries no latency of its own.
        /// </summary>
        public ExtendedPhasorInfo(bool isDataInvalid, bool isGpsInvalid, float? frameLatency, bool isFreqInvalid)
        {
            IsDataInvalid = isDataInvalid;
            IsGpsInvalid = isGpsInvalid;
            PerFrameLatency = frameLatency.HasValue;
            FrameLatency = frameLatency ?? 0f;
            IsFreqInvalid = isFreqInvalid;
        }
    }
}
