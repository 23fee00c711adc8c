/*
 * A stoppable factory that opens disposable sessions. It hands out repositories bound to a
 * session, or self-managed repositories that take no session.
 */
using System;
using Obtarel.Threading;

namespace Obtarel.Pmu.Entities
{
    public interface IRepoFactory : IStoppable
    {
        IRepoSession OpenSession();
        T GetRepo<T>(IRepoSession session) where T : IRepo;
        T GetSelfManagedRepo<T>() where T : ISelfManagedRepo;
    }
    
    public interface IRepoSession : IDisposable
    {
        IRepoFactory Parent { get; }
    }
}
