/*
 * Progress callback signature that carries only the sender.
 */
namespace Obtarel.Threading
{
  public delegate void ThreadProgress(object sender);
}
