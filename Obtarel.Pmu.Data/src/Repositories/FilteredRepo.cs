/*
 * Provides the common query operations for repositories that narrow another repository's results.
 * A subclass keeps the parent it was built with and implements GetFilteredEntities.
 * GetAllParentEntities exposes the parent's entities as a query that the subclass can build on.
 * Count, lookup by id, first and last entity, and paging all run on that filtered query. The page
 * methods report the total count alongside the requested slice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using NHibernate.Linq;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Data.Repositories
{
    /// <summary> 
    /// 
    /// Defines the interface for filter based queries - i.e. the derived classes
    /// gets a parent IRepo from which all the queries are obtained from the base repo.
    /// 
    /// After execution, the result is simply parsed from the inner most filterering based query
    /// to the parent repo and back down.
    /// </summary>
    internal abstract class FilteredRepo<T> : BaseRepo<T>
    {
        private static readonly IProfiler Profile = Obtarel.Diagnostics.Profiler.GetProfiler("FilteredRepo");

        private readonly IRepo<T> _parentRepo;

        /// <summary>
        /// Built once per element type by reflection as x =&gt; (object)x.Id and then reused, so
        /// LastOrDefault can order by id without rebuilding the expression.
        /// </summary>
        private static readonly Expression<Func<T, object>> _idQuery = CreateIdQuery();

        protected abstract IQueryable<T> GetFilteredEntities();

        public FilteredRepo(NhSessionWrapper sessionWrapper, IRepo<T> parentRepo)
            : base(sessionWrapper)
        {
            _parentRepo = parentRepo;
        }

        protected virtual IQueryable<T> GetAllParentEntities()
        {
            // The parent's FindAll must actually return an IQueryable, otherwise this cast throws
            // InvalidCastException.
            return (IQueryable<T>)_parentRepo.FindAll();
        }

        protected static Expression<Func<T, object>> IdQuery { get { return _idQuery; } }

        private static Expression<Func<T, object>> CreateIdQuery()
        {
            using (Profile.Step("CreateIdQuery"))
            {
                var type = typeof(T);
                var idProp = type.GetProperty("Id");

                var xPar = Expression.Parameter(type, "x");
                return (Expression<Func<T, object>>)Expression.Lambda(Expression.Convert(Expression.Property(xPar, idProp), typeof(object)), xPar);
            }
        }

        /// <summary>
        /// Builds x.Id == idValue for an Id declared as long or long?. In the nullable case the
        /// value is wrapped as long? so both sides of the comparison have the same type. Any other
        /// Id type throws.
        /// </summary>
        private static Expression<Func<T, bool>> GetIdEqualsQuery(long idValue)
        {
            using (Profile.Step("CreateIdQuery"))
            {

                var idProp = typeof(T).GetProperty("Id");

                if (idProp.PropertyType == typeof(long?))
                    return ExpressionHelper.GetEqualsQuery<T, long?>(new long?(idValue), "Id");

                if (idProp.PropertyType == typeof(long))
                    return ExpressionHelper.GetEqualsQuery<T, long>(idValue, "Id");

                throw new InvalidOperationException(
                    "Invalid Id property type - cannot create the Equals expression");

            }
        }

        #region Property Overrides


        public override int Count()
        {
            return GetFilteredEntities().Count();
        }

        public override IEnumerable<T> FindAll()
        {
            return GetFilteredEntities();
        }

        public override T FirstOrDefault()
        {
            return GetFilteredEntities().FirstOrDefault();
        }

        public override T LastOrDefault()
        {
            // The last entity is the one with the highest Id, not the last in any other ordering.
            return GetFilteredEntities().OrderByDescending(IdQuery).FirstOrDefault();
        }

        public override T Find(object id)
        {
            // id must box a long; a boxed int or any other type fails this unboxing cast.
            var theId = (long)id;
            return GetFilteredEntities().FirstOrDefault(GetIdEqualsQuery(theId));
        }

        #endregion


        public override ResultPage<T> GetPage(int start, int count)
        {
            using (Profile.Step("GetPage"))
            {
                // A count of zero returns the shared empty page without querying. A negative count
                // skips Take and returns every entity from start onwards.
                if (count == 0)
                    return ResultPage<T>.Empty;

                IQueryable<T> all = null;
                using (Profile.Step("GetFilteredEntities"))
                {
                    all = GetFilteredEntities();
                }
                // The count is taken before Skip and Take, so totalCount is the full filtered
                // size. With 45 matches, start 20 and count 10, the page holds entities 20 to 29
                // and reports 45.
                var totalCount = all.Count();
                if (start > 0)
                    all = all.Skip(start);

                if (count > 0)
                    all = all.Take(count);

                return new ResultPage<T>(all, totalCount);
            }
        }
        
        public override ResultPage<T> GetPageSorted(int start, int count, string property, bool descending = false)
        {
            using (Profile.Step("GetPageSorted"))
            {
                if (count == 0)
                    return ResultPage<T>.Empty;

                IQueryable<T> all = null;
                using (Profile.Step("GetFilteredEntities"))
                {
                    all = GetFilteredEntities();
                }

                var totalCount = all.Count();
                // Sorting happens after counting and before Skip, so each page is cut from the
                // order of the named property.
                all = all.OrderBy(property, descending);
                if (start > 0)
                    all = all.Skip(start);

                if (count > 0)
                    all = all.Take(count);

                return new ResultPage<T>(all, totalCount);
            }
        }

        public List<ResultPage<T>> GetAllPages(int pageSize, string sortProperty, bool descending = false)
        {
            // Takes the filtered entities and counts them once, then sorts by
            // sortProperty. SplitIntoChunks is then applied with pageSize, and each chunk is
            // turned into a list-backed page carrying the same total.
            var all = GetFilteredEntities();
            var totalCount = all.Count();
            all = all.OrderBy(sortProperty, descending);

            return all.SplitIntoChunks(pageSize).Select(
                chunk => new ResultPage<T>(chunk.ToList(), totalCount)).ToList();
        }
    }
}
