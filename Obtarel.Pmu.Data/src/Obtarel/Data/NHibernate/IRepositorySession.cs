using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Obtarel.Data.NHibernate
{
    /// <summary>
    /// Exposes common operations on entities and wraps default NHibernate implementations.
    /// </summary>
    public interface IRepositorySession : IDisposable
    {
        /// <summary>
        /// Gets current connection.
        /// </summary>
        INhSession NhSession { get; }

        /// <summary>
        /// Find and item in the database by its id.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="id"></param>
        /// <returns></returns>
        T Find<T>(object id);

        /// <summary>
        /// Deletes an item from the database.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        void Delete<T>(T item);

        /// <summary>
        /// Saves an item to the database.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        void Save<T>(T item);

        /// <summary>
        /// Saves multiple items to the database in a single transaction.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        void SaveMultiple<T>(IEnumerable<T> items);

        /// <summary>
        /// Performs an action within a newly started transaction.
        /// </summary>
        /// <param name="action"></param>
        void WithinTransaction(Action action);

        /// <summary>
        /// Performs an action within a newly started transaction with a given isolation level.
        /// </summary>
        /// <param name="isolationLevel"></param>
        /// <param name="action"></param>
        void WithinTransaction(IsolationLevel isolationLevel, Action action);

        /// <summary>
        /// Performs an action within a newly started transaction which returns a result.
        /// </summary>
        /// <typeparam name="Tresult"></typeparam>
        /// <param name="action"></param>
        /// <returns></returns>
        Tresult WithinTransaction<Tresult>(Func<Tresult> action);

        /// <summary>
        /// Performs an action within a newly started transaction which returns a result.
        /// </summary>
        /// <typeparam name="Tresult"></typeparam>
        /// <param name="isolationLevel"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        Tresult WithinTransaction<Tresult>(IsolationLevel isolationLevel, Func<Tresult> action);

        /// <summary>
        /// Updates an item in the database.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        void Update<T>(T item);

        /// <summary>
        /// Updates multiple items in the database.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="items"></param>
        void UpdateMultiple<T>(IEnumerable<T> items);

        /// <summary>
        /// Saves or update an item.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        void SaveOrUpdate<T>(T item);

        /// <summary>
        /// Returns an IQueryable of a given type. It allows performing complex queries.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        IQueryable<T> Query<T>();

        /// <summary>
        /// Triggered once the session is disposed.
        /// </summary>
        event Action<IRepositorySession> Disposed;
    }
}
