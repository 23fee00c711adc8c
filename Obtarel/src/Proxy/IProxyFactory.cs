/*
 * Wraps an instance of the interface type in a new proxy.
 */
namespace Obtarel.Proxy
{
  public interface IProxyFactory<Tinterface>
  {
    IProxy<Tinterface> CreateProxy(Tinterface item);
  }
}
