/*
 * Disposable wrapper whose target instance can be read and swapped.
 */
using System;

namespace Obtarel.Proxy
{
  public interface IProxy<T> : IDisposable
  {
    T ActualInstance { get; set; }
  }
}
