/*
 * Wraps one NHibernate ISession so callers can run work in transactions, read, write and query
 * entities, and finally close the session along with its database connection. The constructor
 * makes the session flush only at commit, so single-entity writes call Flush themselves, while
 * Delete and the bulk methods rely on the commit done by WithinTransaction. Dispose closes the
 * session and its connection, then raises Disposed. The wrapper exposed through NhSession shares
 * the same session.
 */
namespace Obtarel.Data.NHibernate;

using System;

using global::NHibernate;
using global::NHibernate.Linq;

using Obtarel;
using Obtarel.Extensions;

/*
 * Summary of NHibernate session states (https://nhibernate.info/doc/nh/en/index.html#manipulatingdata-statetransitions)
 * new -> session.Save(), session.persist() => persistent
 *
 * evicted -> session.Merge() => persistent
 * removed -> session.Update()
 *
 * persistent
 *  - entity is associated to wit a session
 * session.Get(), session.Load(), IQuery.List(), ICriteria => persistent, any instance returned by session, anycollection initializer
 *
 * session.Evict() => Detached
 *   - session.Close()
 *   - session.Clear()
 * Session.Delete() => transient
 *
 * updates are executed when
 *  - session.Flush()
 *  - IQuery.List() and the query could be affected by updates
 *       -> force a flush is return has performed if not auto flush mode FlushMode.Commit
 *  - commiting the database transaction performs a flush
 *
 * optimistic locking
 *  - mechanism of handling concurrent modifications without requiring a lock from the database
 *    each entity get version / timestamp property, before every flush NH checks current timestamp from the database vs
 *    object version, concurrent modifications will fail and will be handled on application level
 */
// ReSharper disable once IdentifierTypo
public class NhRepositorySession : IRepositorySession
{
	/// <summary>
	/// The one session every member works on; it is never replaced, and after Dispose it is closed.
	/// </summary>
	private readonly ISession _session;
	private readonly StatefulSessionWrapper _sWrapper;

	/// <summary>
	/// Wraps the same session as _session, so work done through NhSession and through this class
	/// shares one session state and transaction.
	/// </summary>
	public INhSession NhSession => _sWrapper;


	/// <summary>
	/// Use to create NhRepository from already existing session, no need to dispose repository since you want keep the session only dispose it or control disposal in global context, this should be normally used only by providers
	/// </summary>
	/// <param name="session"></param>
	public NhRepositorySession(ISession session)
	{
		session.ThrowIfNull(nameof(session));
		_session = session;

		/* since sessions are stateful but we will use it in stateless manner meaning that a session should be used for a particular task and disposed after the task is completed
		 flush there is should happen only before explicit flush method call or transaction commit
		- there are following flush modes :
			1.FlushMode.manual
			2.FlushMode.Always
			3.FlushMode.commit
			4.FlushMode.auto*/

		_session.FlushMode = FlushMode.Commit;
		_sWrapper = new StatefulSessionWrapper(session);
	}

	~NhRepositorySession()
	{
		Dispose(false);
	}

	public void Dispose()
	{
		Dispose(true);
	}

	/// <summary>
	/// Only an explicit Dispose call (disposing true) closes the session and connection and raises
	/// Disposed; the finalizer path passes false and releases nothing.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			DisposeSessionWithDbConnection(_session);
			OnDisposed();
		}
	}

	public static void DisposeSessionWithDbConnection(ISession session)
	{
		// many sessions have db connection established, closing the session does not close the connection,
		// it prepares it to be used with different transactions, in [NhRepository wrappers context] if someone
		// would otherwise wrap the session in using(new...) block, it would result in db resource leak, therefore we
		// need also to dispose internal db connection
		var conn = session.Connection;
		// The connection and its state are captured before the session is closed, and only a
		// connection that was open at this point is closed and disposed afterward.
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

	public ISession Session => _session;

	public void WithinTransaction(Action action)
	{
		// Commit happens only if the action returns normally; if the action or Commit throws, the
		// transaction is rolled back, the original exception is rethrown with its stack, and the
		// transaction is disposed on every path. The other three overloads follow the same steps.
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
		{ tx.Dispose(); }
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

	/// <summary>
	/// Get returns null when no row has this id.
	/// </summary>
	public T Find<T>(object id) => _session.Get<T>(id);

	public void Delete<T>(T target)
	{
		// With flush mode Commit the delete is written only when a transaction commits, so it runs
		// inside one.
		WithinTransaction(() => _session.Delete(target));
	}

	public void Save<T>(T entity)
	{
		_session.Save(entity);
		// Flush writes the insert at once, since with flush mode Commit nothing else would send it
		// until a transaction commits.
		_session.Flush();
	}

	public void SaveOrUpdate<T>(T entity)
	{
		_session.SaveOrUpdate(entity);
		_session.Flush();
	}

	public void Update<T>(T entity)
	{
		_session.Update(entity);
		_session.Flush();
	}

	public void SaveMultiple<T>(System.Collections.Generic.IEnumerable<T> items)
	{
		if (items.IsEmpty()) return;
		WithinTransaction(() =>
		{
			int i = 0;
			foreach (var item in items)
			{
				_session.Save(item);
				i += 1;
				// Every 30 saves, the pending inserts are written and the session cache is
				// emptied, which detaches those entities and bounds memory. For 65 items this
				// happens after items 30 and 60, and the final Flush writes the last 5.
				if (i % 30 == 0)
				{
					_session.Flush();
					_session.Clear();
				}
			}

			_session.Flush();
		});
	}

	public void UpdateMultiple<T>(System.Collections.Generic.IEnumerable<T> items)
	{
		if (items.IsEmpty()) return;
		WithinTransaction(() =>
		{
			int i = 0;
			foreach (var item in items)
			{
				_session.Update(item);
				i += 1;
				if (i % 30 == 0)
				{
					_session.Flush();
					_session.Clear();
				}
			}
			_session.Flush();
		});
	}

	/// <summary>
	/// The query is deferred and runs on this session when enumerated, so it must be consumed
	/// before Dispose.
	/// </summary>
	public System.Linq.IQueryable<T> Query<T>()
	{
		return _session.Query<T>();
	}

	protected virtual void OnDisposed()
	{
		Disposed?.Invoke(this);
	}

	public event Action<IRepositorySession> Disposed;
}
