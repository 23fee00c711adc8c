/*
 * Sorts an IQueryable by a property named at run time. It builds a call to Queryable.OrderBy or
 * OrderByDescending into the query's expression tree, so the query provider translates the sort.
 */
using System.Linq;
using System.Linq.Expressions;

namespace Obtarel.Pmu.Data
{
    /// <summary>
    /// Sorts a query by a property named at run time.
    /// </summary>
    public static class QueryableOrderByExt
    {
        public static IQueryable<T> OrderBy<T>(this IQueryable<T> query, string property, bool descending)
        {
            var x = Expression.Parameter(typeof(T), "x");
            var member = Expression.Property(x, property);
            var call = Expression.Call(typeof(Queryable), descending ? "OrderByDescending" : "OrderBy",
                new[] { typeof(T), member.Type }, query.Expression, Expression.Lambda(member, x));
            return query.Provider.CreateQuery<T>(call);
        }
    }
}
