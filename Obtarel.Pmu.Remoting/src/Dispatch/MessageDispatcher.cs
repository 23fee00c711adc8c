/*
 * Joins a port to two queued pipelines. Outgoing messages passed to Dispatch go into a composite
 * producer, and a work dispatcher moves them to the PortMessageDispatcher, which serializes them
 * and writes them to the port. Incoming messages that the PortMessageDispatcher decodes from the
 * port feed a second work dispatcher that delivers them to the registered consumers. The same
 * decoded messages also raise MessageReceived directly from the server's ItemProduced event.
 */
using System;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Threading;

namespace Obtarel.Pmu.Remoting.Dispatch
{
    public class MessageDispatcher
    {
        private readonly ILog Log = LogManager.GetLogger("MessageDispatcher");

        private readonly QueueWorkDispatcher<IInterProcMessage> _loggerDispatcher;
        private readonly CompositeProducer<IInterProcMessage> _producers;

        private readonly QueueWorkDispatcher<IInterProcMessage> _webDispatcher;
        private readonly CompositeConsumer<IInterProcMessage> _consumers;

        private readonly PortMessageDispatcher _server;

        public MessageDispatcher(INotifyPort port)
        {
            _server = new PortMessageDispatcher(port);
            // This handler is attached before the incoming work dispatcher is built on the same
            // server, so MessageReceived fires alongside the queued delivery.
            _server.ItemProduced += Server_ItemProduced;

            _producers = new CompositeProducer<IInterProcMessage>();            
            // This is the outgoing path: Dispatch pushes items into _producers, and the dispatcher
            // hands them to _server.ConsumeItem.
            _loggerDispatcher = WorkDispatcher.From<IInterProcMessage>(_producers).To(_server);
            _loggerDispatcher.ItemsProducedTimeout = -1; 
            _loggerDispatcher.OptimalQueueLengthForConsumer = 1;
            _loggerDispatcher.Start();            

            _consumers = new CompositeConsumer<IInterProcMessage>();            
            // This is the incoming path: items produced by _server are queued to _consumers.
            _webDispatcher = WorkDispatcher.From<IInterProcMessage>(_server).To(_consumers);
            _webDispatcher.ItemsProducedTimeout = -1;
            _webDispatcher.OptimalQueueLengthForConsumer = 1;
            _webDispatcher.Start();         
            
        }

        /// <summary>
        /// Runs inside the server's ItemProduced event, so MessageReceived handlers run on the
        /// thread that raised that event.
        /// </summary>
        void Server_ItemProduced(object sender, ProducedItemEventArgs<IInterProcMessage> e)
        {
            this.OnMessageReceived(e.Item);
        }

        public event Action<MessageDispatcher, IInterProcMessage> MessageReceived;

        protected void OnMessageReceived(IInterProcMessage msg)
        {
            if (this.MessageReceived != null)
            {
                this.MessageReceived(this, msg);
            }
        }

        /// <summary>
        /// Adapts producer of specific type to inter process msg producer
        /// </summary>
        public MessageDispatcher AddProducer<T>(IProducer<T> producer) where T : IInterProcMessage
        {
            // Both Add methods return this, so registrations can be chained.
            _producers.AddProducer(producer);
            return this;
        }

        /// <summary>
        /// Adapts consumer of specific type to inter process msg consumer
        /// </summary>
        public MessageDispatcher AddConsumer<T>(IConsumer<T> consumer) where T : IInterProcMessage
        {
            _consumers.AddConsumer(consumer);
            return this;
        }

        /// <summary>
        /// Passes the message to inter process consumers
        /// </summary>        
        public void Dispatch(IInterProcMessage msg)
        {
            // Raising the event on _producers is what feeds the outgoing work dispatcher. Nothing
            // is written to the port on this thread.
            _producers.OnItemProduced(new ProducedItemEventArgs<IInterProcMessage>(msg));           
        }
        
        public PortMessageDispatcher PortDispatcher
        {
            get { return _server; }
        }

        /// <summary>
        /// The two work dispatchers are stopped first and the server last. The server's Stop is
        /// what detaches the port handlers.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping MessageDispatcher");

            Log.Info("  - Stopping LoggerDispatcher");
            _loggerDispatcher.Stop();

            Log.Info("  - Stopping WebDispatcher");
            _webDispatcher.Stop();

            Log.Info("  - Stopping PortDispatcher");
            _server.Stop();
            Log.Info("Stopping MessageDispatcher done");
        }
    }
}
