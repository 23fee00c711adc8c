/*
 * Extracts either a scalar or a vector from a measurement, through two separate getter interfaces.
 */
using Obtarel.MathExt;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Analysis.SimpleProcessing
{
    public interface ISimpleValueGetter
    {
        double GetValue(IMeasurement measurement);
    }

    public interface IVectorValueGetter
    {
        Vector GetValue(IMeasurement measurement);
    }
}
