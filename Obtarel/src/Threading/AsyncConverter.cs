/*
 * Runs a list-to-item converter on a dispatcher thread and republishes its output. Lists passed to
 * ConsumeItem go into a NullProcessor source, and a QueueWorkDispatcher<Tfrom> feeds them to the
 * wrapped converter. Whatever the converter raises through ItemProduced is re-raised by this
 * object, so it can sit in a chain as both consumer and producer. Start begins dispatching, and
 * Stop stops the source and then the dispatcher.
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
    /// An asynchronous converter: you can ConsumeItem on it but the conversion will actually happen on a different thread.
    /// The converted items are forwarded through the ItemProduced event.
    /// </summary>
    /// <typeparam name="Tfrom">The type of the items in the consumed lists</typeparam>
    /// <typeparam name="Tto">The type of the produced items</typeparam>
    public class AsyncConverter<Tfrom, Tto>: IConverter<IList<Tfrom>, Tto>, IConsumer<IList<Tfrom>>, IStoppable, IProducer<Tto>
    {
        private readonly NullProcessor<IList<Tfrom>> _producer;
        private readonly IConverter<IList<Tfrom>, Tto> _consumer;
        private readonly QueueWorkDispatcher<Tfrom> _dispatcher;

        protected IProducer<IList<Tfrom>> Source => _producer;

        protected IConverter<IList<Tfrom>, Tto> Target => _consumer;

        protected QueueWorkDispatcher<Tfrom> Dispatcher => _dispatcher;

        public AsyncConverter(IConverter<IList<Tfrom>, Tto> consumer)
        {
            _producer = new NullProcessor<IList<Tfrom>>();
            _consumer = consumer;
            // Subscribed once and never removed; outputs are forwarded on whichever thread the
            // converter raises them.
            _consumer.ItemProduced += _consumer_ItemProduced;
            // Constructed directly rather than through WorkDispatcher.From, with the converter as
            // the consumer end.
            _dispatcher = new QueueWorkDispatcher<Tfrom>(_producer, _consumer);
        }

        /// <summary>
        /// The empty default handler lets the event be raised without a null check.
        /// </summary>
        public event EventHandler<ProducedItemEventArgs<Tto>> ItemProduced = delegate { };

        public int OptimalQueueLengthForConsumer { get { return _dispatcher.OptimalQueueLengthForConsumer; } set { _dispatcher.OptimalQueueLengthForConsumer = value; } }

        /// <summary>
        /// Timeout between checks for new items on the queue, if an item has arrived we consume it
        /// </summary>
        public int ItemsProducedTimeout { get { return _dispatcher.ItemsProducedTimeout; } set { _dispatcher.ItemsProducedTimeout = value; } }

        private void _consumer_ItemProduced(object sender, ProducedItemEventArgs<Tto> e)
        {
            // Passes the converter's sender through, so subscribers see the inner converter rather
            // than this object as the sender.
            ItemProduced(sender, e);
        }


        /// <summary>
        /// Adds a new item to the queue so it will be forwarded to the attached consumer.
        /// </summary>
        /// <param name="items"></param>
        public virtual void ConsumeItem(IList<Tfrom> items)
        {
            _producer.ConsumeItem(items);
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
            // The source is stopped first, then the dispatcher.
            _producer.Stop();
            _dispatcher.Stop();
        }
    }
}
