/*
 * Turns a measurement into a complex vector according to a value definition, either one phase's
 * phasor or a symmetrical component (positive, negative or zero sequence) built from phases 1 to
 * 3. Measurement group and setup are fetched through the provider delegates for the definition's
 * PMU at the measurement's timestamp, and only on the paths that need them. Missing or unusable
 * data does not throw: it yields a vector whose real and imaginary parts are NaN. Voltage results
 * can be scaled to per unit by the setup's reference voltage.
 */
using System;
using System.Linq;
using Obtarel.MathExt;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.SimpleProcessing
{
    internal class VectorValueGetter : IVectorValueGetter
    {
        /// <summary>
        /// Unit vectors at 120 and 240 degrees, the a and a² rotation operators of symmetrical
        /// components.
        /// </summary>
        private static readonly VectorValue _a = VectorValue.CreateUnitVector(QuantityType.V, 0, 2 * Math.PI / 3);
        private static readonly VectorValue _aa = VectorValue.CreateUnitVector(QuantityType.V, 0, 4 * Math.PI / 3);

        private readonly MeasurementSetupProvider _measSetupProvider;
        private readonly MeasurementGroupProvider _measGroupProvider;
        private readonly ValueDefinition _definition;
        /// <summary>
        /// Returned for every case where no value can be formed: undefined quantity, a disconnected
        /// input, a missing phasor, a phase-0 phasor on an LL setup, or an unknown vector type.
        /// </summary>
        private readonly Vector _NaN;

        public ValueDefinition ValueDefinition
        {
            get { return _definition; }
        }

        public static IVectorValueGetter CreateFor(ValueDefinition def, MeasurementSetupProvider measSetupProvider,
            MeasurementGroupProvider measGroupProvider)
        {
            return new VectorValueGetter(def, measSetupProvider, measGroupProvider);
        }

        public VectorValueGetter(ValueDefinition definition, MeasurementSetupProvider measSetupProvider,
            MeasurementGroupProvider measGroupProvider)
        {
            definition.ThrowIfNull("definition");
            // Undefined is accepted here, but GetValue then answers NaN for every measurement.
            if (definition.Quantity != QuantityType.Undefined && definition.Quantity != QuantityType.V &&
                definition.Quantity != QuantityType.I) {
                throw new InvalidOperationException("Unsupported quantity type: " + definition.Quantity);
            }

            _definition = definition;
            _measSetupProvider = measSetupProvider;
            _measGroupProvider = measGroupProvider;
            _NaN = new Vector(double.NaN, double.NaN);
        }

        public Vector GetValue(IMeasurement measurement)
        {
            QuantityType qtype = _definition.Quantity;
            if (qtype == QuantityType.Undefined) {
                return _NaN;
            }

            MeasurementGroup measGroup = null;
            MeasurementSetup measSetup = null;
            Vector valVect;

            if (_definition.VectorType == AnalysisVectorType.Single) {
                measGroup = measGroup ?? _measGroupProvider.Invoke(_definition.PmuId, measurement.Timestamp);
                // The group is asked whether this quantity and phase are disconnected before any
                // phasor is read.
                if (measGroup.IsDisconnected(_definition.Quantity, _definition.PhaseNumber)) {
                    return _NaN;
                }

                // When no phasor matches, FirstOrDefault yields the default VectorValue, which the
                // next check recognizes by its Undefined quantity.
                VectorValue singleVal =
                    measurement.Vectors.FirstOrDefault(
                        v => v.Quantity == _definition.Quantity && v.PhaseNumber == _definition.PhaseNumber);
                if (singleVal.Quantity == QuantityType.Undefined) {
                    return _NaN;
                }

                // A phase-0 phasor is not used when the setup's connection type is LL.
                if (singleVal.PhaseNumber == 0) {
                    measSetup = measSetup ?? _measSetupProvider.Invoke(_definition.PmuId, measurement.Timestamp);
                    if (measSetup.ConnectionType == ConnectionType.LL) {
                        return _NaN;
                    }
                }

                valVect = ToVector(singleVal);
            } else {
                VectorValue[] vectBinding = GetVectors(measurement, qtype);
                if (vectBinding == null) {
                    return _NaN;
                }

                switch (_definition.VectorType) {
                    // For a balanced set L1 = 1∠0°, L2 = 1∠-120°, L3 = 1∠120°, a·L2 and a²·L3 both
                    // rotate to 1∠0°, so the positive sequence is 3/3 = 1∠0°, while the negative
                    // and zero sequences sum to 0.
                    case AnalysisVectorType.Positive:
                        // L1 + A*L2 + AA*L3
                        valVect = ToVector((vectBinding[1] + _a*vectBinding[2] + _aa*vectBinding[3])/3);
                        break;
                    case AnalysisVectorType.Negative:
                        // L1 + AA*L2 + A*L3
                        valVect = ToVector((vectBinding[1] + _aa*vectBinding[2] + _a*vectBinding[3])/3);
                        break;
                    case AnalysisVectorType.Zero:
                        valVect = ToVector((vectBinding[1] + vectBinding[2] + vectBinding[3])/3);
                        break;
                    default:
                        return _NaN;
                }
            }

            // Per-unit scaling applies to voltage only; current is returned as measured.
            if (qtype == QuantityType.V && _definition.PerUnitVoltage) {
                measSetup = measSetup ?? _measSetupProvider.Invoke(_definition.PmuId, measurement.Timestamp);
                // A missing setup, or a reference below 1, falls back to 230, so 220 V comes out
                // as about 0.957 per unit.
                double refV = measSetup != null ? measSetup.ReferenceVoltage : 230;
                if (refV < 1) {
                    refV = 230; // Ako je nazivni napon u setup-u 'nevalidan'.
                }

                valVect /= refV;
            }

            return valVect;
        }

        /// <summary>
        /// Copies the real and imaginary parts into a Vector of doubles.
        /// </summary>
        private Vector ToVector(VectorValue vect)
        {
            // imam garant da se ovde nece roundovati ; da idu doubles.
            return new Vector(vect.Real, vect.Imag);
        }

        /// <summary>
        /// Places each phasor of the quantity in the slot matching its phase number, so a later
        /// phasor with the same phase replaces an earlier one. Phase-0 phasors land in the ignored
        /// slot. Null is returned unless phases 1, 2 and 3 are all present, which the sequence
        /// formulas require.
        /// </summary>
        private VectorValue[] GetVectors(IMeasurement measurement, QuantityType qType)
        {
            VectorValue[] vectBindings = new VectorValue[4]; // [0] is ignored.
            var vectors = measurement.Vectors.Where(v => v.Quantity == qType);

            foreach (VectorValue vect in vectors) {
                vectBindings[(int)vect.PhaseNumber] = vect;
            }

            if (vectBindings[1].Quantity == QuantityType.Undefined || vectBindings[2].Quantity == QuantityType.Undefined
                || vectBindings[3].Quantity == QuantityType.Undefined) {
                return null;
            } else {
                return vectBindings;
            }
        }

        public override string ToString()
        {
            return string.Format("VectorValueGetter({0})", ValueDefinition);
        }
    }
}
