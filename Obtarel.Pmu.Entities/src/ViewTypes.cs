using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Equality compares Value with ==, so a NaN value never equals itself, not even the same
    /// instance.
    /// </summary>
    public struct ComputedValue : IEquatable<ComputedValue>
    {
        /// <summary>
        /// Computed value.
        /// </summary>
        public readonly Double Value;

        /// <summary>
        /// Type of the value.
        /// </summary>
        public readonly ValueDefinition ValueDef;

        /// <summary>
        /// Creates new scalar value object at the specified time.
        /// </summary>
        /// <param name="valueDef">Type of this value. WARNING: THIS IS NOT THE CHANNEL!!! THIS IS VALUE ABSTRACTION OF THE CHANNEL!!!</param>
        /// <param name="value">Value.</param>
        public ComputedValue(ValueDefinition valueDef, Double value)
        {
            // A null definition is rejected here, so Equals and GetHashCode can dereference
            // ValueDef without a check.
            valueDef.ThrowIfNull();
            Value = value;
            ValueDef = valueDef;
        }

        public bool Equals(ComputedValue other)
        {
            return other.Value == this.Value && other.ValueDef.Equals(this.ValueDef);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((ComputedValue)obj);
        }

        public override int GetHashCode()
        {
            // Standard 17/31 hash combine; unchecked overflow wrapping is expected.
            var hash = 17;
            hash = hash * 31 + this.ValueDef.GetHashCode();
            hash = hash * 31 + this.Value.GetHashCode();
            return hash;
        }
    }

    public struct ScalarValue : IEquatable<ScalarValue>
    {
        /// <summary>
        /// Measurement value.
        /// </summary>
        public readonly Double Value;

        /// <summary>
        /// Type of the value.
        /// </summary>
        public readonly ChannelInfo Channel;

        /// <summary>
        /// Type of the value.
        /// </summary>
        public QuantityType Quantity => Channel.Quantity;

        /// <summary>
        /// Type of the value.
        /// </summary>
        public byte PhaseNumber => Channel.Phase;

        /// <summary>
        /// Creates new scalar value object at the specified time.
        /// </summary>
        /// <param name="quantity">Type of the value.</param>
        /// <param name="phaseNumber">Analog number of this value. Important for phased measurement. Can be null if value/quantity type is scalar.</param>
        /// <param name="value">Value.</param>
        public ScalarValue(QuantityType quantity, Byte phaseNumber, Double value) : this()
        {
            Value = value;
            // Channels made this way always have the Undefined analysis property, so
            // ChangeQuantity and ChangePhaseNo drop any analysis property the original channel
            // had.
            Channel = new ChannelInfo(quantity, phaseNumber, AnalysisProperty.Undefined);
        }

        /// <summary>
        /// Creates new scalar value object at the specified time.
        /// </summary>
        /// <param name="channel">Channel this value is coming from.</param>
        /// <param name="value">Value.</param>
        public ScalarValue(ChannelInfo channel, Double value) : this()
        {
            Value = value;
            Channel = channel;
        }

        public ScalarValue ChangeChannel(ChannelInfo channel) => new ScalarValue(channel, this.Value);

        public ScalarValue ChangeQuantity(QuantityType quantityType) => new ScalarValue(quantityType, this.Channel.Phase, this.Value);

        public ScalarValue ChangePhaseNo(Byte phaseNo) => new ScalarValue(this.Channel.Quantity, phaseNo, this.Value);

        public bool Equals(ScalarValue other)
        {
            // Boxing a struct never yields null, so this branch never runs.
            if (((object)other) == null)
            {
                return false;
            }

            return other.Value == this.Value && other.Channel == this.Channel;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // A non-ScalarValue argument returns false.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((ScalarValue)obj);
        }

        public override int GetHashCode()
        {
            var hash = 17;
            hash = hash * 31 + this.Channel.GetHashCode();
            hash = hash * 31 + this.Value.GetHashCode();
            return hash;
        }
    }
}
