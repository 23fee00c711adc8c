/*
 * A read-only table identified by a byte ID, holding rows of string cells.
 */
using Obtarel.Collections;

namespace Obtarel.Weld.Entities {
    public interface ITable {
        byte ID { get; }
        IIndexable<IIndexable<string>> Rows { get; }
    }
}
