/*
 * Base for measured quantities identified by quantity type and phase number; equality and hashing
 * use only those two and ignore Id.
 */
using System;
using System.ComponentModel;
using Obtarel.Core.Entities;

namespace Obtarel.Pmu.Entities
{
    public abstract class MeasuredValue : IEquatable<MeasuredValue>
    {
        public virtual long Id { get; protected set; }
        public virtual QuantityType Quantity { get; protected set; }
        public virtual byte PhaseNumber { get; protected set; }

        /// <summary>
        /// Marked obsolete as an error, so code calling it does not compile, while reflection-based
        /// serializers can still invoke it.
        /// </summary>
        [Browsable(false)]
        [Obsolete("Class is immutable, this ctor is used for serialization only", true)]
        protected MeasuredValue() { }

        protected MeasuredValue(QuantityType quantity, byte phaseNumber)
        {
            Quantity = quantity;
            PhaseNumber = phaseNumber;
        }

        public virtual bool Equals(MeasuredValue other)
        {
            if (other == null) return false;
            return other.Quantity.Equals(Quantity) && other.PhaseNumber == PhaseNumber;
        }

        public override bool Equals(object obj) => Equals(obj as MeasuredValue);

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: PhaseNumber 1 gives (17*31+1)*31 = 16368 plus the quantity's hash;
                // unchecked lets overflow wrap instead of throwing.
                return (17 * 31 + PhaseNumber.GetHashCode()) * 31 + Quantity.GetHashCode();
            }
        }
    }
}
