/*
 * Untyped base of the keyed stores, so stores of any key and value type can be held together.
 */
namespace Obtarel.Caching
{
  public interface IStore
  {
  }
}
