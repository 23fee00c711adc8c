/*
 * Runs the consumer directly on whichever thread raises the producer's ItemProduced event, with no
 * queue or worker thread of its own. Both dispatcher classes subscribe in their constructor but
 * drop items until Start sets the running flag. Stop clears that flag, then passes IsIdle with a
 * 3000 limit to Watchdog.Wait so that an item already inside the consumer can finish. The queue
 * variant differs only in handing each item to its consumer as a one-element list. The static
 * From(...).To(...) builder picks between the two classes by the consumer's type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace Obtarel.Threading
{
	public class ImmediateWorkDispatcher<T> : IWorkDispatcher
	{
		private static readonly ILog Log = LogManager.GetLogger("ImmediateDispatcher<" + typeof(T).Name + ">");

		private readonly IProducer<T> _producer;
		private readonly IConsumer<T> _consumer;

		private volatile bool _running;
		/// <summary>
		/// Set only while the consumer runs, and IsIdle reads it, so Stop can wait for an item
		/// already in flight.
		/// </summary>
		private volatile bool _consuming;
		private bool IsIdle() { return !_consuming; }

		private readonly object _lock = new object();
		/// <summary>
		/// Records which thread is inside the consumer, so Stop can tell when it is being called
		/// from the consumer itself.
		/// </summary>
		private volatile int _workerThreadId = -1;

		public event ExceptionHandler Exception = (a, b) => { };

		public ImmediateWorkDispatcher(IProducer<T> producer, IConsumer<T> consumer)
		{
			_producer = producer;
			_consumer = consumer;

			AttachHandlers();
		}

		private void AttachHandlers()
		{
			_producer.ItemProduced += Producer_ItemProduced;
		}

		private void DetachHandlers()
		{
			_producer.ItemProduced -= Producer_ItemProduced;
		}

		private void Producer_ItemProduced(object sender, ProducedItemEventArgs<T> e)
		{
			bool run;
			// Reading _running and setting _consuming under the same lock that Stop uses means one
			// of two things happens: Stop sees this call as consuming, or this call sees _running
			// false and skips the item.
			lock (_lock)
			{
				run = _running;
				if (run)
					_consuming = true;
			}
			if (run)
			{
				_workerThreadId = Thread.CurrentThread.ManagedThreadId;
				try
				{
					_consumer.ConsumeItem(e.Item);
				}
				catch (Exception ex)
				{
					// everything is lost anyway.
					_workerThreadId = -1;
					_consuming = false;
					// Both flags are cleared before Exception is raised, so handlers already see
					// the dispatcher as idle; the exception is not rethrown and the item is not
					// retried.
					Exception(this, ex);
				}

				_workerThreadId = -1;
				_consuming = false;
			}
		}

		public void Start()
		{
			_running = true;
		}

		public void Stop()
		{
			lock (_lock)
			{
				_running = false;
			}

			// The wait is skipped when Stop runs on the consumer's own thread, because _consuming
			// cannot clear there until this Stop returns.
			if (_workerThreadId != Thread.CurrentThread.ManagedThreadId)
			{
				Watchdog.Wait(IsIdle, 3000);
			}
		}
	}

	public class ImmediateQueueWorkDispatcher<T> : IWorkDispatcher
	{
		private static readonly ILog Log = LogManager.GetLogger("ImmediateWorkQueueDispatcher<" + typeof(T).Name + ">");

		private readonly IProducer<T> _producer;
		private readonly IConsumer<IList<T>> _consumer;

		private volatile bool _running;
		private volatile bool _consuming;
		private bool IsIdle() { return !_consuming; }

		private readonly object _lock = new object();
		private volatile int _workerThreadId = -1;

		public event ExceptionHandler Exception = (a, b) => { };

		public ImmediateQueueWorkDispatcher(IProducer<T> producer, IConsumer<IList<T>> consumer)
		{
			_producer = producer;
			_consumer = consumer;

			AttachHandlers();
		}

		private void AttachHandlers()
		{
			_producer.ItemProduced += Producer_ItemProduced;
		}

		private void DetachHandlers()
		{
			_producer.ItemProduced -= Producer_ItemProduced;
		}

		private void Producer_ItemProduced(object sender, ProducedItemEventArgs<T> e)
		{
			bool run;
			lock (_lock)
			{
				run = _running;
				if (run)
					_consuming = true;
			}
			if (run)
			{
				_workerThreadId = Thread.CurrentThread.ManagedThreadId;
				try
				{
					_consumer.ConsumeItem(new List<T>(e.Item.AsSingleEnumerable()));
				}
				catch (Exception ex)
				{
					// everything is lost anyway.
					_workerThreadId = -1;
					_consuming = false;
					Exception(this, ex);
				}

				_workerThreadId = -1;
				_consuming = false;
			}
		}

		public void Start()
		{
			_running = true;
		}

		public void Stop()
		{
			lock (_lock)
			{
				_running = false;
			}

			if (_workerThreadId != Thread.CurrentThread.ManagedThreadId)
			{
				Watchdog.Wait(IsIdle, 3000);
			}
		}
	}

	public static class ImmediateWorkDispatcher
	{
		public static ProducerSource<T> From<T>(IProducer<T> producer)
		{
			return new ProducerSource<T>(producer);
		}

		public class ProducerSource<T>
		{
			private readonly IProducer<T> _producer;

			public ProducerSource(IProducer<T> producer)
			{
				_producer = producer;
			}

			public ImmediateWorkDispatcher<T> To(IConsumer<T> consumer)
			{
				return new ImmediateWorkDispatcher<T>(_producer, consumer);
			}

			public ImmediateQueueWorkDispatcher<T> To(IConsumer<IList<T>> consumer)
			{
				return new ImmediateQueueWorkDispatcher<T>(_producer, consumer);
			}
		}
	}
}
