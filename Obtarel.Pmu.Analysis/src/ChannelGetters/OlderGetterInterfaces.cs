using Obtarel.Pmu.Analysis.Analyzers;
using Obtarel.Pmu.Analysis.SimpleProcessing;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    /// <summary>
    /// Interface double return value
    /// </summary>
    interface IDoublePairValueGetter
    {
        /// <summary>
        /// Gets the value of underlying measurements
        /// </summary>
        void GetValues(IMeasurement measurement, IMeasurement relMeasurement, out double valueAbsolute, out double valueRelative);
    }

    /// <summary>
    /// Interface double return value
    /// </summary>
    interface IDoubleAbsoluteGetter
    {
        /// <summary>
        /// Gets the value of underlying measurement
        /// </summary>
        double GetValue(IMeasurement measurement);
    }

    /// <summary>
    /// Interface double relative return value, comparing to something else
    /// </summary>
    interface IDoubleRelativeGetter
    {
        /// <summary>
        /// Gets the value of underlying measurements, using one as reference
        /// </summary>
        double GetValue(IMeasurement measurement, IMeasurement refMeasurement);
    }

    /// <summary>
    ///     Getter info
    /// </summary>
    interface IComplexGetterInfo
    {
        /// <summary>
        /// This is an index into the result array, and a negative value means do not store.
        /// </summary>
        int TargetIndex { get; }
    }

    /// <summary>
    /// Getter info for relative measurements
    /// </summary>
    interface IRelativeGetterInfo: IComplexGetterInfo, IDoubleRelativeGetter
    {

    }

    /// <summary>
    /// Getter info for absolute measurements
    /// </summary>
    interface IGetterInfo: IComplexGetterInfo, ISimpleValueGetter
    {
        /// <summary>
        /// This is the last value produced along with its timestamp, so other consumers can read it
        /// without recomputing.
        /// </summary>
        TimestampedValue LastValue { get; }
    }
}
