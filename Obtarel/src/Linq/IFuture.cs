/*
 * Holds a single result, exposed through Value.
 */
namespace Obtarel.Linq
{
  public interface IFuture<T>
  {
    T Value { get; }
  }
}
