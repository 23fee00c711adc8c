/*
 * Applies one phase processor per current phase to a measurement in place, leaving phases that
 * have a null processor or no current vector as they were.
 */
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Compensation
{
    internal class FourPhaseCompensator : ICompensator
    {
        private readonly IPhaseCompensator[] _phaseProcessors;
        private readonly IClampSetup _clampSetup;

        public FourPhaseCompensator(IClampSetup clampSetup, IPhaseCompensator[] phaseProcessors)
        {
            clampSetup.ThrowIfNull("clampSetup");
            phaseProcessors.ThrowIfNull("phaseProcessors");

            // Slots are indexed by phase number 0–3, so exactly four are required, though any of
            // them may be null.
            if (phaseProcessors.Length != 4)
            {
                throw new System.ArgumentException("Must pass 4 phase processors");
            }

            _clampSetup = clampSetup;
            _phaseProcessors = phaseProcessors;
        }

        public IClampSetup ClampSetup
        {
            get { return _clampSetup; }
        }

        public void ApplyToPhasor(IMutableMeasurement source)
        {
            var vv = new VectorValue();

            for (byte p = 0; p <= 3; p++)
            {
                var currentProc = _phaseProcessors[p];
                if (currentProc != null && source.TryGetVector(QuantityType.Current, p, out vv))
                {
                    vv = currentProc.Process(vv);
                    // The processed value is stored back on the source, so the measurement itself
                    // is changed.
                    source.SetVector(ref vv);
                }

            }
        }
    }
}
