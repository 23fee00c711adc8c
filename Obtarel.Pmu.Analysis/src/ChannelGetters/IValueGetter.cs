/*
 * Defines the slot type of a result array, plus extension methods that let any getter write a
 * value into its slot. Each SetValue overload reads the slot from the getter's TargetIndex and
 * sets the value, the GPS validity and the HasValue flag together.
 */
using Obtarel.Pmu.Analysis.Differential;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    ///     Nullable double value
    /// </summary>
    public struct NullableDouble
    {
        /// <summary>
        /// The value
        /// </summary>
        public double Value;

        /// <summary>
        /// DoesValue have a value
        /// </summary>
        public bool HasValue;

        /// <summary>
        /// Is this value valid with GPS time sync
        /// </summary>
        public bool IsGpsValid;

        public override string ToString()
        {
            if (!HasValue) return "null";
            return Value.ToString();
        }

        /// <summary>
        /// Unset slots read as NaN, so they can flow through arithmetic without a separate HasValue
        /// check.
        /// </summary>
        public double ValueOrNaN()
        {
            if (!HasValue)
                return double.NaN;
            return Value;
        }
    }

    internal static class IValueGetterExt
    {
        internal static void SetValue(this IComplexGetterInfo getter, NullableDouble[] resValues, double currentValue, bool timestampValid)
        {
            var arrayIndex = getter.TargetIndex;
            // A negative TargetIndex means the getter has no slot, and the call does nothing. An
            // index at or past the array length throws IndexOutOfRangeException.
            if (arrayIndex >= 0)
            {
                // The fields are set through the array element itself, so the struct inside the
                // array is changed in place, not a copy.
                resValues[arrayIndex].Value = currentValue;
                resValues[arrayIndex].IsGpsValid = timestampValid;
                resValues[arrayIndex].HasValue = true;
            }
        }

        internal static void SetValue(this IRelativeGetterInfo getter, NullableDouble[] resValues, double currentValue, bool timestampValid)
        {
            var arrayIndex = getter.TargetIndex;
            if (arrayIndex >= 0)
            {
                resValues[arrayIndex].Value = currentValue;
                resValues[arrayIndex].IsGpsValid = timestampValid;
                resValues[arrayIndex].HasValue = true;
            }
        }

        internal static void SetValue(this IGetterInfo getter, NullableDouble[] resValues, double currentValue, bool timestampValid)
        {
            var arrayIndex = getter.TargetIndex;
            if (arrayIndex >= 0)
            {
                resValues[arrayIndex].Value = currentValue;
                resValues[arrayIndex].IsGpsValid = timestampValid;
                resValues[arrayIndex].HasValue = true;
            }
        }
    }
}
