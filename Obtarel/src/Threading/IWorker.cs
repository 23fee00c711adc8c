/*
 * Unit that can be started and stopped and reports exceptions through an event.
 */
namespace Obtarel.Threading
{
  public interface IWorker : IStoppable
  {
    void Start();

    event ExceptionHandler Exception;
  }
}
