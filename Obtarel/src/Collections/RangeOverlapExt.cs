namespace Obtarel.Collections
{
  public static partial class RangeExt
  {
    /// <summary>
    /// True when the two closed ranges share at least one value: [1..5] and [5..9] overlap.
    /// </summary>
    public static bool IsOverlappingWith<T>(this Range<T> range, Range<T> other) => range.IntersectWith(other) != null;
  }
}
