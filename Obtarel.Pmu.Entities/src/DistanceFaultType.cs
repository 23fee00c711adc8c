namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Fault type. Values count on implicitly from NoFault = 0 up to ThreePhase = 4.
    /// </summary>
    public enum DistanceFaultType
    {
        NoFault = 0, //!< No Fault, fallback
        SinglePhase, //!< 1 - A/B/C Phase earth fault
        TwoPhase, //!< 2 - A-B/B-C/C-A Phase fault
        TwoPhaseEarth, //!< 3 - A-B-E/B-C-E/C-A-E Phase earth fault
        ThreePhase, //!< 4 - A-B-C Phase fault

        None = NoFault,
        PhaseToEarth = SinglePhase,
        SinglePhaseGround = SinglePhase,
        PhaseToPhase = TwoPhase,
        PhaseToPhaseEarth = TwoPhaseEarth,
        TwoPhaseGround = TwoPhaseEarth,
        LineLineGround = TwoPhaseEarth,
    }
}
