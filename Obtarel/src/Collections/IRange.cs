/*
 * A span bounded by a start value and an end value.
 */
namespace Obtarel.Collections
{
  public interface IRange<T>
  {
    T End { get; }

    T Start { get; }
  }
}
