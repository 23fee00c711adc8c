/*
 * Computes a value from a measurement paired with a reference measurement, for a target index.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.ChannelGetters
{
    internal interface IRelativeGetterInfo
    {
        int TargetIndex { get; }
        double GetValue(IMeasurement measurement, IMeasurement refMeasurement);
    }
}
