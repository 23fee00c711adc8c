/*
 * Declares typed repository interfaces that add no members of their own, so each entity type has a
 * distinct interface to ask for; the estimation settings one also carries the ids of stored
 * settings.
 */
using Obtarel.Pmu.Entities.Blocks;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IClampRepo : IRepo<Clamp>
    {
    }

    public interface IContactRepo : IRepo<Contact>
    {
    }

    public interface ICustomerRepo : IRepo<Customer>
    {
    }

    public interface IGpsLocationRepo : IRepo<GpsLocation>
    {
    }

    public interface ISystemEventRepo : IRepo<SystemEvent>
    {
    }

    public interface IEstimationSettingsRepo : IRepo<EstimationSettings>, IEstimationSettId
    {
    }

    /// <summary>
    /// Measurement blocks, stored in the measurement partition of their device.
    /// </summary>
    public interface IMeasBlockRepo : IPmuPartitionedRepo<MeasBlock>
    {
    }
}
