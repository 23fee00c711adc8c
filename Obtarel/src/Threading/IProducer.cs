/*
 * Stoppable source that raises an event for each produced item.
 */
using System;

namespace Obtarel.Threading
{
  public interface IProducer<T> : IStoppable
  {
    event EventHandler<ProducedItemEventArgs<T>> ItemProduced;
  }
}
