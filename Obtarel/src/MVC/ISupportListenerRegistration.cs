/*
 * Registers or removes handlers for a named property; each handler is called with the source and a
 * typed value.
 */
using System;

namespace Obtarel.MVC
{
  public interface ISupportListenerRegistration
  {
    void RegisterListener<T>(string propertyName, Action<ISupportListenerRegistration, T> handler);

    void UnRegisterListener<T>(string propertyName, Action<ISupportListenerRegistration, T> handler);
  }
}
