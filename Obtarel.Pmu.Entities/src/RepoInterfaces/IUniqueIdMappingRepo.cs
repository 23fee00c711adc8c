/*
 * Declares lookup that returns a nullable long id for a string value.
 */
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IUniqueIdMappingRepo : IRepo<UniqueIdMapping>
    {
        long? FindExistingId(string value);
    }
}
