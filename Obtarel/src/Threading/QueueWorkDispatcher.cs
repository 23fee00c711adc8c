/*
 * Producers push items, singly or as lists, into a concurrent queue and wake a dedicated
 * background worker thread once the queued count reaches OptimalQueueLengthForConsumer. The worker
 * waits on that signal or on ItemsProducedTimeout, then hands the consumer batches of at most
 * MaximumNumberOfItemsToSendToConsumer items. Handlers are attached in Start, so items produced
 * before Start are not queued. Stop detaches the producers, allows up to 30 seconds for the queue
 * to drain, then ends and joins the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Obtarel.Diagnostics;
using Obtarel.Log4Net;
using Obtarel.Timers;

namespace Obtarel.Threading
{
	public class QueueWorkDispatcher<T> : IWorkDispatcher
	{
		private static readonly GuidLog Log = GuidLog.Create("Obtarel.Threading.QueueWorkDispatcher." + typeof(T).Name);
		private static readonly IProfiler Profile = Obtarel.Diagnostics.Profiler.GetProfiler("Obtarel.Threading.QueueWorkDispatcher." + typeof(T).Name);

		private readonly IProducer<T> _singleProducer;
		private readonly IProducer<IList<T>> _listProducer;

		private readonly IConsumer<IList<T>> _consumer;

		private readonly ConcurrentQueue<T> _queuedItems = new ConcurrentQueue<T>();
		private readonly AutoResetEvent _itemProducedEvent = new AutoResetEvent(false);

		private readonly object _startStopLock = new object();

		private volatile bool _running;
		private volatile bool _ending;
		private volatile bool _consuming;

		private int _numberOfItemsInQueue;
		private int _optimalQueueLength = 1;
		private int _maxNumberOfItemsToSendToConsumer = int.MaxValue;
		private Thread _workerThread;
		private ThreadPriority _priority = ThreadPriority.BelowNormal;

		/// <summary>
		/// This list is reused for every batch, so the list the consumer receives is cleared and
		/// refilled on the next dequeue; the consumer must not keep it after ConsumeItem returns.
		/// </summary>
		private readonly List<T> _tempList = new List<T>(128);

		public event ExceptionHandler Exception = (a, b) => { };

		private QueueWorkDispatcher()
		{
			// These defaults replace the field initializers, so a new dispatcher sends at most 64
			// items per call and waits with no timeout (-1 is infinite for WaitOne).
			OptimalQueueLengthForConsumer = 1;
			ItemsProducedTimeout = -1;
			MaximumNumberOfItemsToSendToConsumer = 64;
		}

		public QueueWorkDispatcher(IProducer<IList<T>> listProducer, IConsumer<IList<T>> consumer)
			: this()
		{
			_listProducer = listProducer;
			_consumer = consumer;
		}

		public QueueWorkDispatcher(IProducer<T> producer, IConsumer<IList<T>> consumer)
			: this()
		{
			_singleProducer = producer;
			_consumer = consumer;
		}

		private void AttachHandlers()
		{
			if (_singleProducer != null)
			{
				_singleProducer.ItemProduced += Producer_ItemProduced;
			}

			if (_listProducer != null)
			{
				_listProducer.ItemProduced += Producer_ItemProduced;
			}
		}

		private void DetachHandlers()
		{
			if (_singleProducer != null)
			{
				_singleProducer.ItemProduced -= Producer_ItemProduced;
			}

			if (_listProducer != null)
			{
				_listProducer.ItemProduced -= Producer_ItemProduced;
			}
		}

		/// <summary>
		/// Items will be dispatched to consumer from the queue as soon as at least this many will be enqueued. Defaults to 1.
		/// </summary>
		public int OptimalQueueLengthForConsumer
		{
			get { return _optimalQueueLength; }
			set
			{
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException("Queue length must be at least 1");
				}

				_optimalQueueLength = value;
			}
		}

		public int ItemsProducedTimeout { get; set; }

		public bool NotifyLogWhenInnerListLargerThanMax { get; set; }

		public int MaximumNumberOfItemsToSendToConsumer
		{
			get { return _maxNumberOfItemsToSendToConsumer; }
			set
			{
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException("value", "Number of items to send cannot be zero or negative");
				}

				_maxNumberOfItemsToSendToConsumer = value;
			}
		}

		public ThreadPriority ThreadPriority
		{
			get { return _priority; }
			set { _priority = value; }
		}

		private void Producer_ItemProduced(object sender, ProducedItemEventArgs<IList<T>> e)
		{
			Log.Debug("Enqueueing ", e.Item.Count, " items");
			foreach (var item in e.Item)
			{
				_queuedItems.Enqueue(item);

				Interlocked.Increment(ref _numberOfItemsInQueue);
			}

			// The worker is signalled once per list, after all of its items are counted. Example:
			// with a threshold of 3 and 0 queued, a list of 5 items brings the count to 5 and
			// wakes the worker.
			if (_numberOfItemsInQueue >= OptimalQueueLengthForConsumer)
			{
				Log.Debug("Signalling");
				_itemProducedEvent.Set();
			}
		}

		private void Producer_ItemProduced(object sender, ProducedItemEventArgs<T> e)
		{
			Log.Debug("Enqueueing 1 item");
			_queuedItems.Enqueue(e.Item);

			Interlocked.Increment(ref _numberOfItemsInQueue);

			if (_numberOfItemsInQueue >= OptimalQueueLengthForConsumer)
			{
				Log.Debug("Signalling");
				_itemProducedEvent.Set();
			}
		}

		#region IWorker Members

		public void Start()
		{
			if (_running)
			{
				return;
			}

			lock (_startStopLock)
			{
				if (_running)
				{
					return;
				}

				// A Stop called from the worker thread leaves _ending true until the old worker
				// loop exits; waiting here keeps a new worker from seeing that flag and quitting
				// at once.
				while (_ending)
				{
					Thread.Sleep(20);
				}

				AttachHandlers();

				_workerThread = ThreadManager.CreateNew(WorkerLoop, "QueueWorkDispatcher<" + typeof(T).Name + ">");
				_workerThread.IsBackground = true;
				_workerThread.Priority = ThreadPriority;
				_workerThread.Start();

				if (_numberOfItemsInQueue >= OptimalQueueLengthForConsumer)
				{
					_itemProducedEvent.Set();
				}

				_running = true;
			}
		}

		public void Stop()
		{
			if (_ending)
			{
				return;
			}

			lock (_startStopLock)
			{
				if (_ending)
				{
					return;
				}

				DetachHandlers();

				var workerThread = _workerThread;
				if (workerThread == null)
				{
					Log.Error("Worker thread is null");
					return;
				}

				// The worker cannot join itself, so a Stop from inside the consumer only flags the
				// end and returns. The worker loop then exits once the consumer returns, and it
				// clears _ending.
				if (Thread.CurrentThread == workerThread)
				{
					_ending = true;
					_itemProducedEvent.Set();

					_workerThread = null;
					_running = false;
					return;
				}

				// wake up worker, just in case
				_itemProducedEvent.Set();

				// wait for queue to empty
				var stopwatch = ElapsedTimer.Create(true);
				while (stopwatch.SecondsElapsed < 30)
				{
					// Both checks are needed: the queue empties as soon as the worker dequeues a
					// batch, while the consumer may still be working on that batch.
					if (_queuedItems.IsEmpty && _consuming == false)
					{
						break;
					}

					Thread.Sleep(20);
					// just in case worker died but queue isnt empty
					_itemProducedEvent.Set();
				}

				_ending = true;
				_itemProducedEvent.Set();

				workerThread.Join(60 * 1000);
				if (_workerThread.IsAlive)
				{
					Log.Error("FATAL: Aborting worker thread");
					workerThread.Abort();
				}

				_workerThread = null;
				_ending = false;
				_running = false;
			}
		}
		#endregion

		private void WorkerLoop()
		{
			while (!_ending)
			{
				// WaitOne returns either on the signal or when the timeout passes, and in both
				// cases whatever is queued is taken, so a timeout flushes a partial batch.
				// Example: with a threshold of 10 and a timeout of 500, three queued items are
				// sent after 500 ms.
				_itemProducedEvent.WaitOne(ItemsProducedTimeout, false);

				if (_ending)
				{
					return;
				}

				var itemList = DequeueItemsSafe();
				while (itemList.Count > 0 && !_ending)
				{
					_consuming = true;
					try
					{
						using (Profile.Step("ConsumeItem"))
						{
							_consumer.ConsumeItem(itemList);
						}
					}
					catch (Exception e)
					{
						Exception(this, e);
					}

					_consuming = false;

					// Draining continues only while a threshold's worth of items is queued;
					// otherwise clearing the list ends the inner loop and the worker waits again.
					if (_numberOfItemsInQueue >= OptimalQueueLengthForConsumer)
					{
						itemList = DequeueItemsSafe();
					}
					else
					{
						itemList.Clear();
					}
				}
			}

			_ending = false;
		}

		private IList<T> DequeueItemsSafe()
		{
			var maxItemsToSend = MaximumNumberOfItemsToSendToConsumer;
			T queuedItem = default(T);

			_tempList.Clear();

			if (NotifyLogWhenInnerListLargerThanMax)
			{
				var currentNumberOfItems = _numberOfItemsInQueue;
				if (maxItemsToSend < currentNumberOfItems)
				{
					Log.Info("Outgoing queue length is limited to ", maxItemsToSend.ToString(), ", queue contains ", currentNumberOfItems.ToString(), " items");
				}
			}

			// The pre-decrement limits the batch to maxItemsToSend items: with 64 the test sees 63
			// down to 0, which allows 64 dequeues. It stops earlier if the queue empties or
			// _ending is set.
			while (--maxItemsToSend >= 0 && !_ending && _queuedItems.TryDequeue(out queuedItem))
			{
				Interlocked.Decrement(ref _numberOfItemsInQueue);
				_tempList.Add(queuedItem);
			}

			return _tempList;
		}

		/// <summary>
		/// maxTimeBetweenFlushes becomes the WaitOne timeout in milliseconds, and
		/// minNumberOfPacketsToEnqueue becomes the signalling threshold; the threshold setter
		/// throws for values below 1.
		/// </summary>
		public QueueWorkDispatcher<T> UsingSettings(int maxTimeBetweenFlushes, int minNumberOfPacketsToEnqueue)
		{
			OptimalQueueLengthForConsumer = minNumberOfPacketsToEnqueue;
			ItemsProducedTimeout = maxTimeBetweenFlushes;
			return this;
		}
	}
}
