/*
 * Builds a FourPhaseCompensator for the current phases 0–3 of a measurement. For each phase it
 * picks the clamp of the source phase that the measurement group maps it to. It then scales the
 * setup's native factor by the group's correction scale and wraps a calibrated clamp in a
 * SinglePhaseCompensator. Skipped phases and uncalibrated clamps leave a null slot, which is not
 * processed.
 */
using System;
using System.Linq;
using log4net;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Compensation
{
    public class CompensationFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (CompensationFactory));

        /// <summary>
        /// Used when no setup is passed: four Class03 clamps with empty names.
        /// </summary>
        private static readonly ClampSetup DummySetup =
            new ClampSetup(
                1, Enumerable.Range(0, 4).Select(ph => new Clamp(ClampType.Class03, "", false)));

        /// <summary>
        /// Created once, with the time of type initialization, so its timestamp never updates.
        /// </summary>
        private static readonly MeasurementGroup DummyGroup = new MeasurementGroup(1, DateTime.UtcNow);

        public static ICompensator GetCompensationForClamps(IClampSetup measSetup, MeasurementGroup measGroup)
        {
            measSetup = measSetup ?? DummySetup;
            measGroup = measGroup ?? DummyGroup;

            var allClamps = measSetup.PhaseClamps;
            var processors = new IPhaseCompensator[4];

            // Loop over the source phase specified by used CorrectionFactorGroup
            // If factor group is not specified (e.g., in old Measurement.VectorQuantity),
            // source phase is same as current phase number.
            for (byte currPhase = 0; currPhase <= 3; currPhase++)
            {
                byte? sourcePhase = currPhase;
                if (measGroup.HasCorrectionFactorsOrRewiring)
                {
                    if (measGroup.IsDisconnected(QuantityType.Current, currPhase)) continue;
                    sourcePhase = measGroup.GetSourcePhase(QuantityType.Current, currPhase);
                    if (!sourcePhase.HasValue) continue;
                }

                // With rewiring, phase 1 fed from source 2 uses clamp 2, but its processor still
                // goes in slot 1.
                var usedClamp = allClamps[sourcePhase.Value];
                var nativeScale = measSetup.I1NativeFactor;
                var correctionFactor = measGroup.GetNormalizedFactor(QuantityType.Current, currPhase);
                if (correctionFactor.Scale.HasValue)
                {
                    // The sign of the scale is dropped, so -2 and 2 both double the factor.
                    nativeScale *= Math.Abs(correctionFactor.Scale.Value);
                }
                processors[currPhase] = GetProcessor(usedClamp, nativeScale, currPhase);
            }

            return new FourPhaseCompensator(measSetup, processors);

        }

        private static SinglePhaseCompensator GetProcessor(Clamp clamp, double factor, int phaseNo)
        {
            if (clamp == null || !clamp.IsCalibrated)
            {
                return null;
            }
            return new SinglePhaseCompensator(clamp, factor);
        }
    }
}
