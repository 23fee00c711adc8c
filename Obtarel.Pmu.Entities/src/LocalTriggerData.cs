/*
 * Holds six local trigger limits for one PMU and converts them to and from LocalTrigger lists.
 * SetTriggers reads a list or setup into the fields, and ToTriggerList writes them back out in a
 * fixed order of trigger types 1 to 6. Both directions apply the same rule: a trigger whose low
 * and high limits are both zero is never reported as enabled. The outgoing limits are clamped to
 * the short range. Equality, ToString and TriggersEqual all work on the list from ToTriggerList,
 * so they see the clamped limits and the zero-limit rule, not the raw fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Entities {
	[DataContract]
	public class LocalTriggerData : IEquatable<LocalTriggerData> {

		// Trig 1 is the trigger type 'Frequency OffsetFrom Nominal Frequency'
		// Trig 2 is the trigger type 'Frequency OffsetFrom LP'
		// Trig 3 is the trigger type 'Voltage OffsetFrom Nominal V'
		// Trig 4 is the trigger type 'Voltage OffsetFrom LP'
		// Trig 5 is the trigger type 'V Neg-Sym OffsetFrom Nominal V'
		// Trig 6 is the trigger type 'V Neg-Sym OffsetFrom LP'

		/// <summary>
		/// The primary key of the local trigger data table.
		/// </summary>
		[DataMember]
		public virtual long Id { get; protected set; }

		[DataMember]
		public virtual int PmuId { get; set; }

		/// <summary>
		/// Holds ticks; the setup constructor fills it from TimeProvider.UtcNow.Ticks.
		/// </summary>
		[DataMember]
		public virtual long LastModifiedDate { get; set; }

		[DataMember]
		public virtual string LastModifiedBy { get; set; }

		/// <summary>
		/// LimitN fields belong to trigger type N in the list above: an enabled flag plus low and
		/// high limits.
		/// </summary>
		[DataMember]
		public virtual bool Limit1Enabled { get; set; }
		[DataMember]
		public virtual int Limit1Lo { get; set; }
		[DataMember]
		public virtual int Limit1Hi { get; set; }

		[DataMember]
		public virtual bool Limit2Enabled { get; set; }
		[DataMember]
		public virtual int Limit2Lo { get; set; }
		[DataMember]
		public virtual int Limit2Hi { get; set; }

		[DataMember]
		public virtual bool Limit3Enabled { get; set; }
		[DataMember]
		public virtual int Limit3Lo { get; set; }
		[DataMember]
		public virtual int Limit3Hi { get; set; }

		[DataMember]
		public virtual bool Limit4Enabled { get; set; }
		[DataMember]
		public virtual int Limit4Lo { get; set; }
		[DataMember]
		public virtual int Limit4Hi { get; set; }

		[DataMember]
		public virtual bool Limit5Enabled { get; set; }
		[DataMember]
		public virtual int Limit5Lo { get; set; }
		[DataMember]
		public virtual int Limit5Hi { get; set; }

		[DataMember]
		public virtual bool Limit6Enabled { get; set; }
		[DataMember]
		public virtual int Limit6Lo { get; set; }
		[DataMember]
		public virtual int Limit6Hi { get; set; }

		public LocalTriggerData() {
			;
		}

		/// <summary>
		/// All enabled flags stay false. Types 1 to 4 get limits -1 to 1 and types 5 and 6 get 0 to
		/// 1. Id and LastModifiedDate remain 0.
		/// </summary>
		public static LocalTriggerData CreateDefault(int pmuId) {
			return new LocalTriggerData {PmuId = pmuId, Limit1Hi = 1, Limit1Lo = -1, Limit2Hi = 1, Limit2Lo = -1, Limit3Hi = 1, Limit3Lo = -1, Limit4Hi = 1, Limit4Lo = -1, Limit5Hi = 1, Limit5Lo = 0, Limit6Hi = 1, Limit6Lo = 0};
		}

		public LocalTriggerData(LocalTriggerSetup setup) : this() {
			this.PmuId = setup.PmuId;
			// Stamps the time when the object is built from a setup, and clears LastModifiedBy.
			this.LastModifiedDate = TimeProvider.UtcNow.Ticks;
			this.LastModifiedBy = null;

			this.SetTriggers(setup);
		}

		public virtual void SetTriggers(LocalTriggerSetup setup) {
			this.SetTriggers(setup.Triggers);
		}

		/// <summary>
		/// Each type gets its own field setters. A type missing from the list leaves its fields as
		/// they were, so a partial list updates only the limits it contains.
		/// </summary>
		public virtual void SetTriggers(IEnumerable<LocalTrigger> triggers) {
			this.SetTrigger(triggers, LocalTriggerType.FrequencyOffsetFromNominal, en => this.Limit1Enabled = en, lo => this.Limit1Lo = lo, hi => this.Limit1Hi = hi);
			this.SetTrigger(triggers, LocalTriggerType.FrequencyOffsetFromLP, en => this.Limit2Enabled = en, lo => this.Limit2Lo = lo, hi => this.Limit2Hi = hi);
			this.SetTrigger(triggers, LocalTriggerType.VoltageOffsetFromNominal, en => this.Limit3Enabled = en, lo => this.Limit3Lo = lo, hi => this.Limit3Hi = hi);
			this.SetTrigger(triggers, LocalTriggerType.VoltageOffsetFromLP, en => this.Limit4Enabled = en, lo => this.Limit4Lo = lo, hi => this.Limit4Hi = hi);
			this.SetTrigger(triggers, LocalTriggerType.VoltageNegSymOffsetFromNominal, en => this.Limit5Enabled = en, lo => this.Limit5Lo = lo, hi => this.Limit5Hi = hi);
			this.SetTrigger(triggers, LocalTriggerType.VoltageNegSymOffsetFromLP, en => this.Limit6Enabled = en, lo => this.Limit6Lo = lo, hi => this.Limit6Hi = hi);
		}

		/// <summary>
		/// The list always has six entries in the order 1 to 6; TriggersEqual matches entries by
		/// index and depends on this order.
		/// </summary>
		public virtual List<LocalTrigger> ToTriggerList() {
			return new List<LocalTrigger> {
				new LocalTrigger {
					Type = LocalTriggerType.FrequencyOffsetFromNominal,
					HighLimit = TrimToShort(this.Limit1Hi),
					LowLimit = TrimToShort(this.Limit1Lo),
					Enabled = this.Limit1Enabled && AreLimitsNonZero(this.Limit1Lo, this.Limit1Hi)
				},
				new LocalTrigger {
					Type = LocalTriggerType.FrequencyOffsetFromLP,
					HighLimit = TrimToShort(this.Limit2Hi),
					LowLimit = TrimToShort(this.Limit2Lo),
					Enabled = this.Limit2Enabled && AreLimitsNonZero(this.Limit2Lo, this.Limit2Hi)
				},
				new LocalTrigger {
					Type = LocalTriggerType.VoltageOffsetFromNominal,
					HighLimit = TrimToShort(this.Limit3Hi),
					LowLimit = TrimToShort(this.Limit3Lo),
					Enabled = this.Limit3Enabled && AreLimitsNonZero(this.Limit3Lo, this.Limit3Hi)
				},
				new LocalTrigger {
					Type = LocalTriggerType.VoltageOffsetFromLP,
					HighLimit = TrimToShort(this.Limit4Hi),
					LowLimit = TrimToShort(this.Limit4Lo),
					Enabled = this.Limit4Enabled && AreLimitsNonZero(this.Limit4Lo, this.Limit4Hi)
				},
				new LocalTrigger {
					Type = LocalTriggerType.VoltageNegSymOffsetFromNominal,
					HighLimit = TrimToShort(this.Limit5Hi),
					LowLimit = TrimToShort(this.Limit5Lo),
					Enabled = this.Limit5Enabled && AreLimitsNonZero(this.Limit5Lo, this.Limit5Hi)
				},
				new LocalTrigger {
					Type = LocalTriggerType.VoltageNegSymOffsetFromLP,
					HighLimit = TrimToShort(this.Limit6Hi),
					LowLimit = TrimToShort(this.Limit6Lo),
					Enabled = this.Limit6Enabled && AreLimitsNonZero(this.Limit6Lo, this.Limit6Hi)
				}
			};
		}

		/// <summary>
		/// Example: low 0 and high 0 give false, so that trigger stays disabled; low 0 and high 1
		/// give true.
		/// </summary>
		static bool AreLimitsNonZero(int low, int hi) {
			return low != 0 || hi != 0;
		}

		/// <summary>
		/// Example: 40000 becomes 32767 and -40000 becomes -32768; values already in range are
		/// unchanged.
		/// </summary>
		static short TrimToShort(int value) {
			if(value < short.MinValue) value = short.MinValue;
			else if(value > short.MaxValue) value = short.MaxValue;
			return (short) value;
		}

		static int TrimToValidRange(int value) {
			if(value < short.MinValue) value = short.MinValue;
			else if(value > short.MaxValue) value = short.MaxValue;
			return value;
		}

		void SetTrigger(LocalTriggerSetup setup, LocalTriggerType type, Action<bool> enabledSet, Action<int> lowSet, Action<int> hiSet) {
			this.SetTrigger(setup.Triggers, type, enabledSet, lowSet, hiSet);
		}

		void SetTrigger(IEnumerable<LocalTrigger> triggs, LocalTriggerType type, Action<bool> enabledSet, Action<int> lowSet, Action<int> hiSet) {
			// If the list holds the same type twice, only the first entry is used.
			LocalTrigger trig = triggs.FirstOrDefault(t => t.Type == type);
			if(trig != null) {
				// The enabled flag is stored as false when both limits are zero, even if the
				// incoming trigger is enabled.
				bool en = trig.Enabled && AreLimitsNonZero(trig.LowLimit, trig.HighLimit);
				enabledSet(en);
				lowSet(trig.LowLimit);
				hiSet(trig.HighLimit);
			}
		}

		/// <summary>
		/// Comparing the derived lists means that raw limits of 40000 and 32767 compare equal, and
		/// that an enabled trigger with both limits 0 equals a disabled one.
		/// </summary>
		public virtual bool TriggersEqual(LocalTriggerData other) {
			var myTrigs = this.ToTriggerList();
			var otherTrigs = other.ToTriggerList();

			for(int i = 0; i < myTrigs.Count; ++i) {
				if(!myTrigs[i].Equals(otherTrigs[i]))
					return false;
			}
			return true;
		}

		public virtual bool Equals(LocalTriggerData other) {
			if(other == null)
				return false;
			if(ReferenceEquals(this, other))
				return true;
			// Id and LastModifiedBy are not compared.
			return this.PmuId == other.PmuId &&
			        this.LastModifiedDate == other.LastModifiedDate && 
			        this.TriggersEqual(other);
		}

		public override bool Equals(object obj) {
			return Equals(obj as LocalTriggerData);
		}

		public override int GetHashCode() {
			unchecked {
				int hash = 17;
				// Hashes only PmuId and LastModifiedDate, which Equals also requires to match, so
				// equal objects get equal hashes.
				return (hash * 31 + this.PmuId) * 31 + this.LastModifiedDate.GetHashCode();
			}
		}

		public override string ToString() {
			var trigs = this.ToTriggerList();
			// The count uses the Enabled values from ToTriggerList, so triggers whose limits are
			// both zero are not counted.
			return "LocalTriggerData (enabled triggers:{0} ({1})".FormatWith(trigs.Where(t => t.Enabled).Count(), this.RenderTriggers(trigs));
		}

		string RenderTriggers(IList<LocalTrigger> trigs) {
			// Wraps each trigger's own ToString text in brackets and joins the results with ", ".
			return trigs.Select(t => "[" + t + "]").StringJoin(", ");
		}
	}
}
