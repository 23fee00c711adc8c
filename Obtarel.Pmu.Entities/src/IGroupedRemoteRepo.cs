/*
 * Remote repository of T whose operations return group results: a change check since a request,
 * save, update, delete, and fetching all items for a group request.
 */
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public interface IGroupedRemoteRepo<T, Tgroup> : IRemoteRepo
    {
        GroupResult<VoidRpc, Tgroup> HasChangedSince(GroupRequest<Tgroup> request);

        GroupResult<VoidRpc, Tgroup> Save(T item);

        GroupResult<VoidRpc, Tgroup> Update(T item);

        GroupResult<VoidRpc, Tgroup> Delete(T item);
        GroupResult<IReadOnlyList<T>, Tgroup> GetAll(GroupRequest<Tgroup> request);
    }
}
