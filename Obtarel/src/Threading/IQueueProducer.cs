/*
 * Stoppable source whose events carry queued produced items.
 */
using System;

namespace Obtarel.Threading
{
  public interface IQueueProducer<T> : IStoppable
  {
    event EventHandler<ProducedQueueEventArgs<T>> ItemsProduced;
  }
}
