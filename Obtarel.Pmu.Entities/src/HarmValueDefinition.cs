/*
 * Describes one harmonic measurement value and builds its dotted identifying text. A harmonic
 * number is added on top of the base value definition's fields, and it takes part in equality and
 * hashing. The Change methods work on a clone and change one field there, so the instance they are
 * called on keeps its values. GetValueDefinitionInfo writes the PMU id, quantity, harmonic number,
 * phase, property, vector type and processing into one dotted string.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using Obtarel.Collections;
using Obtarel.Core.Entities;
using StringBuilderPooledObject = Obtarel.Collections.PooledObject<System.Text.StringBuilder>;

namespace Obtarel.Pmu.Entities {
	[DataContract]
	public class HarmValueDefinition : ValueDefinition, IEquatable<HarmValueDefinition> {
		[DataMember]
		public int HarmonicNumber { get; set; }

		public HarmValueDefinition() {
			;
		}

		/// <summary>
		/// A definition built this way is always a phase vector, actual processing and magnitude;
		/// only the quantity, phase and harmonic number vary.
		/// </summary>
		public HarmValueDefinition(QuantityType q, int phase, int harm) {
			Quantity = q;
			PhaseNumber = phase;
			HarmonicNumber = harm;
			VectorType = AnalysisVectorType.Phase;
			Processing = AnalysisProcessing.Actual;
			Property = AnalysisProperty.Magnitude;
		}

		public bool Equals(HarmValueDefinition other) {
			if(other == null)
				return false;
			// The cheap harmonic number test runs first, so the base comparison runs only when the
			// numbers match.
			return this.HarmonicNumber == other.HarmonicNumber && base.Equals(other);
		}

		public override bool Equals(object obj) {
			return Equals(obj as HarmValueDefinition);
		}

		public override int GetHashCode() {
			// Hash example: a base hash of 10 with harmonic 5 gives 10 * 91 + 5 = 915.
			return base.GetHashCode() * 91 + HarmonicNumber;
		}

		public HarmValueDefinition ChangePmuId(int newPmuId) {
			HarmValueDefinition newDef = Clone();
			newDef.PmuId = newPmuId;
			return newDef;
		}

		public HarmValueDefinition ChangeHarmNo(int newHarmNo) {
			HarmValueDefinition newDef = Clone();
			newDef.HarmonicNumber = newHarmNo;
			return newDef;
		}

		public HarmValueDefinition Clone() {
			HarmValueDefinition clone = this.ShallowCopy();
			// Id is reset to 0 so the copy does not carry the source's Id.
			clone.Id = 0;
			return clone;
		}

		public override string GetValueDefinitionInfo() {
			// Example: PMU 3, a harmonic quantity, harmonic 5 and phase 1 give "#3.Q5.1.P.V.R",
			// where Q, P, V and R are the texts of the Get...Info helpers.
			using(StringBuilderPooledObject pooled = StringBuilderPool.GetPooledObject("ValueDefinition.GetValueDefinitionInfo", 128)) {
				StringBuilder sb = pooled.Object;
				sb.Append('#').Append(PmuId);
				sb.Append('.').Append(ValueDefinition.GetQuantityInfo(Quantity));

				if(Quantity.IsQuantityHarmonic()) {
					// The harmonic number follows the quantity text directly, with no dot, and is
					// left out for non-harmonic quantities.
					sb.Append(HarmonicNumber);
				}

				sb.Append('.').Append(PhaseNumber);
				sb.Append('.').Append(ValueDefinition.GetPropertyInfo(Property));
				sb.Append('.').Append(ValueDefinition.GetVectorTypeInfo(VectorType));
				sb.Append('.').Append(ValueDefinition.GetProcessingTypeInfo(Processing));
				return sb.ToString();
			}
		}
	}
}
