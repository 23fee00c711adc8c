/*
 * Wiring type stored in a byte; every alias equals either FourWire (0) or ThreeWire (1).
 */
namespace Obtarel.Pmu.Entities
{
    public enum ConnectionType : byte
    {
        FourWire = 0,
        ThreeWire = 1,
        Wye = FourWire, LineToLineYConnection = ThreeWire,
        Delta = ThreeWire, LL = ThreeWire,
        WYE = FourWire,
        DELTA = ThreeWire,
    }
}
