/*
 * Pairs a channel identity with its series of points. ChannelInfo is an immutable value key made
 * of quantity, analysis property and phase, with value equality and a matching hash so it can key
 * dictionaries and sets. ChannelData holds one such key together with a mutable list of points.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public class ChannelData
    {
        public ChannelInfo ChannelInfo;
        public List<Obtarel.MathExt.Point> Points;

        public ChannelData(ChannelInfo info, List<Obtarel.MathExt.Point> points)
        {
            this.ChannelInfo = info;
            // A null list is replaced by an empty one, so Points is not null after construction
            // and ToString can read Count.
            this.Points = points ?? new System.Collections.Generic.List<Obtarel.MathExt.Point>();
        }

        public override string ToString()
        {
            return $"(ch:{this.ChannelInfo},points:{this.Points.Count})";
        }
    }

    public struct ChannelInfo : IEquatable<ChannelInfo>
    {
        public readonly QuantityType Quantity;
        public readonly AnalysisProperty Property;
        public readonly byte Phase;

        public ChannelInfo(QuantityType quantity, byte phase, AnalysisProperty property = AnalysisProperty.Undefined)
        {
            this.Quantity = quantity;
            this.Property = property;
            this.Phase = phase;
        }

        public bool Equals(ChannelInfo other)
        {
            return other.Quantity == Quantity && other.Property == Property && other.Phase == Phase;
        }

        public override bool Equals(object obj)
        {
            return obj is ChannelInfo other && Equals(other);
        }

        /// <summary>
        /// The three fields Equals compares are folded in a fixed order with one multiplier, so
        /// equal infos hash alike; unchecked lets the products wrap around instead of throwing on
        /// overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 918438811;

                hash = hash * 454313 + Quantity.GetHashCode();
                hash = hash * 454313 + Property.GetHashCode();
                hash = hash * 454313 + Phase.GetHashCode();

                return hash;
            }
        }

        /// <summary>
        /// The == and != operators compare Quantity, Phase and Property, in agreement with Equals.
        /// </summary>
        public static bool operator ==(ChannelInfo left, ChannelInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ChannelInfo left, ChannelInfo right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            // Property is left out, so two infos that differ only in Property print the same text
            // even though they are unequal; phase 2, for example, gives the suffix -L2.
            return $"{Quantity}-L{Phase}";
        }
    }
}
