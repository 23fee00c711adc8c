/*
 * Same wiring as AsyncConsumer, but the target receives batches as IList<T>. Items pushed through
 * ConsumeItem go to a NullProcessor source, and the QueueWorkDispatcher returned by
 * WorkDispatcher.From(...).To(...) for a list consumer hands them over. The properties forward
 * batch target, timeout, maximum batch length, thread priority and the logging switch straight to
 * the dispatcher, so they read and write its live settings. UsingSettings sets the first two
 * fluently, and Start must be called before anything is delivered.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using log4net;
using Obtarel.Collections;

namespace Obtarel.Threading
{
    /// <summary>
    /// An asynchronous list consumer: you can ConsumeItem on it but the consumption will actually happen on a different thread,
    /// The consumer will now receive a collection of items instead of just a single one.
    /// 
    /// The request pattern can be set to:
    ///  - Once an undefined number of items is detected in the queue: try to consume it all at once.
    ///  - Once a defined timeout has elapsed: if there are any items in the queue, consume them all at once.
    /// Then repeat. :)
    /// </summary>
    /// <typeparam name="T">The type of the consumed items</typeparam>
    public class AsyncListConsumer<T>: IConsumer<T>, IStoppable, IAsyncConsumer
    {
        private readonly NullProcessor<T> _producer;
        private readonly IConsumer<IList<T>> _consumer;
        private readonly QueueWorkDispatcher<T> _dispatcher;

        protected IProducer<T> Source => _producer;

        protected IConsumer<IList<T>> Target => _consumer;

        protected QueueWorkDispatcher<T> Dispatcher => _dispatcher;

        /// <summary>
        /// Pass-through to the dispatcher; UsingSettings writes the same setting.
        /// </summary>
        public int OptimalQueueLengthForConsumer { get { return _dispatcher.OptimalQueueLengthForConsumer; } set{ _dispatcher.OptimalQueueLengthForConsumer = value; } }

        /// <summary>
        /// Timeout between checks for new items on the queue, if an item has arrived we consume it
        /// </summary>
        public int ItemsProducedTimeout { get { return _dispatcher.ItemsProducedTimeout; } set { _dispatcher.ItemsProducedTimeout = value; } }

        /// <summary>
        /// Limit the maximum number of items to flush and send to producer:
        /// this can avoid creating too large TCP messages or avoid type-casting problems because consumer only supports lists up to X elements
        /// </summary>
        public int MaximumNumberOfItemsToSendToProducer { get { return _dispatcher.MaximumNumberOfItemsToSendToConsumer; } set { _dispatcher.MaximumNumberOfItemsToSendToConsumer = value; } }

        /// <summary>
        /// Priority of the dispatcher's thread, read and written on the dispatcher itself.
        /// </summary>
        public ThreadPriority ThreadPriority { get { return _dispatcher.ThreadPriority; } set { _dispatcher.ThreadPriority = value; } }

        public bool NotifyLogWhenInnerListLargerThanMax { get { return _dispatcher.NotifyLogWhenInnerListLargerThanMax; } set { _dispatcher.NotifyLogWhenInnerListLargerThanMax = value; } }

        public AsyncListConsumer(IConsumer<IList<T>> consumer)
        {
            _producer = new NullProcessor<T>();
            _consumer = consumer;
            // For an IList consumer, To yields the QueueWorkDispatcher stored here.
            _dispatcher = WorkDispatcher.From<T>(_producer).To(consumer);
        }


        /// <summary>
        /// The delegate is wrapped in a DelegateConsumer and receives whole lists, one call per
        /// batch.
        /// </summary>
        public AsyncListConsumer(Action<IList<T>> consumer):this( DelegateConsumer.From(consumer))
        {
        }

        /// <summary>
        /// Configures the settings.
        /// </summary>
        /// <param name="maxTimeBetweenFlushesMs"></param>
        /// <param name="minNumberOfPacketsToEnqueue"></param>
        /// <returns></returns>
        public AsyncListConsumer<T> UsingSettings(int maxTimeBetweenFlushesMs, int minNumberOfPacketsToEnqueue)
        {
            // The arguments are assigned in the reverse order: the second argument becomes
            // OptimalQueueLengthForConsumer and the first becomes ItemsProducedTimeout. E.g.
            // UsingSettings(200, 50) sets a 200 ms timeout and a batch target of 50; the method
            // returns this for chaining.
            Dispatcher.OptimalQueueLengthForConsumer = minNumberOfPacketsToEnqueue;
            Dispatcher.ItemsProducedTimeout = maxTimeBetweenFlushesMs;
            return this;
        }
 

        /// <summary>
        /// Adds a new item to the queue so it will be forwarded to the attached consumer.
        /// </summary>
        /// <param name="item"></param>
        public virtual void ConsumeItem(T item)
        {
            // Enqueues only; the list consumer runs later on the dispatcher thread.
            _producer.ConsumeItem(item);
        }

        /// <summary>
        /// Starts the dispatcher
        /// </summary>
        public void Start()
        {
            _dispatcher.Start();
        }

        /// <summary>
        /// Stops the dispatcher, flushing any items in the queue at the moment of Stop() is called.
        /// </summary>
        public void Stop()
        {
            _dispatcher.Stop();
        }

        /// <summary>
        /// Flushes and stops
        /// </summary>
        public void FlushAndStop()
        {
            // Same as Stop; any flushing is the dispatcher's.
            Stop();
        }
    }
}
