/*
 * Exposes an object as settable rows of string cells, together with its column names.
 */
using Obtarel.Collections;

namespace Obtarel.Weld.Entities {
    public interface IConvertibleToTable {
        IIndexable<IIndexable<string>> AsTable { get; set; }
        IIndexable<string> ColumnNames { get; }
    }
}
