/*
 * Wraps one page of results together with a total count across all pages. The caller supplies that
 * total, and it is not checked against the page size.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;

namespace Obtarel.Pmu.Entities
{
    public class ResultPage<T>
    {
        private readonly int _totalCount;

        public int TotalCount { get { return this._totalCount; } }

        private readonly IIndexable<T> _items;

        public IIndexable<T> Items { get { return this._items; } }

        public ResultPage(IEnumerable<T> results, int totalCount)
        {
            // ToList materializes the sequence once, so a lazy query runs here rather than on each
            // access. A null results argument throws.
            this._items = results.ToList().AsIndexable();
            this._totalCount = totalCount;
        }

        /// <summary>
        /// A single shared empty instance that every access returns.
        /// </summary>
        private static readonly ResultPage<T> _empty = new ResultPage<T>(Enumerable.Empty<T>(), 0);

        public static ResultPage<T> Empty { get { return _empty; } }
    }
}
