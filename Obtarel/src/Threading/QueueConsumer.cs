/*
 * Feeds each item of a sequence, in order, to the wrapped per-item consumer on the caller's
 * thread.
 */
using System.Collections.Generic;

namespace Obtarel.Threading
{
	public class QueueConsumer<T> : IConsumer<IEnumerable<T>>
	{
		private readonly IConsumer<T> _impl;
		private volatile bool _stopped;

		public IConsumer<T> ParentConsumer => _impl;

		public QueueConsumer(IConsumer<T> actualConsumer)
		{
			actualConsumer.ThrowIfNull();

			_impl = actualConsumer;
		}

		public void ConsumeItem(IEnumerable<T> items)
		{
			// Stop is checked once per batch, so a batch already being walked is finished.
			if (_stopped)
			{
				return;
			}

			foreach(var item in items)
			{
				_impl.ConsumeItem(item);
			}
		}

		public void Stop()
		{
			_stopped = true;
		}
	}
}
