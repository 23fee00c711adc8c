/*
 * Receiving end that accepts pushed data of type T.
 */
namespace Obtarel.Remoting
{
  public interface IClient<T>
  {
    void PushReceivedData(T data);
  }
}
