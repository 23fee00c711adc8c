/*
 * Clamp configuration: a native factor for I1 and indexable phase clamps.
 */
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public interface IClampSetup
    {
        double I1NativeFactor { get; }
        IIndexable<Clamp> PhaseClamps { get; }
    }
}
