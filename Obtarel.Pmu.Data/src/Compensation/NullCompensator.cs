/*
 * Compensator that only reports its clamp setup: ApplyToPhasor leaves every measurement unchanged,
 * and a null setup is accepted as is.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Compensation
{
    internal class NullCompensator : ICompensator
    {
        private readonly IClampSetup _clampSetup;

        public NullCompensator(IClampSetup setup)
        {
            _clampSetup = setup;
        }

        public IClampSetup ClampSetup
        {
            get { return _clampSetup; }
        }

        public void ApplyToPhasor(IMutableMeasurement source)
        {

        }
    }
}
