/*
 * Wraps another value getter so that every value it yields is passed, together with the
 * measurement it came from, through a caller-supplied function before being returned. The scalar
 * and vector classes mirror each other. Each call asks the parent first and then projects, with
 * nothing cached, so chained getters are evaluated in order from the innermost outwards.
 */
using System;
using Obtarel.MathExt;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.SimpleProcessing
{
    public class ProjectionValueGetter : ISimpleValueGetter
    {
        private readonly ISimpleValueGetter _parentGetter;

        /// <summary>
        /// Receives the measurement as well as the parent's value, so the projection can depend on
        /// measurement data and not only on the value.
        /// </summary>
        private readonly Func<IMeasurement, double, double> _projection;

        public ProjectionValueGetter(ISimpleValueGetter parent, Func<IMeasurement, double, double> projection)
        {
            _parentGetter = parent;
            _projection = projection;
        }

        public double GetValue(IMeasurement measurement)
        {
            double parentVal = _parentGetter.GetValue(measurement);
            return _projection(measurement, parentVal);
        }
    }

    public class ProjectionVectorGetter : IVectorValueGetter
    {
        private readonly IVectorValueGetter _parentGetter;

        private readonly Func<IMeasurement, Vector, Vector> _projection;

        public ProjectionVectorGetter(IVectorValueGetter parent, Func<IMeasurement, Vector, Vector> projection)
        {
            _parentGetter = parent;
            _projection = projection;
        }

        public Vector GetValue(IMeasurement measurement)
        {
            Vector parentVal = _parentGetter.GetValue(measurement);
            return _projection(measurement, parentVal);
        }
    }
}
