/*
 * Exposes an object as one row of string cells, which can also be assigned.
 */
using Obtarel.Collections;

namespace Obtarel.Weld.Entities {
    public interface IConvertibleToTableRow {
        IIndexable<string> AsTableRow { get; set; }
    }
}
