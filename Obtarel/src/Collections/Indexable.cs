/*
 * An indexable over the items given, e.g. a fixed table written in place.
 */
namespace Obtarel.Collections
{
  public class Indexable<T> : ListIndexable<T>
  {
    public Indexable(params T[] items) : base(items)
    {
    }
  }
}
