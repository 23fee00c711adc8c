/*
 * Identifies one measured value by quantity, vector type, analysis property and phase number, and
 * gives it value equality so it can be used as a dictionary or set key. The four properties are
 * serialized as protobuf-net fields 1 to 4 through their DataMember orders, and the ProtoInclude
 * lets a ValueDefinition be serialized as this base type. From copies the same four fields out of
 * a ValueDefinition, and ToString builds a readable name from them.
 */
using System;
using System.Runtime.Serialization;
using ProtoBuf;

namespace Obtarel.Pmu.Entities
{
	[DataContract]
	[ProtoInclude(100, typeof(ValueDefinition))]
    public class SimpleValueDefinition : IEquatable<SimpleValueDefinition>
    {
        [DataMember(Order = 1)]
        public QuantityType Quantity { get; set; }

        [DataMember(Order = 2)]
        public AnalysisVectorType VectorType { get; set; }

        [DataMember(Order = 3)]
        public AnalysisProperty Property { get; set; }

        /// <summary>
        /// Which phase does this value refer to.
        /// </summary>
        [DataMember(Order = 4)]
        public int PhaseNumber { get; set; }

        #region set

        public SimpleValueDefinition()
        {
        }

        public SimpleValueDefinition(
            QuantityType quantity, AnalysisVectorType vector, AnalysisProperty property, int phaseNo)
        {
            Quantity = quantity;
            VectorType = vector;
            Property = property;
            PhaseNumber = phaseNo;
        }

        #endregion

        public bool Equals(SimpleValueDefinition other)
        {
            if (other == null)
                return false;
            if (this == other)
                return true;

            // Compares all four fields, so two separately built instances with the same quantity,
            // vector type, property and phase are equal.
            return Quantity.Equals(other.Quantity) && Property.Equals(other.Property) &&
                VectorType.Equals(other.VectorType) && PhaseNumber.Equals(other.PhaseNumber);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SimpleValueDefinition);
        }

        public override int GetHashCode()
        {
            // http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-overriding-gethashcode/263416#263416
            unchecked
            {
                // Folds in the same four fields that Equals compares, so equal instances always
                // hash alike. Unchecked lets the multiplications wrap instead of throwing when
                // overflow checking is on.
                int result = 5001539;
                result = (result * 31) + Quantity.GetHashCode();
                result = (result * 57) + Property.GetHashCode();
                result = (result * 57) + VectorType.GetHashCode();
                result = (result * 31) + PhaseNumber;
                return result;
            }
        }

        public static bool IsLikeVoltage(QuantityType x)
        {
            return x.ToNonHarmonic() == QuantityType.Voltage;
        }

        public override string ToString()
        {
            // Phase vectors are named by their phase number and all other vector types by the
            // vector type. For example, Voltage with Phase and phase 2 gives Voltage_L2_ followed
            // by the property, while a non-phase vector leaves out the phase number.
            if (VectorType == AnalysisVectorType.Phase)
                return string.Format("{0}_L{1}_{2}", Quantity, PhaseNumber, Property);
            else
                return string.Format("{0}_{1}_{2}", Quantity, VectorType, Property);
        }

        public static SimpleValueDefinition From(ValueDefinition valueDef)
        {
            return new SimpleValueDefinition
            {
                Quantity = valueDef.Quantity,
                PhaseNumber = valueDef.PhaseNumber,
                Property = valueDef.Property,
                VectorType = valueDef.VectorType,
            };
        }
    }
}
