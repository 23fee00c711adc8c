/*
 * Converter whose output has the same type as its input.
 */
namespace Obtarel.Threading
{
  public interface IProcessor<T> : IConverter<T, T>
  {
  }
}
