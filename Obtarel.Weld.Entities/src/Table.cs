/*
 * Holds a table id and its rows of strings, and converts row by row into a SerializableTable.
 */
using System.Linq;
using Obtarel.Collections;

namespace Obtarel.Weld.Entities
{
  public class Table : ITable
  {
    private readonly byte _id;
    private readonly IIndexable<IIndexable<string>> _rows;

    public byte ID
    {
      get { return _id; }
    }

    public IIndexable<IIndexable<string>> Rows
    {
      get { return _rows; }
    }

    public Table( byte tableId, IIndexable<IIndexable<string>> values )
    {
      _id = tableId;
      // The rows are stored as given, without copying.
      _rows = values;
    }

    public SerializableTable ToSerializable()
    {
      // Each row is turned into its own list with ToList, giving the list-of-lists form that
      // SerializableTable holds.
      return new SerializableTable
        {
          Id = ID,
          Rows =
            Rows
            .SelectProjected( i => i.ToList() )
            .ToList()
        };
    }
  }
}
