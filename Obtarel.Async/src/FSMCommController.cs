/*
 * Connects a notifying port to message parsers and command producers. Each buffer raised by the
 * port's NewDataReceived event goes into a composite parser, and failures of single parsers are
 * logged. Commands raised by registered producers go to a dispatcher that sends them to the port.
 * Producers of a subtype of IPortCommand are bridged through an intermediate SimpleProducer.
 * Subscriptions are made in the constructor and in AddCommandProducer, and Dispose undoes them
 * before it stops the dispatcher and the parser.
 */
using System;
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Connections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Parsing;
using Obtarel.Threading;

namespace Obtarel.Async
{
    public class FSMCommController : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (FSMCommController));

        private readonly INotifyPort _port;        
        
        // Consumes producers' commands and sends them to port        
        private readonly CommandDispatcher _cmdDispatcher;

        // Consumes port's data and executes parsers until some parser returns error or success response
        private readonly CompositeParserConsumer _compositeParser;

        // Keep references to unsubscribe delegates on disposal
        private readonly List<IProducer<IPortCommand>> _producers = new List<IProducer<IPortCommand>>();
        private readonly List<Action> _cleanupActions = new List<Action>();

        public FSMCommController(INotifyPort port)
        {
            _port = port;            
            _cmdDispatcher = new CommandDispatcher(port);
            _compositeParser = new CompositeParserConsumer(asyncConsumers: false);

            // The overload without arguments subscribes to the parser's failure event, and the
            // port overload subscribes to incoming data.
            AttachHandlers();
            AttachHandlers(port);
        }

        #region Subscriptions

        private void AttachHandlers()
        {
            _compositeParser.SingleParserFailed += CompositeParser_SingleParserFailed;
        }

        private void DetachHandlers()
        {
            _compositeParser.SingleParserFailed -= CompositeParser_SingleParserFailed;
        }

        private void CompositeParser_SingleParserFailed(CompositeParserConsumer cpm, IParserConsumer parser, IParserResult result, IIndexable<byte> data)
        {
            Log.Error("Parser ", parser.ParserName, " failed with error: ", result,
                ". Buffer contains ", data.Length, " bytes");
        }

        private void AttachHandlers(INotifyPort port)
        {
            port.NewDataReceived += Port_DataReceived;
        }

        private void DetachHandlers(INotifyPort port)
        {
            port.NewDataReceived -= Port_DataReceived;
        }

        /// <summary>
        /// Each buffer is passed to the parser synchronously, inside the port's event call.
        /// </summary>
        private void Port_DataReceived(object sender, DataEventArgs e)
        {
            _compositeParser.ConsumeItem(e.Buffer);
        }

        #endregion

        /// <summary>
        /// Adds command producer which port-related commands will be sent to port by automatically (no manual dispatching needed)
        /// </summary>
        /// <param name="producer">Command producer</param>
        public void AddCommandProducer(IProducer<IPortCommand> producer)
        {
            // Adding the same producer twice subscribes it twice, so each of its commands is
            // dispatched twice. Dispose detaches once per list entry, which removes both
            // subscriptions.
            AttachHandlers(producer);
            _producers.Add(producer);            
        }

        /// <summary>
        /// Adds command producer of custom base class. CommController will create some proxy object which will cast custom commands
        /// into IPortCommand commands automatically and send to port.
        /// </summary>
        /// <typeparam name="T">Command custom base type. Must implement in IPortCommand</typeparam>
        /// <param name="producer">Custom command producer</param>
        public void AddCommandProducer<T>(IProducer<T> producer) where T : IPortCommand
        {
            // The bridge producer re-raises each custom command as an IPortCommand. It is
            // registered like any other producer, so its own handler is detached in Dispose.
            var simpleProducer = new SimpleProducer<IPortCommand>();
            EventHandler<ProducedItemEventArgs<T>> handler = (s, e) => simpleProducer.Produce(e.Item);
            producer.ItemProduced += handler;

            AddCommandProducer(simpleProducer);
            // The lambda is kept in a local so that this cleanup action can unsubscribe exactly
            // the same delegate from the custom producer.
            _cleanupActions.Add(() => producer.ItemProduced -= handler);
        }

        private void AttachHandlers(IProducer<IPortCommand> producer)
        {
            producer.ItemProduced += Producer_ItemProduced;
        }

        private void DetachHandlers(IProducer<IPortCommand> producer)
        {
            producer.ItemProduced -= Producer_ItemProduced;
        }

        /// <summary>
        /// Forwards each produced command to the dispatcher within the producer's event call.
        /// </summary>
        private void Producer_ItemProduced(object sender, ProducedItemEventArgs<IPortCommand> e)
        {
            _cmdDispatcher.SendRequest(e.Item);
        }

        /// <summary>
        /// Consumers and parsers are held by the composite parser, which feeds them the port data
        /// in Port_DataReceived.
        /// </summary>
        public void AddMessageConsumer<T>(IConsumer<T> consumer) 
        {
            _compositeParser.AddConsumer(consumer);
        }

        public void AddMessageParser<T>(IParser<T> parser) 
        {
            _compositeParser.AddParser(parser);
        }
        
        #region Disposal

        private bool _disposed;
        private readonly object _disposeLock = new object();

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
            {
                return;
            }

            lock (_disposeLock)
            {
                if (_disposed)
                {
                    return;
                }

                // Handlers are detached before the dispatcher and parser are stopped, so no new
                // port data or commands reach them while they shut down.
                DetachHandlers();
                DetachHandlers(_port);
                
                foreach (var producer in _producers)
                {
                    DetachHandlers(producer);
                }

                _producers.Clear();

                // Runs the unsubscriptions recorded for bridged custom producers.
                foreach (var cleanupAction in _cleanupActions)
                {
                    cleanupAction();
                }

                _cleanupActions.Clear();
                
                _cmdDispatcher.Stop();                
                _compositeParser.Stop();


                _disposed = true;
            }
        }

        #endregion
    }
}
