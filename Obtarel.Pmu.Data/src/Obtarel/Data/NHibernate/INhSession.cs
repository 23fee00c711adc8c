using System;
using System.Data;
using System.Linq.Expressions;
using log4net;
using NHibernate;
using NHibernate.Engine;

namespace Obtarel.Data.NHibernate
{
    /// <summary>
    /// This wraps NHibernate ISession implementation with try/catch blocks to handle problems that may arise,
    /// and exposes common interface that interacts with underlying NHibernate's ISession
    /// </summary>
    public interface INhSession
    {
        /// <summary>
        /// Gets the ADO.NET database connection associated with the current session.
        /// </summary>
        IDbConnection Connection { get; }

        /// <summary>
        /// Gets if the session is connected.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Gets if the session is open.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Gets the NHibernate's ITransaction instance handling in-session transactions (rather than across sessions).
        /// </summary>
        ITransaction Transaction { get; }

        /// <summary>
        /// Instantiates and begins an in-session transaction.
        /// </summary>
        /// <returns></returns>
        ITransaction BeginTransaction();

        /// <summary>
        /// Instantiates and begins an in-session transaction with a specific isolation level, if supported by underlying database.
        /// </summary>
        /// <returns></returns>
        ITransaction BeginTransaction(IsolationLevel isolationLevel);

        /// <summary>
        /// Closes current session and releases its resources.
        /// </summary>
        void Close();

        /// <summary>
        /// Create an ICriteria object for querying the database.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        ICriteria CreateCriteria<T>() where T : class;

        /// <summary>
        /// Create an ICriteria object for querying the database.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="alias"></param>
        /// <returns></returns>
        ICriteria CreateCriteria<T>(string alias) where T : class;

        /// <summary>
        /// Create an ICriteria object for querying the database.
        /// </summary>
        /// <param name="entityName"></param>
        /// <returns></returns>
        ICriteria CreateCriteria(string entityName);

        /// <summary>
        /// Create an ICriteria object for querying the database.
        /// </summary>
        /// <param name="entityType"></param>
        /// <returns></returns>
        ICriteria CreateCriteria(Type entityType);

	    /// <summary>
	    /// Create an ICriteria object for querying the database using table alias.
	    /// </summary>
	    /// <param name="entityName"></param>
	    /// <param name="alias"></param>
	    /// <returns></returns>
	    ICriteria CreateCriteria(string entityName, string alias);

	    /// <summary>
	    /// Create an ICriteria object for querying the database using table alias.
	    /// </summary>
	    /// <param name="entityType"></param>
	    /// <param name="alias"></param>
	    /// <returns></returns>
	    ICriteria CreateCriteria(Type entityType, string alias);

        /// <summary>
        /// Creates an object for querying database directly using a query string.
        /// </summary>
        /// <param name="queryString"></param>
        /// <returns></returns>
        IQuery CreateQuery(string queryString);

        /// <summary>
        /// Creates an object for querying database directly using a sql statement.
        /// </summary>
        /// <param name="queryString"></param>
        /// <returns></returns>
        ISQLQuery CreateSQLQuery(string queryString);

        /// <summary>
        /// Deletes an item from the database.
        /// </summary>
        /// <param name="entity"></param>
        void Delete(object entity);

        /// <summary>
        /// Deletes an item from the database.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entity"></param>
        void Delete(string entityName, object entity);

        /// <summary>
        /// Gets an NHibernate mapped object by its id (which is declared in the mapping file as class id).
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        T Get<T>(object id);

        /// <summary>
        /// Gets an NHibernate mapped object by its id (which is declared in the mapping file as class id).
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        object Get(string entityName, object id);

        /// <summary>
        /// Gets a strogly named query from the mapping file(s) and instantiates an IQuery instance which can be executed to
        /// querty the database.
        /// </summary>
        /// <param name="queryName"></param>
        /// <returns></returns>
        IQuery GetNamedQuery(string queryName);

        /// <summary>
        /// Gets the actual implementation.
        /// </summary>
        /// <returns></returns>
        ISessionImplementor GetSessionImplementation();

        /// <summary>
        /// Merges an entity's state in a persistent state.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        object Merge(object entity);

        /// <summary>
        /// Saves an entity.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        object Save(object entity);

		/// <summary>
		/// Flushes session to the database.
		/// </summary>
		void Flush();

        /// <summary>
        /// Updates an entity back to the database.
        /// </summary>
        /// <param name="entity"></param>
        void SaveOrUpdate(object entity);

        /// <summary>
        /// Saves an entity.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        object Save(string entityName, object entity);

        /// <summary>
        /// Allows querying the database using NHibernate's more strongly typed QueryOver api. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        IQueryOver<T, T> QueryOver<T>() where T : class;

        /// <summary>
        /// Allows querying the database using NHibernate's more strongly typed QueryOver api. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        IQueryOver<T, T> QueryOver<T>(Expression<Func<T>> alias) where T : class;

        /// <summary>
        /// Grabs current state of a given entity from the database.
        /// </summary>
        /// <param name="entity"></param>
        void Refresh(object entity);

        /// <summary>
        /// Grabs current state of a given entity from the database.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="lockMode"></param>
        void Refresh(object entity, LockMode lockMode);

        /// <summary>
        /// Grabs current state of a given entity from the database.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entity"></param>
        /// <param name="lockMode"></param>
        void Refresh(string entityName, object entity, LockMode lockMode);

        /// <summary>
        /// Grabs current state of a given entity from the database.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entity"></param>
        void Refresh(string entityName, object entity);

        /// <summary>
        /// Sets batch size.
        /// </summary>
        /// <param name="batchSize"></param>
        void SetBatchSize(int batchSize);

        /// <summary>
        /// Updates an entity.
        /// </summary>
        /// <param name="entity"></param>
        void Update(object entity);

        /// <summary>
        /// Updates an entity.
        /// </summary>
        /// <param name="entityName"></param>
        /// <param name="entity"></param>
        void Update(string entityName, object entity);

        /// <summary>
        /// Removes an entity from the session leaving non-persistent instance in the memory.
        /// </summary>
        /// <param name="entity"></param>
        void Evict(object entity);
    }
}
