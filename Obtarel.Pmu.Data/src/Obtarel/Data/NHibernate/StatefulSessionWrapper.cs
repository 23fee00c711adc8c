/*
 * Adapts a stateful NHibernate ISession to the INhSession interface, so code written against
 * INhSession can run on a normal session with a first-level cache and change tracking. Members
 * forward to the wrapped session and return its result, so flush timing, identity and transaction
 * behaviour are those of ISession.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using global::NHibernate;
using global::NHibernate.Engine;

namespace Obtarel.Data.NHibernate
{
    /// <summary>
    /// INhSession over a stateful NHibernate ISession: every call goes to the session.
    /// </summary>
    public class StatefulSessionWrapper : INhSession
    {
        /// <summary>
        /// Nothing here disposes the wrapped session; Close ends it, and otherwise its lifetime
        /// belongs to whoever created it.
        /// </summary>
        private readonly ISession _session;

        public StatefulSessionWrapper(ISession session)
        {
            _session = session;
        }

        public IDbConnection Connection => _session.Connection;
        public bool IsConnected => _session.IsConnected;
        public bool IsOpen => _session.IsOpen;
        public ITransaction Transaction => _session.Transaction;
        public ITransaction BeginTransaction() => _session.BeginTransaction();
        public ITransaction BeginTransaction(IsolationLevel isolationLevel) => _session.BeginTransaction(isolationLevel);
        public void Close() => _session.Close();
        public ICriteria CreateCriteria<T>() where T : class => _session.CreateCriteria<T>();
        public ICriteria CreateCriteria<T>(string alias) where T : class => _session.CreateCriteria<T>(alias);
        public ICriteria CreateCriteria(string entityName) => _session.CreateCriteria(entityName);
        public ICriteria CreateCriteria(Type entityType) => _session.CreateCriteria(entityType);
        public ICriteria CreateCriteria(string entityName, string alias) => _session.CreateCriteria(entityName, alias);
        public ICriteria CreateCriteria(Type entityType, string alias) => _session.CreateCriteria(entityType, alias);
        public IQuery CreateQuery(string queryString) => _session.CreateQuery(queryString);
        public ISQLQuery CreateSQLQuery(string queryString) => _session.CreateSQLQuery(queryString);
        public void Delete(object entity) => _session.Delete(entity);
        public void Delete(string entityName, object entity) => _session.Delete(entityName, entity);
        public T Get<T>(object id) => _session.Get<T>(id);
        public object Get(string entityName, object id) => _session.Get(entityName, id);
        public IQuery GetNamedQuery(string queryName) => _session.GetNamedQuery(queryName);
        public ISessionImplementor GetSessionImplementation() => _session.GetSessionImplementation();
        public object Merge(object entity) => _session.Merge(entity);
        /// <summary>
        /// Returns the identifier the session assigned or read from the entity; with a stateful
        /// session the INSERT may wait until a flush or commit.
        /// </summary>
        public object Save(object entity) => _session.Save(entity);
        /// <summary>
        /// Writes the pending changes held in the session's cache. The stateless wrapper has no
        /// such work, so code meant for both wrappers must not count on Flush doing anything there.
        /// </summary>
        public void Flush() => _session.Flush();
        public void SaveOrUpdate(object entity) => _session.SaveOrUpdate(entity);
        public object Save(string entityName, object entity) => _session.Save(entityName, entity);
        public IQueryOver<T, T> QueryOver<T>() where T : class => _session.QueryOver<T>();
        public IQueryOver<T, T> QueryOver<T>(Expression<Func<T>> alias) where T : class => _session.QueryOver(alias);
        public void Refresh(object entity) => _session.Refresh(entity);
        public void Refresh(object entity, LockMode lockMode) => _session.Refresh(entity, lockMode);
        public void Refresh(string entityName, object entity, LockMode lockMode) => _session.Refresh(entity, lockMode);
        public void Refresh(string entityName, object entity) => _session.Refresh(entity);
        public void SetBatchSize(int batchSize) => _session.SetBatchSize(batchSize);
        public void Update(object entity) => _session.Update(entity);
        public void Update(string entityName, object entity) => _session.Update(entityName, entity);
        /// <summary>
        /// Detaches the entity from this session's cache, so later changes to it are no longer
        /// tracked or written.
        /// </summary>
        public void Evict(object entity) => _session.Evict(entity);
    }
}
