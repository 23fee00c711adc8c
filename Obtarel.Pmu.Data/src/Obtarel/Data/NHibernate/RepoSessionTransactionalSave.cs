using System;
using NHibernate;

namespace Obtarel.Data.NHibernate
{
    /// <summary>
    /// Saves items through a repository session in one transaction: committed on Dispose, or
    /// rolled back there when a save failed.
    /// </summary>
    public class RepoSessionTransactionalSave : IDisposable
    {
        private readonly IRepositorySession _session;
        private readonly ITransaction _transaction;
        private bool _failed;

        public RepoSessionTransactionalSave(IRepositorySession session)
        {
            _session = session;
            _transaction = session.NhSession.BeginTransaction();
        }

        public void Save<T>(T item)
        {
            try
            {
                _session.Save(item);
            }
            catch
            {
                _failed = true;
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                if (_failed)
                    _transaction.Rollback();
                else
                    _transaction.Commit();
            }
            finally
            {
                _transaction.Dispose();
            }
        }
    }
}
