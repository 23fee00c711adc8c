/*
 * Subscribes to a parent producer when constructed, runs each parent item through the given
 * function and raises the result as its own ItemProduced; Stop unsubscribes from the parent.
 */
using System;

namespace Obtarel.Threading
{
	public class ProducerWrapper<T> : IProducer<T>
	{
		private readonly Func<T, T> _processFn;
		private readonly IProducer<T> _parent;

		public ProducerWrapper(IProducer<T> parent, Func<T, T> processFn)
		{
			this._processFn = processFn;
			this._parent = parent;
			Attach();
		}

		private void Attach()
		{
			_parent.ItemProduced += Parent_ItemProduced;
		}

		private void Detach()
		{
			_parent.ItemProduced -= Parent_ItemProduced;
		}

		private void Parent_ItemProduced(object sender, ProducedItemEventArgs<T> e)
		{
			// Runs on the parent's raising thread; if the function throws, the exception reaches
			// the parent's caller and nothing is raised.
			var processedItem = _processFn(e.Item);
			ItemProduced?.Invoke(this, new ProducedItemEventArgs<T>(processedItem));
		}

		public event EventHandler<ProducedItemEventArgs<T>> ItemProduced;

		public void Stop()
		{
			Detach();
		}
	}

	public static class ProducerWrapper
	{
		public static ProducerWrapper<T> Create<T>(IProducer<T> parent, Func<T, T> processFn)
		{
			return new ProducerWrapper<T>(parent, processFn);
		}
	}
}
