using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Compensation
{
    /// <summary>
    /// A clamp setup held in memory: the native I1 factor and one clamp per phase.
    /// </summary>
    public class ClampSetup : IClampSetup
    {
        public double I1NativeFactor { get; private set; }
        public IIndexable<Clamp> PhaseClamps { get; private set; }

        public ClampSetup(double i1NativeFactor, IEnumerable<Clamp> phaseClamps)
        {
            I1NativeFactor = i1NativeFactor;
            PhaseClamps = phaseClamps.AsIndexable();
        }
    }
}
