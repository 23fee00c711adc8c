/*
 * Read-only view of elapsed time, in seconds.
 */
namespace Obtarel.Timers
{
  public interface IElapsedTimerView
  {
    double SecondsElapsed { get; }
  }
}
