/*
 * Worker that carries produced items to a consumer.
 */
namespace Obtarel.Threading
{
  public interface IWorkDispatcher : IWorker
  {
  }
}
