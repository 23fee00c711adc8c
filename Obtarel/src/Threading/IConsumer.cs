/*
 * Stoppable sink that takes items one at a time.
 */
namespace Obtarel.Threading
{
  public interface IConsumer<T> : IStoppable
  {
    void ConsumeItem(T item);
  }
}
