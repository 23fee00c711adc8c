/*
 * Event data carrying one item raised by an IProducer.
 */
using System;

namespace Obtarel.Threading
{
  public class ProducedItemEventArgs<T> : EventArgs
  {
    public ProducedItemEventArgs(T item)
    {
      Item = item;
    }

    public T Item { get; }
  }
}
