/*
 * Shared contract for anything that can be told to stop.
 */
namespace Obtarel.Threading
{
  public interface IStoppable
  {
    void Stop();
  }
}
