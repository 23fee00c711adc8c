/*
 * A named table of entities with a byte id; the generic form hides Entities with a typed IList<T>,
 * so implementers must provide both properties.
 */
using System.Collections;
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Weld.Entities {
    public interface IEntityTable : IConvertibleToTable {
        byte Id { get; set; }

        string Name { get; set; }

        IList Entities { get; }
    }

    public interface IEntityTable<T> : IEntityTable {
        new IList<T> Entities { get; }
    }

}
