/*
 * Read-only window of an array: index i reads buffer[offset + i], for length items.
 */
namespace Obtarel.Collections
{
  public class ListOffsetIndexable<T> : OffsetIndexable<T>
  {
    public ListOffsetIndexable(T[] buffer, int offset, int length)
      : base(new ListIndexable<T>(buffer), offset, length)
    {
    }
  }
}
