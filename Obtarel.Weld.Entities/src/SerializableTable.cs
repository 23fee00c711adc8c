/*
 * Mutable form of a table, an id plus rows of strings, that can be turned into a Table.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;

namespace Obtarel.Weld.Entities
{
  public class SerializableTable
  {
    public byte Id { get; set; }

    public List<List<string>> Rows { get; set; }

    public Table GetTable()
    {
      // Only the outer list is copied; the inner row lists are still shared with this object.
      var copiedRows = new List<List<string>>( Rows );
      return new Table(
        Id,
        copiedRows.Select( r => r.AsIndexable() ).AsIndexable()
        );
    }

    public SerializableTable()
    {
      Rows = new List<List<string>>();
    }
  }
}
