/*
 * Follows the shape of IRepo<T> for remote use, without SaveOrUpdate and Query. Each read takes a
 * RemoteRequest, and each call returns a RemoteResult wrapper, with VoidRpc as the result type for
 * calls that return no data. FindAll returns an IReadOnlyList instead of an IEnumerable.
 */
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public interface IRemoteRepo<T> : IRemoteRepo
    {
        /// <summary>
        /// Added beside the IRepo-style members; it takes only a RemoteRequest and returns a
        /// VoidRpc result.
        /// </summary>
        RemoteResult<VoidRpc> HasChangedSince(RemoteRequest request);
        RemoteResult<T> Find(RemoteRequest request, object id);
        RemoteResult<IReadOnlyList<T>> FindAll(RemoteRequest request);
        RemoteResult<T> FirstOrDefault(RemoteRequest request);
        RemoteResult<T> LastOrDefault(RemoteRequest request);
        RemoteResult<ResultPage<T>> GetPage(RemoteRequest request, int start, int count);
        RemoteResult<ResultPage<T>> GetPageSorted(RemoteRequest request, int start, int count, string sortProperty, bool descending = false);
        RemoteResult<int> Count(RemoteRequest request);
        RemoteResult<VoidRpc> Save(T item);
        RemoteResult<VoidRpc> SaveMultiple(IEnumerable<T> items);
        RemoteResult<VoidRpc> Update(T item);
        RemoteResult<VoidRpc> UpdateMultiple(IEnumerable<T> items);
        RemoteResult<VoidRpc> Delete(T item);
    }
}
