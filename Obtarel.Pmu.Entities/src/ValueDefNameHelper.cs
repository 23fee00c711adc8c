/*
 * Converts a ValueDefinition into a short lower-case channel name and parses such names back into
 * definitions. A name is built from tokens in a fixed order: a quantity letter, then a phase digit
 * or a symmetric-component or total token, then a property token, an impedance loop token and a
 * processing suffix. A few quantities get a fixed whole name instead. The parser reads the same
 * tokens, stripping the suffix before testing the property ending, and yields at most one
 * definition. The mapping is not exactly one-to-one: SkippedFrames and FrameLatency both become
 * "commdelayrt", which parses back as FrameLatency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities
{
    public class ValueDefNameHelper
    {
        /// <summary>
        /// Returns early with a fixed name for scalar quantities and inertia channels; otherwise it
        /// concatenates tokens. For example, Voltage with Phase vector type, PhaseNumber 1,
        /// Magnitude, Actual processing and no parent gives "u1mag".
        /// </summary>
        public static string GetChannelNameFromDefinition(ValueDefinition valDef)
        {
            var quantity = valDef.Quantity;

            switch (quantity)
            {
                case QuantityType.MeasuredFrequency:
                    return "f";
                case QuantityType.BatteryVoltage:
                    return "batt";
                case QuantityType.CpuTemperature:
                    return "temp";
                case QuantityType.FrameLatencyIncludingOld:
                    return "commdelay";
                case QuantityType.MeasuredRocof:
                    return "rocof";
                case QuantityType.FrameLatency:
                case QuantityType.SkippedFrames:
                    return "commdelayrt";
                case QuantityType.GpsSyncValid:
                    return "sync";
                case QuantityType.DebugDac:
                    return "dbgdac";
                case QuantityType.DebugGps:
                    return "dbggps";
            }

            // Inertia names encode both the power processing and the parent's processing. Inertia
            // gives "h1" with an Acceleration parent and "h2" otherwise, including when there is
            // no parent.
            if (quantity == QuantityType.ActivePower && valDef.Processing == AnalysisProcessing.Inertia)
            {
                if (valDef.ParentValue == null || valDef.ParentValue.Processing != AnalysisProcessing.Acceleration)
                {
                    return "h2";
                }
                return "h1";
            }

            // InertiaAlternative follows the same rule, giving "h3" and "h4".
            if (quantity == QuantityType.ActivePower && valDef.Processing == AnalysisProcessing.InertiaAlternative)
            {
                if (valDef.ParentValue == null || valDef.ParentValue.Processing != AnalysisProcessing.Acceleration)
                {
                    return "h4";
                }
                return "h3";
            }


            // Quantities not listed below, such as Undefined, add no leading letter, so the name
            // starts with the vector token.
            var bld = new StringBuilder();

            switch (quantity)
            {
                case QuantityType.Voltage:
                    bld.Append('u');
                    break;
                case QuantityType.Current:
                    bld.Append('i');
                    break;
                case QuantityType.ActivePower:
                    bld.Append('p');
                    break;
                case QuantityType.ReactivePower:
                    bld.Append('q');
                    break;
                case QuantityType.Impedance:
                case QuantityType.LoopImpedancePhaseToEarth:
                case QuantityType.LoopImpedancePhaseToPhase:
                    bld.Append('z');
                    break;
            }

            switch (valDef.VectorType)
            {
                case AnalysisVectorType.Phase:
                    // Appends the phase number as decimal digits, so phase 2 adds "2". The parser
                    // reads only a single digit after the quantity letter.
                    bld.Append(valDef.PhaseNumber);
                    break;
                case AnalysisVectorType.PosSym:
                    bld.Append("possym");
                    break;
                case AnalysisVectorType.NegSym:
                    bld.Append("negsym");
                    break;
                case AnalysisVectorType.ZeroSym:
                    bld.Append("zerosym");
                    break;
                case AnalysisVectorType.Total:
                    bld.Append("tot");
                    break;
            }

            // Property tokens are written only for voltage and current; power and impedance names
            // carry no property part.
            if (quantity == QuantityType.Voltage || quantity == QuantityType.Current)
            {
                switch (valDef.Property)
                {
                    case AnalysisProperty.Magnitude:
                        bld.Append("mag");
                        break;
                    case AnalysisProperty.Angle:
                        // The angle token also encodes the processing, which the parser reads back
                        // from the same ending. RateOfChange gives "omega", and any processing
                        // without its own token gives "ang".
                        if (valDef.Processing == AnalysisProcessing.RateOfChange)
                        {
                            bld.Append("omega");
                        }
                        else if (valDef.Processing == AnalysisProcessing.Acceleration)
                        {
                            bld.Append("alpha");
                        }
                        else if (valDef.Processing == AnalysisProcessing.AccelerationBessel)
                        {
                            bld.Append("alphafilter");
                        }
                        else if (valDef.Processing == AnalysisProcessing.ZeroOffset)
                        {
                            bld.Append("zoff");
                        }
                        else
                        {
                            bld.Append("ang");
                        }
                        break;
                    case AnalysisProperty.Real:
                        bld.Append("real");
                        break;
                    case AnalysisProperty.Imaginary:
                        bld.Append("imgn");
                        break;
                    case AnalysisProperty.Frequency:
                        // A Frequency property drops everything built so far and returns "f",
                        // which the parser maps to MeasuredFrequency.
                        return "f";
                }
            }

            // Loop impedances share the "z" letter with Impedance, so this token tells them apart.
            // The parser removes it again before testing the property endings.
            if (quantity == QuantityType.LoopImpedancePhaseToEarth)
            {
                bld.Append("lppe");
            }
            else if (quantity == QuantityType.LoopImpedancePhaseToPhase)
            {
                bld.Append("lppp");
            }


            // Only one suffix is written. The vector and scalar operations and DcBlock take
            // precedence over "_rel", so a value with both a parent and VectorAdd ends in "_vadd"
            // only. "_abs" marks a voltage angle without a parent: a PosSym voltage angle with
            // Actual processing gives "upossymang_abs".
            if (valDef.Processing == AnalysisProcessing.VectorAdd)
            {
                bld.Append("_vadd");
            }
            else if (valDef.Processing == AnalysisProcessing.VectorSubtract)
            {
                bld.Append("_vsub");
            }
            else if (valDef.Processing == AnalysisProcessing.VectorMean)
            {
                bld.Append("_vmean");
            }
            else if (valDef.Processing == AnalysisProcessing.ScalarAdd)
            {
                bld.Append("_sadd");
            }
            else if (valDef.Processing == AnalysisProcessing.DcBlock)
            {
                // This suffix has no leading underscore, matching the parser's EndsWith("dcblk")
                // test.
                bld.Append("dcblk");
            }
            else if (valDef.ParentValue != null)
            {
                bld.Append("_rel");
            }
            else if (quantity == QuantityType.Voltage && valDef.Property == AnalysisProperty.Angle)
            {
                bld.Append("_abs");
            }

            // Appended after any suffix. An active power total with RateOfChange and no parent
            // gives "ptotdiff", which the parser maps back to RateOfChange.
            if (quantity == QuantityType.ActivePower && valDef.Processing == AnalysisProcessing.RateOfChange)
            {
                bld.Append("diff");
            }

            return bld.ToString();
        }

        /// <summary>
        /// Yields nothing for an empty or unrecognised name, and a single definition otherwise.
        /// perUnit marks voltage magnitudes as per-unit, and voltageAngleIsRelative gives voltage
        /// angles a parent value unless the name ends in "_abs".
        /// </summary>
        public static IEnumerable<ValueDefinition> GetDefinitionsFromChannelName(string name, bool perUnit, bool voltageAngleIsRelative)
        {
            if (name.IsNullOrEmpty() || name.Length < 1)
            {
                yield break;
            }

            // Lower-cases the name so that upper-case input matches the same tokens the naming
            // method writes.
            name = name.ToLower();

            var quantity = QuantityType.Undefined;

            // Two-character names of "h" plus a digit are inertia channels, and digits other than
            // 1 to 4 yield nothing. For example, "h3" gives a total active power with
            // InertiaAlternative processing whose parent is a positive-sequence voltage angle with
            // Acceleration processing.
            if (name.StartsWith("h") && name.Length == 2 && Obtarel.Extensions.CharExtensions.IsDigit(name[1]))
            {
                AnalysisProcessing powerProc;
                AnalysisProcessing voltageProc;
                switch (name[1])
                {
                    case '1':
                        powerProc = AnalysisProcessing.Inertia;
                        voltageProc = AnalysisProcessing.Acceleration;
                        break;
                    case '2':
                        powerProc = AnalysisProcessing.Inertia;
                        voltageProc = AnalysisProcessing.AccelerationBessel;
                        break;
                    case '3':
                        powerProc = AnalysisProcessing.InertiaAlternative;
                        voltageProc = AnalysisProcessing.Acceleration;
                        break;
                    case '4':
                        powerProc = AnalysisProcessing.InertiaAlternative;
                        voltageProc = AnalysisProcessing.AccelerationBessel;
                        break;
                    default:
                        yield break;
                }
                
                yield return new ValueDefinition
                {
                    Quantity = QuantityType.ActivePower,
                    Property = AnalysisProperty.Undefined,
                    VectorType = AnalysisVectorType.Total,
                    Processing = powerProc,
                    ParentValue = new ValueDefinition
                    {
                        Quantity = QuantityType.Voltage,
                        Property = AnalysisProperty.Angle,
                        VectorType = AnalysisVectorType.PosSym,
                        Processing = voltageProc
                    }
                };

                yield break;
            }


            // The first character picks the quantity. Any name starting with "f" is taken as
            // measured frequency, whatever follows it.
            var c = name[0];
            switch (c)
            {
                case 'f':
                    yield return new ValueDefinition {Quantity = QuantityType.MeasuredFrequency};
                    yield break;
                case 'u':
                    quantity = QuantityType.Voltage;
                    break;
                case 'i':
                    quantity = QuantityType.Current;
                    break;
                case 'p':
                    quantity = QuantityType.ActivePower;
                    break;
                case 'q':
                    quantity = QuantityType.ReactivePower;
                    break;
                case 'z':
                    quantity = QuantityType.Impedance;
                    break;
                default:
                    // Names with any other first letter must equal one of these whole names
                    // exactly; every other name yields nothing.
                    switch (name)
                    {
                        case "batt":
                            yield return new ValueDefinition {Quantity = QuantityType.BatteryVoltage};
                            yield break;
                        case "temp":
                            yield return new ValueDefinition {Quantity = QuantityType.CpuTemperature};
                            yield break;
                        case "dbgdac":
                            yield return new ValueDefinition { Quantity = QuantityType.DebugDac };
                            yield break;
                        case "dbggps":
                            yield return new ValueDefinition { Quantity = QuantityType.DebugGps };
                            yield break;
                        case "commdelay":
                            yield return new ValueDefinition { Quantity = QuantityType.FrameLatencyIncludingOld };
                            yield break;
                        case "rocof": 
                            yield return new ValueDefinition { Quantity = QuantityType.MeasuredRocof };
                            yield break;
                        case "commdelayrt":
                            yield return new ValueDefinition { Quantity = QuantityType.FrameLatency };
                            yield break;
                        case "sync":
                            yield return new ValueDefinition { Quantity = QuantityType.GpsSyncValid };
                            yield break;
                    }
                    yield break;
            }

            var phase = 0;
            // Only the single character after the quantity letter is read as the phase. "u12mag"
            // gives phase 1, and a name without a digit there keeps phase 0.
            if (name.Length > 1 && Char.IsDigit(name[1]))
            {
                phase = name[1] - '0';
            }

            // The vector type defaults to Phase. The symmetric tokens are tested before "tot", and
            // the first match wins.
            var vectorType = AnalysisVectorType.Phase;
            if (name.Contains("possym"))
            {
                vectorType = AnalysisVectorType.PosSym;
            }
            else if (name.Contains("negsym"))
            {
                vectorType = AnalysisVectorType.NegSym;
            }
            else if (name.Contains("zerosym"))
            {
                vectorType = AnalysisVectorType.ZeroSym;
            }
            else if (name.Contains("tot"))
            {
                vectorType = AnalysisVectorType.Total;
            }

            var processing = AnalysisProcessing.Actual;
            var isRelative = false;
            var isAbsolute = false;
            // The suffix is stripped before the property and processing endings are tested, so
            // "u1omega_rel" is seen as ending in "omega". Replace removes every occurrence of the
            // token, not only the trailing one. Each operation suffix also marks the value as
            // relative, so it gets a parent below.
            if (name.EndsWith("_rel"))
            {
                isRelative = true;
                name = name.Replace("_rel", "");
            }
            else if (name.EndsWith("_abs"))
            {
                isAbsolute = true;
                name = name.Replace("_abs", "");
            }
            else if (name.EndsWith("_vadd"))
            {
                isRelative = true;
                processing = AnalysisProcessing.VectorAdd;
                name = name.Replace("_vadd", "");
            }
            else if (name.EndsWith("_vsub"))
            {
                isRelative = true;
                processing = AnalysisProcessing.VectorSubtract;
                name = name.Replace("_vsub", "");
            }
            else if (name.EndsWith("_vmean"))
            {
                isRelative = true;
                processing = AnalysisProcessing.VectorMean;
                name = name.Replace("_vmean", "");
            }
            else if (name.EndsWith("_sadd"))
            {
                isRelative = true;
                processing = AnalysisProcessing.ScalarAdd;
                name = name.Replace("_sadd", "");
            }
            else if (name.EndsWith("dcblk"))
            {
                isRelative = true;
                processing = AnalysisProcessing.DcBlock;
                name = name.Replace("dcblk", "");
            }
            
            // Turns a generic impedance into a loop impedance when the loop token is present. For
            // example, "z1lppe" gives LoopImpedancePhaseToEarth on phase 1.
            if (quantity == QuantityType.Impedance)
            {
                if (name.Contains("lppe"))
                {
                    quantity = QuantityType.LoopImpedancePhaseToEarth;
                    name = name.Replace("lppe", "");
                }
                else if (name.Contains("lppp"))
                {
                    quantity = QuantityType.LoopImpedancePhaseToPhase;
                    name = name.Replace("lppp", "");
                }
            }

            var property = AnalysisProperty.Undefined;
            // The property comes from the ending left after stripping. "alphafilter" needs its own
            // test because it does not end in "alpha".
            if (name.EndsWith("mag"))
            {
                property = AnalysisProperty.Magnitude;
            }
            else if (name.EndsWith("ang")
                     || name.EndsWith("omega")
                     || name.EndsWith("alpha")
                     || name.EndsWith("alphafilter")
                     || name.EndsWith("zoff"))
            {
                property = AnalysisProperty.Angle;
                // With voltageAngleIsRelative set, every voltage angle is made relative, even
                // without a "_rel" suffix.
                if (quantity == QuantityType.Voltage & voltageAngleIsRelative)
                {
                    isRelative = true;
                }
            }
            else if (name.EndsWith("real"))
            {
                property = AnalysisProperty.Real;
            }
            else if (name.EndsWith("imgn"))
            {
                property = AnalysisProperty.Imaginary;
            }

            // These endings override any processing set by a suffix. "diff" is the ending the
            // naming method writes for active power rate of change.
            if (name.EndsWith("omega") || name.EndsWith("diff"))
            {
                processing = AnalysisProcessing.RateOfChange;
            }
            else if (name.EndsWith("alpha"))
            {
                processing = AnalysisProcessing.Acceleration;
            }
            else if (name.EndsWith("alphafilter"))
            {
                processing = AnalysisProcessing.AccelerationBessel;
            }
            else if (name.EndsWith("zoff"))
            {
                processing = AnalysisProcessing.ZeroOffset;
            }

            // Per-unit applies only to voltage magnitudes, so perUnit has no effect on any other
            // channel.
            var pu = quantity == QuantityType.Voltage && property == AnalysisProperty.Magnitude && perUnit;

            var valDef = new ValueDefinition
            {
                Quantity = quantity,
                PhaseNumber = (byte) phase,
                Property = property,
                VectorType = vectorType,
                Processing = processing,
                PerUnitVoltage = pu
            };
            // An "_abs" suffix wins over voltageAngleIsRelative. The parent comes from
            // valDef.Clone() with its Processing reset to Actual. For example, "u1mag_vadd" gives
            // a VectorAdd value whose parent is the phase-1 voltage magnitude with Actual
            // processing.
            if (isRelative && !isAbsolute)
            {
                valDef.ParentValue = valDef.Clone();
                valDef.ParentValue.Processing = AnalysisProcessing.Actual;
            }

            yield return valDef;
            yield break;
        }
    }
}
