/*
 * Passes each consumed item on unchanged as an ItemProduced event, on the caller's thread, until
 * Stop is called; items after that are dropped.
 */
using System;

namespace Obtarel.Threading
{
	public class NullProcessor<T> : IProcessor<T>
	{
		private volatile bool _stopped;

		public event EventHandler<ProducedItemEventArgs<T>> ItemProduced = (a, b) => { };

		public void ConsumeItem(T item)
		{
			if (_stopped)
			{
				return;
			}

			ItemProduced(this, new ProducedItemEventArgs<T>(item));
		}

		public void Stop()
		{
			_stopped = true;
		}
	}
}
