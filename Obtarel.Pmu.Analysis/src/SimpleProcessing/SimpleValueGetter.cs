/*
 * Converts one measurement into a single double for the value definition the getter was built
 * with. That value can be a phasor's magnitude, angle, real or imaginary part (per phase or as a
 * symmetrical component), an impedance, an active or reactive power, or a scalar read straight
 * from the measurement. Group and setup data are fetched lazily through provider delegates keyed
 * by PmuId and timestamp. They are passed by ref between GetValue and the helpers, so each call
 * usually fetches them at most once. An instance keeps state between calls: the last angle, used
 * for unwrapping, and two reused phase arrays. Missing or rejected data yields NaN.
 */
using System;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.SimpleProcessing
{
    public class SimpleValueGetter : ISimpleValueGetter
    {
        /// <summary>
        /// Unit phasors at 120° and 240°, the a and a² operators of the symmetrical-component
        /// transform. The Voltage quantity is only a tag.
        /// </summary>
        static readonly VectorValue _a = VectorValue.CreateUnitVector(QuantityType.Voltage, 0, Math.PI * 2 / 3);
        static readonly VectorValue _aa = VectorValue.CreateUnitVector(QuantityType.Voltage, 0, Math.PI * 4 / 3);

        readonly SimpleValueGetterOptions _options;

        readonly MeasurementSetupProvider _measSetupProvider;
        readonly MeasurementGroupProvider _measGroupProvider;
        readonly ValueDefinition _definition;
        public ValueDefinition ValueDefinition => _definition;

        public static ISimpleValueGetter CreateFor(ValueDefinition def, MeasurementSetupProvider measSetupProvider, MeasurementGroupProvider measGroupProvider, SimpleValueGetterOptions options = null)
        {
            return new SimpleValueGetter(def, measSetupProvider, measGroupProvider, options);
        }
        /// <summary>
        /// Instance field initialisers run before the constructor body, so this default is ready
        /// when the options argument is null; angle unwrapping is therefore on by default.
        /// </summary>
        readonly SimpleValueGetterOptions DefaultOptions = new SimpleValueGetterOptions
        {
            UnwrapAngles = true
        };
        public class SimpleValueGetterOptions
        {
            public bool UnwrapAngles { get; set; }
        }
        public SimpleValueGetter(ValueDefinition definition, MeasurementSetupProvider measSetupProvider, MeasurementGroupProvider measGroupProvider, SimpleValueGetterOptions options = null)
        {
            // The definition is required; the provider delegates are stored without a check and
            // are only invoked when a branch needs group or setup data.
            ObjectExt.ThrowIfNull(definition, nameof(definition));
            _definition = definition;

            _measSetupProvider = measSetupProvider;
            _measGroupProvider = measGroupProvider;

            _options = options ?? DefaultOptions;
        }

        /// <summary>
        /// Stays NaN until the first angle is produced. After that it holds the last returned angle
        /// across calls, so angles are unwrapped relative to the previous measurement processed by
        /// this instance.
        /// </summary>
        double _previousAngle = double.NaN;

        /// <summary>
        /// measurementGroup and measurementSetup start null and are filled by whichever helper
        /// first needs them, then reused for the rest of this call.
        /// </summary>
        public double GetValue(IMeasurement measurement)
        {
            var qType = _definition.Quantity;
            MeasurementGroup measurementGroup = null;
            MeasurementSetup measurementSetup = null;

            switch (qType)
            {
                case QuantityType.Voltage:
                case QuantityType.Current:
                    {
                        var mValue = GetVectorForDefinition(measurement, ref measurementGroup, ref measurementSetup);

                        // A disconnected, absent or unsupported vector ends every Voltage and
                        // Current property as NaN.
                        if (!mValue.HasValue) return double.NaN;

                        if (_definition.Property == AnalysisProperty.Magnitude)
                        {
                            // Per-unit magnitude divides by the setup's ReferenceVoltage. It falls
                            // back to 230 when there is no setup or the value is under 1. Example:
                            // an amplitude of 245 over a reference of 230 gives about 1.065.
                            if (qType == QuantityType.Voltage && _definition.PerUnitVoltage)
                            {
                                //mora se pronaci teorijska reference ovdje
                                measurementSetup = measurementSetup ?? _measSetupProvider(_definition.PmuId, measurement.Timestamp);
                                var refvolt = measurementSetup?.ReferenceVoltage ?? 230;
                                if (refvolt < 1)
                                    refvolt = 230;

                                return mValue.Value.Amplitude / refvolt;
                            }
                            else
                            {
                                return mValue.Value.Amplitude;
                            }
                        }

                        if (_definition.Property == AnalysisProperty.Angle)
                        {
                            double ret = double.NaN;
                            // The default threshold is 1e-5. For phase or positive-sequence
                            // voltage with a setup, it becomes 5% of ReferenceVoltage (230 gives
                            // 11.5). At or below the threshold the result is NaN and
                            // _previousAngle is left unchanged.
                            float threshold = 0.00001f;
                            if (_definition.Quantity == QuantityType.Voltage && _definition.VectorType != AnalysisVectorType.Neg2 && _definition.VectorType != AnalysisVectorType.Zero0)
                            {
                                // This lookup goes into a local, not into measurementSetup, so it
                                // is repeated on every angle call.
                                var refvolt = _measSetupProvider(_definition.PmuId, measurement.Timestamp);
                                if (refvolt != null)
                                    threshold = (float)refvolt.ReferenceVoltage * 0.05f;
                            }
                            if (mValue.Value.Amplitude > threshold)
                            {
                                ret = mValue.Value.Angle * (180.0 / Math.PI);

                                if (_options.UnwrapAngles)
                                {
                                    var prevAngle = _previousAngle;
                                    if (!double.IsNaN(prevAngle))
                                    {
                                        // The new angle is passed to UnwrapAngle together with the
                                        // previous output, and the result becomes the new
                                        // reference on the next line.
                                        ret = PhasorCalculator.UnwrapAngle(prevAngle, ret);
                                    }
                                    else
                                    {
                                        ret = PhasorCalculator.NormalizeAngle(ret);
                                    }
                                    _previousAngle = ret;
                                }
                                else
                                {
                                    ret = PhasorCalculator.NormalizeAngle(ret);
                                }
                            }
                            return ret;
                        }

                        if (_definition.Property == AnalysisProperty.Real)
                            return mValue.Value.Real;
                        if (_definition.Property == AnalysisProperty.Imaginary)
                            return mValue.Value.Imag;

                        return double.NaN;
                    }

                case QuantityType.ImpedanceValue:
                    {
                        VectorValue? u, i;

                        // Phase impedance pairs voltage and current of the same phase. Otherwise
                        // both quantities go through the symmetrical-component path, with the
                        // component taken from the definition.
                        if (_definition.VectorType == AnalysisVectorType.Phase)
                        {
                            u = GetPhaseVector(measurement, ref measurementGroup, ref measurementSetup, QuantityType.Voltage, _definition.PhaseNumber);
                            i = GetPhaseVector(measurement, ref measurementGroup, ref measurementSetup, QuantityType.Current, _definition.PhaseNumber);
                        }
                        else
                        {
                            u = GetVectorForDefinition(measurement, ref measurementGroup, ref measurementSetup, QuantityType.Voltage);

                            i = GetVectorForDefinition(measurement, ref measurementGroup, ref measurementSetup, QuantityType.Current);
                        }

                        if (!u.HasValue || !i.HasValue) return double.NaN;

                        MagicConstants.Hardkodirano("Threshold struje za impedanciju 5A");
                        // Currents under 5 make the ratio NaN instead of dividing by a small
                        // amplitude.
                        if (i.Value.Amplitude < 5f) return double.NaN;

                        if (_definition.Property == AnalysisProperty.Magnitude)
                            return u.Value.Amplitude / i.Value.Amplitude;

                        if (_definition.Property == AnalysisProperty.Angle)
                        {
                            var diff = (double)u.Value.Angle - i.Value.Angle;
                            MagicConstants.Hardkodirano("Impedancija - strujni kanal izvrnut");
                            return PhasorCalculator.NormalizeAngle((diff + Math.PI) * (180.0 / Math.PI));
                        }

                        // Real and imaginary parts are taken with the same 180° turn applied to the
                        // angle output.
                        var phasor = VectorValue.CreateFromMagAngle(QuantityType.ImpedanceValue, 0, u.Value.Amplitude / i.Value.Amplitude, u.Value.Angle - i.Value.Angle + (float)Math.PI);

                        if (_definition.Property == AnalysisProperty.Real)
                            return phasor.Real;
                        if (_definition.Property == AnalysisProperty.Imaginary)
                            return phasor.Imag;

                        return double.NaN;
                    }

                case QuantityType.ActivePower:
                case QuantityType.ReactivePower:
                    {
                        VectorValue? u, i;
                        float angle;
                        double reactiveMultiplier;

                        // Per-phase power is |U|·|I|·cos φ for active and sin φ for reactive.
                        // Example: 230 V, 10 A and φ = 30° give about 1992 W.
                        if (_definition.VectorType == AnalysisVectorType.Phase)
                        {
                            u = GetPhaseVector(measurement, ref measurementGroup, ref measurementSetup, QuantityType.Voltage, _definition.PhaseNumber);
                            if (!u.HasValue) return double.NaN;

                            i = GetPhaseVector(measurement, ref measurementGroup, ref measurementSetup, QuantityType.Current, _definition.PhaseNumber);
                            if (!i.HasValue) return double.NaN;

                            angle = u.Value.Angle - i.Value.Angle;
                            reactiveMultiplier = _definition.Quantity == QuantityType.ActivePower ? Math.Cos(angle) : Math.Sin(angle);
                            return u.Value.Amplitude * i.Value.Amplitude * reactiveMultiplier;
                        }

                        // The three-phase path needs all of phases 1–3. uvec and ivec are separate
                        // reused arrays because the quantities differ.
                        var uvec = GetVectors(measurement, QuantityType.Voltage);
                        if (uvec == null) return double.NaN;

                        var ivec = GetVectors(measurement, QuantityType.Current);
                        if (ivec == null) return double.NaN;

                        measurementSetup = measurementSetup ?? _measSetupProvider(_definition.PmuId, measurement.Timestamp);
                        // A Delta setup uses the two-wattmeter form built from phase slots 1–3.
                        // Any other connection sums the three per-phase products. If the provider
                        // returns null, NaN is returned.
                        if (measurementSetup == null) return double.NaN;
                        // In the Delta branch, P1 is U1 with I1, and P2 is the negated U2 with I3.
                        // Active power is their sum. Reactive power also uses U3 with I1 and with
                        // I3, combined as (2(P3−P4)+P2−P1)/√3.
                        if (measurementSetup.ConnectionType == ConnectionType.Delta) //SimpleMethod
                        {
                            var P1 = GetPhaseActivePower(uvec[1], ivec[1]);
                            var P2 = -GetPhaseActivePower(uvec[2], ivec[3]);

                            if (_definition.Quantity == QuantityType.ActivePower)
                                return P1 + P2;

                            var P3 = -GetPhaseActivePower(uvec[3], ivec[1]);
                            var P4 = GetPhaseActivePower(uvec[3], ivec[3]);

                            return 1 / Math.Sqrt(3) * (2d * (P3 - P4) + P2 - P1);
                        }
                        else //FullMethod
                        {
                            // Sums |U|·|I|·cos or sin of the angle difference over phases 1, 2 and
                            // 3.
                            var R = 0.0;
                            for (int n = 1; n <= 3; n++)
                            {
                                VectorValue au = uvec[n], ai = ivec[n];
                                var phase = au.Angle - ai.Angle;

                                reactiveMultiplier = _definition.Quantity == QuantityType.ActivePower ? Math.Cos(phase) : Math.Sin(phase);
                                var phaseP = au.Amplitude * ai.Amplitude * reactiveMultiplier;

                                R += phaseP;
                            }
                            return R;
                        }
                    }

                case QuantityType.Frequency:
                    var freq = measurement.Scalars.FirstOrDefault(s => s.Quantity == qType);
                    // A Quantity of None marks the lookup as having found no scalar for this
                    // quantity.
                    if (freq.Quantity != QuantityType.None)
                        return freq.Value;
                    return double.NaN;

                case QuantityType.DfDtNecisto:
                    var dfdt = measurement.Scalars.FirstOrDefault(s => s.Quantity == qType);
                    if (dfdt.Quantity != QuantityType.None)
                        return dfdt.Value * 0.001;
                    return double.NaN;

                case QuantityType.InclinationX:
                    var dfdt2 = measurement.Scalars.FirstOrDefault(s => s.Quantity == qType);
                    if (dfdt2.Quantity != QuantityType.None)
                        return dfdt2.Value * 0.01;
                    return double.NaN;

                case QuantityType.DataFlowStatus:
                    // Depends only on the timestamp flag: 1 when valid, 0 otherwise, and never
                    // NaN.
                    if (!measurement.IsTimestampValid)
                        return 0d;
                    return 1d;

                default:
                    {
                        var sv = measurement.Scalars.FirstOrDefault(s => s.Quantity == qType);

                        if (sv.Quantity != QuantityType.None)
                            return sv.Value;

                        //nema dalje - skalara nema direktno u mjerenju
                        return double.NaN;
                    }
            }
        }

        /// <summary>
        /// Phase lookup with an explicit quantity and phase. IsDisconnected is called on the group
        /// without a null check, so the group provider must return a group.
        /// </summary>
        private VectorValue? GetPhaseVector(IMeasurement measurement, ref MeasurementGroup group, ref MeasurementSetup setup, QuantityType qtype, int phase)
        {
            group = group ?? _measGroupProvider(_definition.PmuId, measurement.Timestamp);
            if (group.IsDisconnected(qtype, phase))
                return null;

            var v = measurement.Vectors.FirstOrDefault(vv => vv.Quantity == qtype && vv.PhaseNumber == phase);

            if (v.Quantity == QuantityType.None)
                return null;

            // Phase number 0 is rejected on Delta setups. When there is no setup it is returned as
            // is.
            if (v.PhaseNumber == 0)
            {
                setup = setup ?? _measSetupProvider(_definition.PmuId, measurement.Timestamp);
                if (setup?.ConnectionType == ConnectionType.Delta)
                    return null;
            }

            return v;
        }

        /// <summary>
        /// Unset arguments default to the definition's quantity, vector type and phase. The
        /// component chosen in the switch below always comes from the definition's VectorType, so
        /// vectType only decides between the phase path and the component path.
        /// </summary>
        private VectorValue? GetVectorForDefinition(IMeasurement measurement, ref MeasurementGroup group, ref MeasurementSetup setup, QuantityType? quantity = null, AnalysisVectorType? vectType = null, int? phaseNo = null)
        {
            var qType = quantity ?? _definition.Quantity;
            var vtype = vectType ?? _definition.VectorType;
            int phase = phaseNo ?? _definition.PhaseNumber;

            if (vtype == AnalysisVectorType.Phase)
            {
                group = group ?? _measGroupProvider(_definition.PmuId, measurement.Timestamp);
                if (group.IsDisconnected(qType, phase))
                    return null;

                //teorijski, mjerenje moze sadrzavati PN od 0-3
                var v = measurement.Vectors.FirstOrDefault(vv => vv.Quantity == qType && vv.PhaseNumber == phase);

                if (v.Quantity == QuantityType.None)
                    return null;

                if (v.PhaseNumber == 0)
                {
                    setup = setup ?? _measSetupProvider(_definition.PmuId, measurement.Timestamp);
                    if (setup?.ConnectionType == ConnectionType.Delta)
                        return null;
                }

                return v;
            }

            var sym = GetVectors(measurement, qType);
            if (sym == null) return null;

            switch (_definition.VectorType)
            {
                case AnalysisVectorType.Pos1:
                    // For a balanced set 1∠0°, 1∠−120°, 1∠120°, each term rotates to 1∠0°.
                    // Positive sequence is therefore 1∠0°, while negative and zero sequence are
                    // both 0.
                    return (sym[1] + _a * sym[2] + _aa * sym[3]) / 3;
                case AnalysisVectorType.Neg2:
                    return (sym[1] + _aa * sym[2] + _a * sym[3]) / 3;
                case AnalysisVectorType.Zero0:
                    return (sym[1] + sym[2] + sym[3]) / 3;
            }

            // Any other vector type yields null, which GetValue turns into NaN.
            return null;
        }

        /// <summary>
        /// The same cos-based product as the per-phase active power in GetValue, used by the Delta
        /// branch even when computing reactive power.
        /// </summary>
        private double GetPhaseActivePower(VectorValue u, VectorValue i)
        {
            var angle = u.Angle - i.Angle;

            return u.Amplitude * i.Amplitude * Math.Cos(angle);
        }

        /// <summary>
        /// Slots are indexed by phase number 0–3. They are reused across calls, so each GetVectors
        /// call for the same quantity overwrites the previous result on this instance.
        /// </summary>
        readonly VectorValue[] _voltVectors = new VectorValue[4];
        readonly VectorValue[] _currVectors = new VectorValue[4];

        private VectorValue[] GetVectors(IMeasurement measurement, QuantityType qType)
        {
            // Quantities other than voltage and current get a fresh array.
            var ret = qType == QuantityType.Voltage ? _voltVectors : qType == QuantityType.Current ? _currVectors : new VectorValue[4];
            Array.Clear(ret, 0, ret.Length);

            foreach (var v in measurement.Vectors.Where(v => v.Quantity == qType))
            {
                // A PhaseNumber outside 0–3 throws IndexOutOfRangeException. When a phase appears
                // twice, the later vector wins.
                ret[v.PhaseNumber] = v;
            }

            // Phases 1–3 are all required, while slot 0 is optional.
            if (ret[1].Quantity == QuantityType.None || ret[2].Quantity == QuantityType.None || ret[3].Quantity == QuantityType.None)
                return null;

            return ret;
        }

       

        /// <summary>
        /// Shows the definition this getter evaluates.
        /// </summary>
        public override string ToString()
        {
            return $"SimpleValueGetter({ValueDefinition})";
        }
    }
}
