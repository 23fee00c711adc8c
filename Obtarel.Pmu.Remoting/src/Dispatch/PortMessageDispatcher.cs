/*
 * Carries inter-process messages over a notifying port in both directions. Incoming port buffers
 * go to a composite parser whose DispatcherWrapperParser strips the framing and checks the CRCs.
 * ParseSerializedObject then deserializes the payload as an InterProcMsgWrapper, records receive
 * statistics and raises ItemProduced with the inner message. Outgoing messages passed to
 * ConsumeItem are wrapped, serialized, counted in transmit statistics, framed by
 * DispatcherWrapperCommand and written to the port. Per-type statistics live in concurrent
 * dictionaries keyed by the message's runtime type.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using log4net;
using ProtoBuf;
using Obtarel.Connections.Ports;
using Obtarel.Diagnostics;
using Obtarel.Parsing;
using Obtarel.Pmu.Remoting.Commands;
using Obtarel.Pmu.Remoting.Parsers;
using Obtarel.Threading;
using Obtarel.Extensions;
using Obtarel.Collections;


namespace Obtarel.Pmu.Remoting.Dispatch
{
    public class PortMessageDispatcher : IProducer<IInterProcMessage>, IConsumer<IInterProcMessage>, IQueueConsumer<IInterProcMessage>, IConsumer<System.Collections.Generic.IList<IInterProcMessage>>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PortMessageDispatcher));        
        private readonly INotifyPort _port;

        private readonly IProfiler Profile = Obtarel.Diagnostics.Profiler.GetProfiler("Obtarel.Pmu.Remoting.Dispatch.PortMessageDispatcherProfiler");

        private readonly CompositeParserConsumer _wrapperParser = new CompositeParserConsumer(false);
        private readonly ParserErrorLogger _errorlogger;

        private readonly ConcurrentDictionary<Type, MessageDispatchStatistics> _txStats = new ConcurrentDictionary<Type, MessageDispatchStatistics>();
        private readonly ConcurrentDictionary<Type, MessageDispatchStatistics> _rxStats = new ConcurrentDictionary<Type, MessageDispatchStatistics>();
        private readonly ConcurrentDictionary<Type, MessageDispatchStatistics> _sentStats = new ConcurrentDictionary<Type, MessageDispatchStatistics>();

        private long _rxBytes = 0;
        private long _txBytes = 0;

        /// <summary>
        /// The static constructor runs before any instance is created, so the serializer is
        /// configured before the first message is read or written.
        /// </summary>
        static PortMessageDispatcher()
        {
            SerializationConfiguration.Configure();
        }

        public PortMessageDispatcher(INotifyPort port)
        {
            this._port = port;
            this.AttachHandlers(this._port);
            // The wrapper parser is created with copyResultsForAsyncConsumers false, so it hands
            // over a view of the port buffer. ParseSerializedObject copies that view with ToArray
            // before deserializing.
            this._wrapperParser.AddParser(new DispatcherWrapperParser(copyResultsForAsyncConsumers: false));
            this._wrapperParser.AddConsumer(DelegateConsumer.From<IIndexable<byte>>(this.ParseSerializedObject));
            // The error logger is created after the parser has its parser and consumer in place,
            // and it takes the parser as an argument. Stop stops it before the parser.
            this._errorlogger = new ParserErrorLogger(Log, this._wrapperParser);
            
            // This handler is attached only if debug logging is on at construction time. It logs
            // the first 16 bytes of each buffer that did not parse as Ok.
            if (Log.IsDebugEnabled)
            {
                this._wrapperParser.SingleParserResult += (data, parser, result) =>
                {
                    if (result.Type != ParserResultType.Ok)
                    {
                        using (var sb = Obtarel.Collections.StringBuilderPool.GetPooledObject256("PortMessageDispatcher.SingleParserResult"))
                        {
                            var s = sb.Object;
                            s.Append("Parser result: ");
                            s.Append(result.Type.ToString());
                            s.Append(", data(0..15): ");
                            data.Take(16).ToHexString(s);
                            Log.Debug(s.ToString());
                        }
                    }
                };
            }
        }

        public PortDispatchStatistics GetStatsSnapshot()
        {
            // ToList copies the dictionary entries at this moment, but the
            // MessageDispatchStatistics objects are the live ones, not copies.
            var txStats = _txStats.ToList().Select(k => k.Value).AsIndexable();
            var rxStats = _rxStats.ToList().Select(k => k.Value).AsIndexable();
            return new PortDispatchStatistics(_rxBytes, _txBytes, rxStats, txStats);
        }

        private void ParseSerializedObject(IIndexable<byte> data)
        {
            InterProcMsgWrapper wrapper = null;
            using (Profile.Step("ParseSerializedObject-deserialization"))
            using (MemoryStream ms = new MemoryStream(data.ToArray()))
            {
                wrapper = Serializer.Deserialize<InterProcMsgWrapper>(ms);
            }

            // The receive counts use the payload length after the framing and CRCs have been
            // removed, matching how ConsumeItem counts the serialized length before framing.
            this._rxBytes += data.Length;
            // Statistics are keyed by the inner message's type, not by the wrapper type. The first
            // message of a type creates its entry.
            this._rxStats.GetOrAdd(wrapper.Message.GetType(), t => new MessageDispatchStatistics(t)).Update(data.Length);

            using (Profile.Step("ParseSerializedObject-consuming"))
            {
                OnItemProduced(wrapper.Message);
            }
        }

        private void AttachHandlers(INotifyPort port)
        {            
            port.PortClosed += this.port_PortClosed;
            port.NewDataReceived += this.port_NewDataReceived;
        }

        private void DetachHandlers(INotifyPort port)
        {            
            port.PortClosed -= this.port_PortClosed;
            port.NewDataReceived -= this.port_NewDataReceived;
        }

        /// <summary>
        /// Only the port's events are detached when the port closes. The parser and error logger
        /// keep running until Stop is called.
        /// </summary>
        void port_PortClosed(IPort sender, EventArgs args)
        {
            this.DetachHandlers(sender as INotifyPort);
        }

        void port_NewDataReceived(object sender, DataEventArgs e)
        {
            this._wrapperParser.ConsumeItem(e.Buffer);
        }

        protected virtual void OnItemProduced(IInterProcMessage item)
        {
            if (ItemProduced != null)
            {
                ItemProduced(this, new ProducedItemEventArgs<IInterProcMessage>(item));
            }
        }

        public event EventHandler<ProducedItemEventArgs<IInterProcMessage>> ItemProduced;
        
        /// <summary>
        /// Handlers are detached first, so no new buffers reach the parser while it is being
        /// stopped.
        /// </summary>
        public void Stop()
        {
            this.DetachHandlers(this._port);
            this._errorlogger.Stop();
            this._wrapperParser.Stop();
        }

        public void ConsumeItem(IInterProcMessage item)
        {            
            byte[] bytes = null;
            using (Profile.Step("ConsumeItem-serialization"))
            using (MemoryStream ms = new MemoryStream())
            {
                var wrapper = new InterProcMsgWrapper { Message = item };
                Serializer.Serialize(ms, wrapper);
                bytes = ms.ToArray();
            }

            // Transmit figures count only the serialized wrapper, not the bytes that
            // DispatcherWrapperCommand adds.
            this._txStats.GetOrAdd(item.GetType(), t => new MessageDispatchStatistics(t)).Update(bytes.Length);
            this._txBytes += bytes.Length;

            using (Profile.Step("ConsumeItem-sending"))
            {
                DispatcherWrapperCommand cmd = new DispatcherWrapperCommand(bytes);
                // The port itself is passed to GetBytes, and the resulting frame is written
                // synchronously on the caller's thread.
                this._port.WriteData(cmd.GetBytes(this._port));
            }
        }

        public void ConsumeItem(System.Collections.Generic.IList<IInterProcMessage> item)
        {
            foreach (IInterProcMessage msg in item)
            {
                this.ConsumeItem(msg);
            }
        }
    }
}
