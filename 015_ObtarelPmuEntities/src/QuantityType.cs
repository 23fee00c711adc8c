namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Explicit values keep codes stable when members are added. New quantities go after 23 rather
    /// than reusing a gap.
    /// </summary>
    public enum QuantityType
    {
        Undefined = 0,
        Voltage = 1,
        Current = 2,
        ActivePower = 3,
        ReactivePower = 4,
        MeasuredFrequency = 5,
        BatteryVoltage = 6,
        CpuTemperature = 7,
        /// <summary>
        /// FrameLatencyIncludingOld (9) is a separate code, so both latency variants can be stored
        /// side by side.
        /// </summary>
        FrameLatency = 8,
        FrameLatencyIncludingOld = 9,
        PacketStatusFlags = 10,
        VoltageHarmonic = 11,
        VoltageTHD = 12,
        CurrentHarmonic = 13,
        CurrentTHD = 14,
        MeasuredRocof = 15,
        GpsSyncValid = 16,
        SkippedFrames = 17,
        Impedance = 18,

        DebugDac = 19,
        DebugGps = 20,
        Timestamp = 21,

        LoopImpedancePhaseToEarth = 22,
        LoopImpedancePhaseToPhase = 23,

        // Names used by the other parts.
        U = Voltage,
        V = Voltage,
        Phasor = Voltage,
        I = Current,
        Frequency = MeasuredFrequency,
        Freq = MeasuredFrequency,
        DfDt = MeasuredRocof,
        Rocof = MeasuredRocof,
        RateOfChangeOfFrequency = MeasuredRocof,
        Active = ActivePower,
        Reactive = ReactivePower,
        FrameDelay = FrameLatency,
        GpsStatusValid = GpsSyncValid,
        Power = ActivePower,
        FrameCommDelayRt = FrameLatency,
        None = Undefined,
        ImpedanceValue = Impedance,
    }
}
