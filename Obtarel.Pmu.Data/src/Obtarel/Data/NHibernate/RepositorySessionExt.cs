using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Data.NHibernate
{
    /// <summary>
    /// Reads of whole tables through a repository session.
    /// </summary>
    public static class RepositorySessionExt
    {
        public static IEnumerable<T> FindAll<T>(this IRepositorySession session) => session.Query<T>();

        /// <summary>
        /// The first row of the table, or null; it throws when the table is missing.
        /// </summary>
        public static T FindAny<T>(this IRepositorySession session) => session.Query<T>().FirstOrDefault();
    }
}
