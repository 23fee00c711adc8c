using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Analysis.Trends
{
    /// <summary>
    /// Gives the measurement setup and group in force for a device at a timestamp, read from the
    /// cached repositories; with useLastSetup, the device's last one whatever the timestamp.
    /// </summary>
    public class MeasCacheHelper
    {
        private readonly IRepoFactory _repoFactory;
        private readonly bool _useLastSetup;

        public MeasCacheHelper(IRepoFactory repoFactory, bool useLastSetup)
        {
            _repoFactory = repoFactory;
            _useLastSetup = useLastSetup;
        }

        public MeasurementSetupProvider CreateRangeMeasSetupProvider(IEnumerable<int> deviceIds, Range<long> timeRange)
        {
            var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementSetupRepo>();
            if (_useLastSetup)
                return (pmuId, ticks) => repo.GetLastMeasurementSetupForDevice(pmuId);
            return repo.GetMeasurementSetupForTimestamp;
        }

        public MeasurementGroupProvider CreateRangeMeasGroupProvider(IEnumerable<int> deviceIds, Range<long> timeRange)
        {
            var repo = _repoFactory.GetSelfManagedRepo<ICachedMeasurementGroupRepo>();
            if (_useLastSetup)
                return (pmuId, ticks) => repo.GetLastMeasurementGroupForDevice(pmuId);
            return repo.GetMeasurementGroupForTimestamp;
        }
    }
}
