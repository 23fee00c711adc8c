/*
 * Moves consumption of single items onto a dispatcher thread. ConsumeItem hands each item to a
 * NullProcessor that serves as the source. A WorkDispatcher built from that source to the wrapped
 * consumer delivers the items, and nothing is delivered until Start; Stop ends the dispatcher.
 */
using System;

namespace Obtarel.Threading
{
    /// <summary>
    /// An asynchronous consumer: you can ConsumeItem on it but the consumption will actually happen on a different thread.
    /// The Consumer is always synchronous, so it will consume items one by one.
    /// 
    /// The request pattern can be set to:
    ///  - Once an undefined number of items is detected in the queue: try to consume it all at once.
    ///  - Once a defined timeout has elapsed: if there are any items in the queue, consume them all at once.
    /// Then repeat. :)
    /// </summary>
    /// <typeparam name="T">The type of the consumed items</typeparam>
    public class AsyncConsumer<T>: IConsumer<T>, IStoppable
    {
        private readonly NullProcessor<T> _producer;
        private readonly IConsumer<T> _consumer;
        private readonly WorkDispatcher<T> _dispatcher;

        /// <summary>
        /// Protected accessors let subclasses reach the source, target and dispatcher, e.g. to
        /// adjust dispatcher settings.
        /// </summary>
        protected IProducer<T> Source => _producer;

        protected IConsumer<T> Target => _consumer;

        protected WorkDispatcher<T> Dispatcher => _dispatcher;

        /// <summary>
        /// Timeout between checks for new items on the queue, if an item has arrived we consume it
        /// Millis
        /// </summary>
        public int ItemsProducedTimeout { get { return _dispatcher.ItemsProducedTimeout; } set { _dispatcher.ItemsProducedTimeout = value; } }

        /// <summary>
        /// Creates a new consumer. Items are not automatically started: you need to .Start() when done processing.
        /// </summary>
        /// <param name="consumer">The consumer to use when it's time for a consumption</param>
        public AsyncConsumer(IConsumer<T> consumer)
        {
            _producer = new NullProcessor<T>();
            _consumer = consumer;
            // From/To wires the source to the consumer; this dispatcher instance is the one Start
            // and Stop act on.
            _dispatcher = WorkDispatcher.From<T>(_producer).To(consumer);
        }

        /// <summary>
        /// Creates a new consumer. Items are not automatically started: you need to .Start() when done processing.
        /// </summary>
        /// <param name="consumer">The consumer to use when it's time for a consumption</param>
        public AsyncConsumer(Action<T> consumer):this( DelegateConsumer.From(consumer))
        {
        }

        /// <summary>
        /// Adds a new item to the queue so it will be forwarded to the attached consumer.
        /// </summary>
        /// <param name="item"></param>
        public virtual void ConsumeItem(T item)
        {
            // Only pushes into the source; the wrapped consumer is not called on the caller's
            // thread.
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
            // Identical to Stop; any flushing comes from the dispatcher's Stop.
            Stop();
        }
    }
}
