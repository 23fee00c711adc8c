/*
 * Event data carrying a batch of items raised by an IQueueProducer.
 */
using System;
using System.Collections.Generic;

namespace Obtarel.Threading
{
  public class ProducedQueueEventArgs<T> : EventArgs
  {
    public ProducedQueueEventArgs(IList<T> items)
    {
      Items = items;
    }

    public IList<T> Items { get; }
  }
}
