/*
 * Decorates another INotifyPort. Outgoing data passes through a transform function before it is
 * written. Incoming data is fed to a CompositeParserConsumer, and what reaches its delegate
 * consumer is raised again as this wrapper's NewDataReceived. Open state, type, configuration and
 * close notifications come from the wrapped port, with the wrapper as sender. Close closes the
 * wrapped port and then unsubscribes from it.
 */
using System;
using log4net;
using Obtarel.Connections.Ports;
using Obtarel.Parsing;
using Obtarel.Threading;

namespace Obtarel.Connections.Ports
{
    public class PortWrapper : INotifyPort
    {
        private readonly INotifyPort _impl;
        private readonly Func<byte[], byte[]> _outgoingWrapper;
        private readonly CompositeParserConsumer _consumer;

        public INotifyPort ParentPort
        {
            get { return _impl; }
        }

        /// <summary>
        /// The parsers are registered before the delegate consumer that raises NewDataReceived;
        /// with no parsers given, only that consumer is added.
        /// </summary>
        public PortWrapper(INotifyPort parentPort, Func<byte[], byte[]> outgoingWrapper, params IParser<byte[]>[] inputSuperCookieParsers)
        {
            _impl = parentPort;
            _outgoingWrapper = outgoingWrapper;
            _consumer = new CompositeParserConsumer();
            foreach (var parser in inputSuperCookieParsers)
            {
                _consumer.AddParser(parser);
            }
            _consumer.AddConsumer(DelegateConsumer.From<byte[]>(OnNewDataReceived));
            Attach();
        }

        private void Attach()
        {
            _impl.NewDataReceived += _impl_NewDataReceived;
            _impl.PortClosed += _impl_PortClosed;
        }

        private void Detach()
        {
            _impl.NewDataReceived -= _impl_NewDataReceived;
            _impl.PortClosed -= _impl_PortClosed;
        }

        private void _impl_PortClosed(IPort sender, EventArgs args)
        {
            OnPortClosed(args);
        }

        private void _impl_NewDataReceived(object sender, DataEventArgs e)
        {
            _consumer.ConsumeItem(e.Buffer);
        }

        public event EventHandler<DataEventArgs> NewDataReceived;

        protected virtual void OnNewDataReceived(DataEventArgs e)
        {
            NewDataReceived?.Invoke(this, e);
        }

        protected virtual void OnNewDataReceived(byte[] data)
        {
            NewDataReceived?.Invoke(this, new DataEventArgs(data));
        }

        public event PortClosedEventHandler PortClosed;

        protected virtual void OnPortClosed(EventArgs e)
        {
            PortClosed?.Invoke(this, e);
        }

        public PortType PortType
        {
            get { return _impl.PortType; }
        }

        public IPortConfiguration Config
        {
            get { return _impl.Config; }
        }

        public void Open()
        {
            _impl.Open();
        }

        public void Close()
        {
            _impl.Close();
            Dispose();
        }

        public bool IsOpen
        {
            get { return _impl.IsOpen; }
        }

        /// <summary>
        /// Clears the bytes held by the parsers as well as the wrapped port's buffers, so no
        /// partial message survives.
        /// </summary>
        public void ClearBuffers()
        {
            _consumer.ClearInputBuffer();
            _impl.ClearBuffers();
        }

        public byte[] ReadData()
        {
            // Polled reads are not supported; data arrives only through NewDataReceived.
            throw new NotSupportedException();
        }

        public void WriteData(byte[] data)
        {
            // Every write goes through the transform before it reaches the wrapped port.
            data = _outgoingWrapper(data);
            _impl.WriteData(data);
        }

        private static readonly ILog Log = Logger.Get<PortWrapper>();

        /// <summary>
        /// Stops the parser consumer and removes the handlers but, unlike Close, leaves the wrapped
        /// port open.
        /// </summary>
        public void Dispose()
        {
            _consumer.Stop();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            Detach();
        }
    }
}
