using System.Collections.Generic;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    /// <summary>
    /// Devices, cached per network id and shared without a session.
    /// </summary>
    public interface ICachedPmuDeviceRepo : IPmuDeviceRepo, ISelfManagedRepo, IRepoCachedByPmu
    {
    }

    /// <summary>
    /// Measurement groups, cached per device and shared without a session.
    /// </summary>
    public interface ICachedMeasurementGroupRepo : IMeasurementGroupRepo, ISelfManagedRepo, IRepoCachedByPmu
    {
    }

    /// <summary>
    /// Measurement setups, cached per device and shared without a session.
    /// </summary>
    public interface ICachedMeasurementSetupRepo : IMeasurementSetupRepo, ISelfManagedRepo, IRepoCachedByPmu
    {
    }

    /// <summary>
    /// Settings waiting to be uploaded, cached per device and shared without a session.
    /// </summary>
    public interface ICachedPendingPmuSettingUploadRepo : IPendingPmuSettingUploadRepo, ISelfManagedRepo, IRepoCachedByPmu
    {
    }

    /// <summary>
    /// C37.118 link settings, cached and shared without a session. The parameterless
    /// InvalidateCache drops the whole cache.
    /// </summary>
    public interface ICachedC37LinkConfigRepo : IC37linkConfigRepo, ISelfManagedRepo, IRepoCachedByPmu
    {
        void InvalidateCache();
    }

    /// <summary>
    /// Database metadata, cached and shared without a session.
    /// </summary>
    public interface ICachedDbMetaRepo : IDbMetaRepo, ISelfManagedRepo
    {
    }

    /// <summary>
    /// Estimation settings and their ids, cached and shared without a session.
    /// </summary>
    public interface ICachedEstimationSettingsRepo : IRepo<EstimationSettings>, IEstimationSettId, ISelfManagedRepo
    {
    }
}
