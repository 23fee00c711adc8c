/*
 * Implements the generic repository over the shared NHibernate session, with paging and sorting
 * done through LINQ. Every write then increments a version counter named after the entity type, so
 * readers can tell that the table changed. Empty bulk writes return early and leave the version
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Data.NHibernate;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    /// <summary>
    ///     Basic implementation of IRepo, uses NHibernate under the hood
    /// </summary>
    internal class BaseRepo<T> : IRepo<T>
    {
        private readonly IRepositorySession _session;
        private readonly NhSessionWrapper _sessionWrapper;

        protected IRepositorySession Session
        {
            get { return _session; }
        }

        protected NhSessionWrapper SessionWrapper
        {
            get { return _sessionWrapper; }
        }

        public BaseRepo(NhSessionWrapper sessionWrapper)
        {
            _sessionWrapper = sessionWrapper;
            _session = sessionWrapper.CommonSession;
        }

        public virtual T Find(object id)
        {
            return _session.Find<T>(id);
        }

        public virtual T FirstOrDefault()
        {
            return _session.FindAny<T>();
        }

        public virtual T LastOrDefault()
        {
            // Sorts by the Id property in descending order so the highest Id comes back; this
            // relies on T having a property named Id.
            return _session.Query<T>().OrderBy("Id", true).FirstOrDefault();
        }

        public virtual IEnumerable<T> FindAll()
        {
            return _session.FindAll<T>();
        }

        public virtual int Count()
        {
            return _session.Query<T>().Count();
        }

        /// <summary>
        ///     Get page with Start and Count
        /// </summary>
        public virtual ResultPage<T> GetPage(int start, int count)
        {
            // A count of 0 returns the empty page without querying. A negative count skips Take
            // and returns every row from start onward, and a start of 0 or less skips nothing.
            if (count == 0)
                return ResultPage<T>.Empty;
            IQueryable<T> query = _session.Query<T>();
            // The total is counted before Skip and Take, so it is the full row count. With 95
            // rows, start 20 and count 10 give the items at positions 20 to 29 and a total of 95.
            int total = query.Count();

            if (start > 0)
                query = query.Skip(start);
            if (count >= 0)
                query = query.Take(count);
            return new ResultPage<T>(query, total);
        }

        public virtual ResultPage<T> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            if (count == 0)
                return ResultPage<T>.Empty;
            IQueryable<T> query = _session.Query<T>();
            int total = query.Count();

            // Sorting by the named property happens before Skip and Take, so the page is cut from
            // the sorted rows.
            query = query.OrderBy(property, descending);

            if (start > 0)
                query = query.Skip(start);
            if (count >= 0)
                query = query.Take(count);
            return new ResultPage<T>(query, total);
        }

        public virtual void Save(T item)
        {
            _session.Save(item);
            // The version increment is issued through the same session right after the save.
            TableVersionRepo.IncrementVersion(_session, TableName);
        }

        public virtual void SaveOrUpdate(T item)
        {
            using (_session.NhSession.BeginTransaction())
            {
                _session.SaveOrUpdate(item);
                TableVersionRepo.IncrementVersion(_session, TableName);
            }
        }

        public virtual void SaveMultiple(IEnumerable<T> items)
        {
            // Any() and SaveMultiple each enumerate items, so a lazy sequence is evaluated twice.
            if (!items.Any())
                return;
            _session.SaveMultiple(items);
            TableVersionRepo.IncrementVersion(_session, TableName);
        }

        public virtual void Update(T item)
        {
            _session.Update(item);
            TableVersionRepo.IncrementVersion(_session, TableName);
        }

        public virtual void UpdateMultiple(IEnumerable<T> items)
        {
            if (!items.Any())
                return;
            _session.UpdateMultiple(items);
            TableVersionRepo.IncrementVersion(_session, TableName);
        }

        public virtual void Delete(T item)
        {
            _session.Delete(item);
            TableVersionRepo.IncrementVersion(_session, TableName);
        }

        #region Query

        public virtual System.Linq.IQueryable<T> Query()
        {
            return _session.Query<T>();
        }

        #endregion

        /// <summary>
        /// The version key is the entity class name, not a mapped table name.
        /// </summary>
        public string TableName => typeof(T).Name;
    }
}
