/*
 * Adds lookups to the grouped remote repository: items at an exact tick value, or items active at
 * a tick.
 */
namespace Obtarel.Pmu.Entities
{
    public interface IGroupedEventRemoteRepo<T, Tgroup> : IGroupedRemoteRepo<T, Tgroup>, IRemoteRepo
    {
        GroupResult<T, Tgroup> GetForExactTime(GroupRequest<Tgroup> request, long ticks);
        GroupResult<T, Tgroup> GetItemActiveAt(GroupRequest<Tgroup> request, long ticks);
    }
}
