/*
 * Implements the generic repository through Dapper.Contrib calls on the connection of the shared
 * NHibernate session, instead of through NHibernate itself. Writes here do not touch table
 * versions, and counting and paging are not supported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper.Contrib.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class BaseDapperRepo<T> : IRepo<T> where T : class
    {
        private readonly NhSessionWrapper _sessionWrapper;

        protected NhSessionWrapper SessionWrapper
        {
            get { return _sessionWrapper; }
        }

        private IDbConnection __connection;

        /// <summary>
        /// Fetched from the common session's connection on first use and then reused for every
        /// later call.
        /// </summary>
        protected virtual IDbConnection Connection
        {
            get
            {
                if (__connection == null)
                    __connection = _sessionWrapper.CommonSession.NhSession.Connection;
                return __connection;
            }
        }

        public BaseDapperRepo(NhSessionWrapper sessionWrapper)
        {
            _sessionWrapper = sessionWrapper;
        }

        public int Count()
        {
            throw new NotImplementedException("Count in dapper");
        }

        public void Delete(T item)
        {
            Connection.Delete(item);
        }

        public T Find(object id)
        {
            return Connection.Get<T>(id);
        }

        public IEnumerable<T> FindAll()
        {
            return Connection.GetAll<T>();
        }

        public T FirstOrDefault()
        {
            return Connection.GetFirstOrDefault<T>();
        }

        public ResultPage<T> GetPage(int start, int count)
        {
            throw new NotImplementedException("GetPage");
        }

        public ResultPage<T> GetPageSorted(int start, int count, string sortProperty, bool descending = false)
        {
            throw new NotImplementedException("GetPageSorted");
        }

        public T LastOrDefault()
        {
            return Connection.GetLastOrDefault<T>();
        }

        public void Save(T item)
        {
            Connection.Insert(item);
        }

        public void SaveMultiple(IEnumerable<T> items)
        {
            // Passes the whole collection to a single Insert call.
            Connection.Insert(items);
        }

        /// <summary>
        /// Tries an insert first and falls back to an update when the provider throws a DbException;
        /// if that update matches no row, the original exception propagates.
        /// </summary>
        public void SaveOrUpdate(T item)
        {
            try
            {
                Connection.Insert(item);
            }
            catch (DbException)
            {
                if (!Connection.Update(item))
                    throw;
            }
        }

        public void Update(T item)
        {
            Connection.Update(item);
        }

        public void UpdateMultiple(IEnumerable<T> items)
        {
            Connection.Update(items);
        }
        /// <summary>
        /// Loads every row through GetAll and queries them in memory, so filters are never sent to
        /// the database.
        /// </summary>
        public virtual IQueryable<T> Query()
        {
            return FindAll().AsQueryable();
        }
    }
}
