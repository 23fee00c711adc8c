/*
 * Generic repository contract: lookup by an untyped id, whole-set, first and last reads, paging
 * with an optional sort property given by name (descending defaults to false), counts, single and
 * batch writes, and an IQueryable for composing further queries.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public interface IRepo<T> : IRepo
    {
        T Find(object id);
        IEnumerable<T> FindAll();
        T FirstOrDefault();
        T LastOrDefault();
        ResultPage<T> GetPage(int start, int count);
        ResultPage<T> GetPageSorted(int start, int count, string sortProperty, bool descending = false);
        int Count();

        void Save(T item);
        void SaveMultiple(IEnumerable<T> items);
        void SaveOrUpdate(T item);
        void Update(T item);
        void UpdateMultiple(IEnumerable<T> items);
        void Delete(T item);

        IQueryable<T> Query();

    }
}
