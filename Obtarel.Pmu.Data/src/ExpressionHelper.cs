using System;
using System.Linq.Expressions;

namespace Obtarel.Pmu.Data
{
    /// <summary>
    /// Builds query predicates over a property named at run time.
    /// </summary>
    public static class ExpressionHelper
    {
        /// <summary>
        /// x => x.propertyName == value
        /// </summary>
        public static Expression<Func<T, bool>> GetEqualsQuery<T, TValue>(TValue value, string propertyName)
        {
            var x = Expression.Parameter(typeof(T), "x");
            var body = Expression.Equal(Expression.Property(x, propertyName), Expression.Constant(value, typeof(TValue)));
            return Expression.Lambda<Func<T, bool>>(body, x);
        }
    }
}
