/*
 * Handle passed to a ControlledThreadStart body for the thread it runs on.
 */
namespace Obtarel.Threading
{
  public class ThreadController
  {
  }
}
