using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Entities
{
    public static class IRepoFactoryExt
    {
        /// <summary>
        /// The session opens immediately but is disposed only when the returned sequence is
        /// finished or disposed; a sequence that is never enumerated never closes it.
        /// </summary>
        public static IEnumerable<Tresult> GetStreamWithinSession<Trepo, Tresult>(this IRepoFactory @this, Func<Trepo, IEnumerable<Tresult>> getter)
            where Trepo : IRepo
        {
            var session = @this.OpenSession();

            return TransactionalEnumerable.Create(() => getter(session.GetRepo<Trepo>()), () => session.Dispose());
        }

        public static void WithinSession<T>(this IRepoFactory @this, Action<T> action)
            where T : IRepo
        {
            using (var session = @this.OpenSession())
            {
                var repo = @this.GetRepo<T>(session);
                action(repo);
            }
        }

        public static Tresult WithinSession<T, Tresult>(this IRepoFactory @this, Func<T, Tresult> action)
            where T : IRepo
        {
            using (var session = @this.OpenSession())
            {
                var repo = @this.GetRepo<T>(session);
                return action(repo);
            }
        }
    }

    public static class IRepoSessionExt
    {
        /// <summary>
        /// Simple way to get repo. Internally calls repofactory.GetRepo(session) with appropriate repo instance.
        /// </summary>
        /// <typeparam name="T">Repo instance type</typeparam>
        /// <param name="this">SESSIO PARAM. Note: Passed as 'this' but only SESSION param is passed in lambdas as a convenience. You really don't need this but to pass to repofactory.</param>
        /// <returns></returns>
        public static T GetRepo<T>(this IRepoSession @this) where T : IRepo
        {
            return @this.Parent.GetRepo<T>(@this);
        }

        /// <summary>
        /// Takes ownership of the session and disposes it even when GetRepo or the action throws.
        /// </summary>
        public static void ExecuteAndDispose<T>(this IRepoSession @this, Action<T> action)
            where T : IRepo
        {
            try
            {
                var repo = @this.Parent.GetRepo<T>(@this);
                action(repo);
            }
            finally
            {
                @this.Dispose();
            }
        }

        /// <summary>
        /// On an exception, the finally block still disposes the session, and the default result is
        /// never returned.
        /// </summary>
        public static Tresult GetAndDispose<T, Tresult>(this IRepoSession @this, Func<T, Tresult> action)
            where T : IRepo
        {
            Tresult result = default(Tresult);
            try
            {
                var repo = @this.Parent.GetRepo<T>(@this);
                result = action(repo);
            }
            finally
            {
                @this.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Iterator method: nothing, including GetRepo, runs until enumeration begins, and a
        /// sequence that is never enumerated never disposes the session.
        /// </summary>
        public static IEnumerable<Tresult> GetStreamAndDispose<Trepo, Tresult>(this IRepoSession @this, Func<Trepo, IEnumerable<Tresult>> getter)
            where Trepo : IRepo
        {
            // WARNING: It is not generally safe to mix iterators and try/finally statements.
            // In this case, it is safe because:
            // 1) The try statement is at the beginning of the iterator method, hence, will not be executed separately.
            // 2) All (sane) collections dispose enumerators after completion, so finally statement is executed.
            // Currently ONLY using this for reading, so session data persistence is not required.
            try
            {
                var repo = @this.Parent.GetRepo<Trepo>(@this);
                foreach (var result in getter(repo))
                {
                    yield return result;
                }
            }
            finally
            {
                @this.Dispose();
            }
        }

    }
}
