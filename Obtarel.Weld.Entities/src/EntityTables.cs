/*
 * Tables of entities that convert to and from rows of strings. EntityTableBase keeps the entity
 * list and turns it into rows through each entity's AsTableRow. Setting AsTable replaces the whole
 * list, creating one new entity per row and handing it that row. Each subclass returns its
 * entity's static column names, and the cell order in every row follows those names.
 */
using System.Collections;
using System.Collections.Generic;
using Obtarel.Collections;

namespace Obtarel.Weld.Entities
{
  public abstract class EntityTableBase<T> : IEntityTable<T> where T : IConvertibleToTableRow, new()
  {
    private readonly List<T> _entities = new List<T>();

    public abstract IIndexable<string> ColumnNames { get; }

    public byte Id { get; set; }

    public string Name { get; set; }

    public IList<T> Entities
    {
      get { return _entities; }
    }

    /// <summary>
    /// The non-generic view returns the same list instance, so changes made through either view are
    /// shared.
    /// </summary>
    IList IEntityTable.Entities
    {
      get { return _entities; }
    }

    public IIndexable<IIndexable<string>> AsTable
    {
      get { return Entities.AsIndexable().SelectProjected( e => e.AsTableRow ); }
      set
      {
        // Null is rejected before the list is cleared, so a null value leaves the existing
        // entities in place. Otherwise the old entities are discarded rather than merged with the
        // new rows.
        value.ThrowIfNull();
        _entities.Clear();
        _entities.AddRange(
          value.SelectProjected(
            row =>
              {
                // Needs the new() constraint on T; each row gets a fresh entity that then reads
                // its own fields from the row.
                var entry = new T();
                entry.AsTableRow = row;
                return entry;
              }
            )
          );
      }
    }
  }

  public class NamedCodedEntityTable : EntityTableBase<NamedCodedEntity>
  {
    public override IIndexable<string> ColumnNames
    {
      get { return NamedCodedEntity.ColumnNames; }
    }
  }

  public class NamedEntity : IConvertibleToTableRow
  {
    private static readonly IIndexable<string> _columnNames =
      new[] { "Name" }.AsIndexable();

    public string Name { get; set; }

    public IIndexable<string> AsTableRow
    {
      get { return new[] { Name }.AsIndexable(); }
      set
      {
        value.ThrowIfNull();
        // An empty row leaves Name unchanged, and cells after the first are ignored.
        if (value.Length > 0)
        {
          Name = value[0];
        }
      }
    }

    public static IIndexable<string> ColumnNames
    {
      get { return _columnNames; }
    }
  }

  public class NamedEntityTable : EntityTableBase<NamedEntity>
  {
    public override IIndexable<string> ColumnNames
    {
      get { return NamedEntity.ColumnNames; }
    }
  }

  public class NamedCodedEntity : IConvertibleToTableRow
  {
    private static readonly IIndexable<string> _columnNames =
      new[] { "Code", "Name" }.AsIndexable();

    public string Name { get; set; }

    public string Code { get; set; }

    public IIndexable<string> AsTableRow
    {
      // The getter writes Code then Name, matching the column names, and the setter reads the same
      // positions, so a row round-trips. A row ["A1"] sets only Code and leaves Name as it was.
      get { return new[] { Code, Name }.AsIndexable(); }
      set
      {
        value.ThrowIfNull();
        if (value.Length > 0)
        {
          Code = value[0];
        }
        if (value.Length > 1)
        {
          Name = value[1];
        }
      }
    }

    public static IIndexable<string> ColumnNames
    {
      get { return _columnNames; }
    }
  }
}
