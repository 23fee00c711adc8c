/*
 * Runs each repository operation in its own freshly opened session from the factory, closing the
 * session when the operation ends. Single results and commands close the session before returning.
 * FindAll and GetEnumerableWithinSession instead hand the close to a transactional enumerable.
 * Successive calls never share a session.
 */
namespace Obtarel.Pmu.Data.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Obtarel.Data.NHibernate;
    using Obtarel.Pmu.Entities;

    /// <summary>
    /// Used to wrap a short living session and return older entities from behing a closed session. 
    /// The entities are NOT associated with any session in this case
    /// </summary>
    public class ShortLivedSessionHelper<Trepo, Tentity>
    where Trepo : IRepo<Tentity>
    {
        private readonly IRepoFactory _repoFactory;

        public ShortLivedSessionHelper(IRepoFactory repoFactory)
        {
            this._repoFactory = repoFactory;
        }

        public IEnumerable<Tresult> GetEnumerableWithinSession<Tresult>(Func<Trepo, IEnumerable<Tresult>> getter)
        {
            var session = this._repoFactory.OpenSession();
            // The session opens at once but is not disposed here. Disposal is passed to
            // TransactionalEnumerable as its second callback, so the session stays open until that
            // callback runs.
            return TransactionalEnumerable.Create(() => getter(session.GetRepo<Trepo>()), () => session.Dispose());
        }

        public Tresult GetWithinSession<Tresult>(Func<Trepo, Tresult> getter)
        {
            using (var session = this._repoFactory.OpenSession())
            {
                return getter(session.GetRepo<Trepo>());
            }
        }

        public void DoWithinSession(Action<Trepo> action)
        {
            using (var session = this._repoFactory.OpenSession())
            {
                action(session.GetRepo<Trepo>());
            }
        }

        // IRepo operations
        public Tentity Find(object id)
        {
            // Like every single-result operation below, this opens and disposes a separate
            // session, so entities from two calls come from different sessions.
            return GetWithinSession(r => r.Find(id));
        }

        public Tentity FirstOrDefault()
        { 
            return GetWithinSession(r => r.FirstOrDefault());
        }

        public Tentity LastOrDefault() 
        { 
            return GetWithinSession(r => r.LastOrDefault());
        }

        public IEnumerable<Tentity> FindAll()
        {
            return GetEnumerableWithinSession(r => r.FindAll());
        }

        public ResultPage<Tentity> GetPage(int start, int count) 
        {
            return GetWithinSession(r => r.GetPage(start, count)); 
        }

        public ResultPage<Tentity> GetPageSorted(int start, int count, string property, bool descending = false)
        { 
            return GetWithinSession(r => r.GetPageSorted(start, count, property, descending));
        }

        public int Count()
        {
            return GetWithinSession(r => r.Count());
        }

        public void Save(Tentity item) 
        {
            DoWithinSession(r => r.Save(item));
        }

        public void SaveOrUpdate(Tentity item) 
        {
            DoWithinSession(r => r.SaveOrUpdate(item));
        }

        public void SaveMultiple(IEnumerable<Tentity> items) 
        {
            // The items are enumerated inside the session, so a lazy sequence is evaluated while
            // that session is still open.
            DoWithinSession(r => r.SaveMultiple(items));
        }

        public void Update(Tentity item) 
        {
            DoWithinSession(r => r.Update(item));
        }

        public void UpdateMultiple(IEnumerable<Tentity> items) 
        {
            DoWithinSession(r => r.UpdateMultiple(items));
        }

        public void Delete(Tentity item) 
        {
            DoWithinSession(r => r.Delete(item));
        }
    }
}
