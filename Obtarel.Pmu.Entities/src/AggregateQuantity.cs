/*
 * Describes one analysis value (quantity, phase component, property, processing, phase number, and
 * an optional reference PMU with its own quantity and processing) and converts it between two
 * other forms: a ValueDefinition, whose per-unit voltage flag comes from IBasicGeneratorSettings,
 * and a packed 64-bit code. FromCode restores what ToCode wrote, and -1 is kept for invalid data.
 * FromValueDefinition stores a reference quantity and processing only when they differ from the
 * value's own, which is the same test ToCode applies before writing them, so a redundant reference
 * is dropped by either path.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using JetBrains.Annotations;
using ProtoBuf;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Encapsulates type, modification, phase and so on for specific analysis aspects. Does not depend on any settings for interpretation of values.
    /// </summary>
    [PublicAPI, Immutable(since: "0.0", reason: "We want value type semantic"), ProtoContract, Serializable]
    public struct AggregateQuantity
    {
        /// <summary>
        /// No valid data available
        /// </summary>
        [ProtoMember(1)]
        public bool InvalidData { get; set; }
        /// <summary>
        /// Quantity of this vector, voltage etc
        /// </summary>
        [ProtoMember(2)]
        public QuantityType Quantity { get; set; }
        /// <summary>
        /// Phase component of this quantity
        /// </summary>
        [ProtoMember(3)]
        public AnalysisVectorType VectorType { get; set; }
        /// <summary>
        /// magnitude or angle for vector
        /// </summary>
        [ProtoMember(4)]
        public AnalysisProperty Property { get; set; }
        /// <summary>
        /// Processing used to obtain this value
        /// </summary>
        [ProtoMember(5)]
        public AnalysisProcessing Processing { get; set; }
        /// <summary>
        /// specife phase no, if multi-phase vector
        /// </summary>
        [ProtoMember(6)]
        public byte PhaseNo { get; set; }
        /// <summary>
        /// If not zero, then this value is not derived from values of the selected pmu, but instead from values from that pmu
        /// </summary>
        [ProtoMember(7)]
        public int RefPmu { get; set; }

        /// <summary>
        /// Quantity from RefPmu that is used as source of derived Quantity
        /// </summary>
        [ProtoMember(8)]
        public QuantityType RefQuantity { get; set; }

        /// <summary>
        /// Processing used for RefQuantity
        /// </summary>
        [ProtoMember(9)]
        public AnalysisProcessing RefProcessing { get; set; }


        public ValueDefinition ToValueDefinition(IBasicGeneratorSettings settings, int pmuId = 0)
        {
            // PerUnitVoltage is true only when the settings ask for per-unit voltage, the property
            // is Magnitude and the quantity is voltage-like; a voltage angle or a current keeps
            // its own unit.
            var result = new ValueDefinition
            {
                Quantity = Quantity,
                VectorType = VectorType,
                Property = Property,
                PhaseNumber = PhaseNo,
                Processing = Processing,
                PmuId = pmuId,
                PerUnitVoltage = settings.IsVoltagePerUnit && Property == AnalysisProperty.Magnitude && IsLikeVoltage(Quantity)
            };

            // A non-zero RefPmu means the value comes from another PMU: ParentValue is built from
            // this definition through ChangePmuId(RefPmu) and uses Actual processing unless a
            // reference quantity overrides it.
            if ( RefPmu != default(int) )
            {
                result.ParentValue = result.ChangePmuId(RefPmu);
                result.ParentValue.Processing = AnalysisProcessing.Actual;

                // When a reference quantity is given, the parent takes RefQuantity and
                // RefProcessing in place of this value's quantity and Actual.
                if ( RefQuantity != default(QuantityType) )
                {
                    result.ParentValue.Quantity = RefQuantity;
                    result.ParentValue.Processing = RefProcessing;

                    // Inertia processing fed by an acceleration reference makes the parent the
                    // positive-sequence angle, whatever vector type and property this value has.
                    if ( result.Processing == AnalysisProcessing.Inertia || result.Processing == AnalysisProcessing.InertiaAlternative )
                    {
                        if ( RefProcessing == AnalysisProcessing.Acceleration || RefProcessing == AnalysisProcessing.AccelerationBessel )
                        {
                            result.ParentValue.Property = AnalysisProperty.Angle;
                            result.ParentValue.VectorType = AnalysisVectorType.PosSym;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Compares the quantity with Voltage after ToNonHarmonic, so any quantity that
        /// ToNonHarmonic maps to Voltage counts.
        /// </summary>
        public static bool IsLikeVoltage(QuantityType x) => x.ToNonHarmonic() == QuantityType.Voltage;

        /// <summary>
        /// The PMU id of valdef itself is not copied; refpmu is kept only when valdef has a
        /// ParentValue, otherwise RefPmu stays 0, which means the value is not derived.
        /// </summary>
        public static AggregateQuantity FromValueDefinition([NotNull] ValueDefinition valdef, int refpmu = 0)
        {
            // PhaseNumber is cast to byte, and ToCode later keeps only its low 3 bits.
            var ag = new AggregateQuantity
            {
                Quantity = valdef.Quantity,
                VectorType = valdef.VectorType,
                Property = valdef.Property,
                PhaseNo = (byte) valdef.PhaseNumber,
                RefPmu = valdef.ParentValue != null ? refpmu : default(int),
                Processing = valdef.Processing,
            };
            
            if ( valdef.ParentValue != null )
            {
                // The reference is recorded only if the parent differs in quantity or processing;
                // a parent with the same quantity and processing leaves both at default, the same
                // case in which ToCode writes no reference byte.
                if ( valdef.ParentValue.Quantity != valdef.Quantity || valdef.ParentValue.Processing != valdef.Processing )
                {
                    ag.RefProcessing = valdef.ParentValue.Processing;
                    ag.RefQuantity = valdef.ParentValue.Quantity;
                }
            }

            return ag;
        }

        /// <summary>
        /// Packs the fields from high bits to low: bit 48 holds bit 3 of Processing, bits 43-47
        /// Quantity, 39-42 VectorType, 35-38 Property, 32-34 PhaseNo, 16-31 RefPmu, 13-15 the low 3
        /// bits of Processing, and 0-7 the reference byte; bits 8-12 stay zero. Each field is
        /// masked first, so a wider value loses its high bits.
        /// </summary>
        public long ToCode()
        {
            // -1 cannot clash with a packed code, whose highest set bit is at most 48, so a packed
            // code is never negative.
            if ( InvalidData )
                return -1;

            long q = ((int) Quantity) & 0x1f;
            long v = ((int) VectorType) & 0xf;
            long p = ((int) Property) & 0xf;
            long fno = ((int) PhaseNo) & 0x7;
            // RefPmu keeps 16 bits; for example RefPmu 5 becomes 5 << 16 = 327680 in the code.
            long refpmu = ((int) RefPmu) & 0xffff;
            // Processing is split in two: Processing 9 (binary 1001) gives pro 1 and t 1, and
            // FromCode rebuilds (1 << 3) | 1 = 9.
            long pro = ((int) Processing) & 0x7;
            long t = (((int) Processing) & 0x8) >> 3;

            long refcode = 0;

            // The reference byte holds RefQuantity in the high nibble and RefProcessing in the low
            // one, both cut to 4 bits. For example RefQuantity 3 and RefProcessing 2 give (3 << 4)
            // | 2 = 50. The byte stays zero when there is no reference quantity or when it equals
            // this value's quantity and processing.
            if ( RefQuantity != default(QuantityType))
            {
                if (RefQuantity != Quantity || RefProcessing != Processing)
                {
                    long refq = ((int)RefQuantity) & 0xf;
                    long refp = ((int)RefProcessing) & 0xf;
                    refcode = (refq << 4) | refp;
                }
            }

            return (t << 48) | (q << 43) | (v << 39) | (p << 35) | (fno << 32) | (refpmu << 16) | (pro << 13) | refcode;
        }

        /// <summary>
        /// Reverses ToCode field by field with the same shifts and masks; InvalidData is set only
        /// for exactly -1.
        /// </summary>
        public static AggregateQuantity FromCode(long code)
        {
            if ( code == -1 )
                return new AggregateQuantity { InvalidData = true};
            
            long t = (code >> 48) & 0x1;
            long q = (code >> 43) & 0x1f;
            long v = (code >> 39) & 0xf;
            long p = (code >> 35) & 0xf;
            long pno = (code >> 32) & 0x7;
            long pmu = (code >> 16) & 0xffff;
            long ptype = (code >> 13) & 0x7;
            long refcode = code & 0xff;

            var result = new AggregateQuantity
            {
                Quantity = (QuantityType) q,
                VectorType = (AnalysisVectorType) v,
                Property = (AnalysisProperty) p,
                PhaseNo = (byte) pno,
                RefPmu = (int) pmu,
                Processing = (AnalysisProcessing) ((t << 3) | ptype)
            };

            // A zero reference byte leaves RefQuantity and RefProcessing at default, which matches
            // both cases in which ToCode omits them.
            if ( refcode != 0 )
            {
                result.RefQuantity = (QuantityType) ((refcode >> 4) & 0xf);
                result.RefProcessing = (AnalysisProcessing) (refcode & 0xf);
            }

            return result;
        }

        public override string ToString()
        {
            return
                $"AggrQty:Q:{Quantity},V:{VectorType},P:{Property},Ph:{PhaseNo},Proc:{Processing},Ref:{RefPmu},RefQ:{RefQuantity},RefP:{RefProcessing}";
        }

        /// <summary>
        /// The code is built through a ValueDefinition, so refPmu reaches it only if that
        /// definition has a ParentValue; a null refPmu becomes 0.
        /// </summary>
        internal static long GetCode(QuantityType voltage, AnalysisVectorType phase, AnalysisProperty magnitude, int phaseNo, int? refPmu = null)
        {
            var valdef = new ValueDefinition(voltage, phase, magnitude, phaseNo);
            var aggrQty = FromValueDefinition(valdef, refPmu ?? default(int));
            return aggrQty.ToCode();
        }
    }
}
