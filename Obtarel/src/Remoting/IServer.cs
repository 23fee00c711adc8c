/*
 * Accepts the registration of clients for data of type T.
 */
namespace Obtarel.Remoting
{
  public interface IServer<T>
  {
    void RegisterClient(IClient<T> client);
  }
}
