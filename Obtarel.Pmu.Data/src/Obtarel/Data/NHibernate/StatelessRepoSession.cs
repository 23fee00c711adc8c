/*
 * Wraps an NHibernate IStatelessSession, which keeps no first-level cache and sends each insert,
 * update and delete to the database as it is issued. It offers the same transaction helpers,
 * lookups, queries and disposal as the stateful repository session. On Dispose it closes the
 * session and its connection, then raises Disposed. Save, Delete and the bulk methods each run
 * inside their own transaction, while Update runs directly, and SaveOrUpdate always throws
 * NotImplementedException.
 */
using System;

using global::NHibernate;
using global::NHibernate.Linq;

using Obtarel;
using Obtarel.Extensions;

namespace Obtarel.Data.NHibernate
{
	// ReSharper disable once InconsistentNaming

	/// <summary>
	/// Prefer using instance from UsingRepository class, there timeout is controlled appropriately and session is properly disposed
	/// </summary>
    public class StatelessRepoSession : IRepositorySession
    {
	    /// <summary>
	    /// The session used for every call and closed by Dispose; the wrapper built from it in the
	    /// constructor shares it.
	    /// </summary>
	    private readonly IStatelessSession _session;
		private readonly StatelessSessionWrapper _sWrapper;

	    public INhSession NhSession => _sWrapper;

		protected IStatelessSession Session => _session;

	    public StatelessRepoSession(IStatelessSession session)
	    {
		    session.ThrowIfNull(nameof(session));
		    _session = session;
			_sWrapper = new StatelessSessionWrapper(_session);
		}

	    ~StatelessRepoSession()
	    {
		    Dispose(false);
	    }

	    public void Dispose()
	    {
		    Dispose(true);
	    }

	    protected virtual void Dispose(bool disposing)
	    {
		    // Only explicit Dispose closes the session and connection and raises Disposed; the
		    // finalizer passes false and does neither.
		    if (disposing)
		    {
			    DisposeSessionWithDbConnection(_session);
			    OnDisposed();
		    }
	    }

	    public static void DisposeSessionWithDbConnection(IStatelessSession session)
	    {
		    // many sessions have db connection established, closing the session does not close the connection, 
			// it prepares it to be used with different transactions, in [NhRepository wrappers context] if someone
			// would otherwise wrap the session in using(new...) block, it would result in db resource leak, therefore we
		    // need also to dispose internal db connection
		    var conn = session.Connection;
		    // The state is read before the session is closed; a connection that was not open then
		    // is neither closed nor disposed here.
		    bool isOpen = conn.State == System.Data.ConnectionState.Open;

			// close the session and connection
			session.Close();

		    ((IDisposable)session).Dispose();

		    if (isOpen)
		    {
			    conn.Close();
			    conn.Dispose();
		    }
	    }


	    public void WithinTransaction(Action action)
	    {
		    // Commit runs only after the action returns. Any exception, including one from Commit,
		    // triggers Rollback and is rethrown as is, and the transaction is disposed on every
		    // path. The other overloads repeat this.
		    var tx = _session.BeginTransaction();

		    try
		    {
			    action();
			    tx.Commit();
		    }
		    catch (Exception)
		    {
			    tx.Rollback();
			    throw;
		    }
		    finally
		    {	tx.Dispose();	}
	    }

	    public Tresult WithinTransaction<Tresult>(Func<Tresult> action)
	    {
		    var tx = _session.BeginTransaction();

		    try
		    {
			    var result = action();
			    tx.Commit();
			    return result;
		    }
		    catch (Exception)
		    {
			    tx.Rollback();
			    throw;
		    }
		    finally
		    { tx.Dispose(); }
	    }

	    public void WithinTransaction(System.Data.IsolationLevel isolationLevel, Action action)
	    {
		    var tx = _session.BeginTransaction(isolationLevel);

		    try
		    {
			    action();
			    tx.Commit();
		    }
		    catch (Exception)
		    {
			    tx.Rollback();
			    throw;
		    }
		    finally
		    { tx.Dispose(); }
	    }

	    public Tresult WithinTransaction<Tresult>(System.Data.IsolationLevel isolationLevel, Func<Tresult> action)
	    {
		    var tx = _session.BeginTransaction(isolationLevel);

		    try
		    {
			    var result = action();
			    tx.Commit();
			    return result;
		    }
		    catch (Exception)
		    {
			    tx.Rollback();
			    throw;
		    }
		    finally
		    { tx.Dispose(); }
	    }

		// IRepositorySession

	    public T Find<T>(object id) => _session.Get<T>(id);

	    public void Delete<T>(T target)
	    {
		    // The stateless session executes the delete immediately, and the transaction makes it
		    // commit or roll back as a unit.
		    WithinTransaction(() => _session.Delete(target));
	    }

	    public void Save<T>(T target)
	    {
		    // Insert executes at once; the surrounding transaction commits it or rolls it back on
		    // failure.
		    WithinTransaction(() => _session.Insert(target));
	    }

	    public void SaveOrUpdate<T>(T target)
	    {
		    throw new NotImplementedException("Stateless repo does not support save or update");
	    }

	    public void Update<T>(T target)
	    {
		    // No transaction is opened here, so the update runs in the caller's transaction if one
		    // is active.
		    _session.Update(target);
	    }

	    public void SaveMultiple<T>(System.Collections.Generic.IEnumerable<T> items)
	    {
		    // No periodic flush or clear is needed because nothing is cached. All inserts share
		    // one transaction, so any failure rolls back every earlier insert in the batch.
		    if (items.IsEmpty()) return;
		    WithinTransaction(() =>
		    {
			    foreach (var item in items)
			    {
				    _session.Insert(item);
			    }
		    });
	    }

	    public System.Linq.IQueryable<T> Query<T>()
	    {
		    // The query is deferred and executes on this session when enumerated, so it must be
		    // consumed before Dispose.
		    return _session.Query<T>();
	    }

	    protected virtual void OnDisposed()
	    {
		    Disposed?.Invoke(this);
	    }

	    public event Action<IRepositorySession> Disposed;

	    public void UpdateMultiple<T>(System.Collections.Generic.IEnumerable<T> items)
	    {
		    // An empty sequence returns before a transaction is opened; otherwise all updates
		    // commit together or roll back together.
		    if (items.IsEmpty()) return;
		    WithinTransaction(() =>
		    {
			    foreach (var item in items)
			    {
				    _session.Update(item);
			    }
		    });
	    }
    }
}
