/*
 * Raises ItemProduced synchronously on the thread that calls Produce; when there are no
 * subscribers, the item is dropped.
 */
using System;

namespace Obtarel.Threading
{
	public class SimpleProducer<T> : IProducer<T>
	{
		public event EventHandler<ProducedItemEventArgs<T>> ItemProduced;

		public void Produce(T item)
		{
			ItemProduced?.Invoke(this, new ProducedItemEventArgs<T>(item));
		}

		public void Stop()
		{
		}
	}
}
