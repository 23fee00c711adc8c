/*
 * Signature of a thread body that receives its ThreadController and a state object.
 */
namespace Obtarel.Threading
{
  public delegate void ControlledThreadStart(ThreadController controller, object state);
}
