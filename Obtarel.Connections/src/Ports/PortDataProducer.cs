/*
 * Turns an INotifyPort into a producer: each buffer the port reports is raised as ItemProduced,
 * and consumed items are written back to the same port. Stop unsubscribes from the port and closes
 * it.
 */
using System;
using log4net;
using Obtarel.Threading;

namespace Obtarel.Connections.Ports
{
    public class PortDataProducer : IPortDataProducer
    {
        private readonly INotifyPort _dataSource;
        private static readonly ILog Log = LogManager.GetLogger(typeof(PortDataProducer));

        public INotifyPort DataSource
        {
            get { return _dataSource; }
        }

        /// <summary>
        /// Starts with an empty handler so it can be invoked without a null check when nothing has
        /// subscribed.
        /// </summary>
        public event EventHandler<ProducedItemEventArgs<byte[]>> ItemProduced = (a, b) => { };

        public PortDataProducer(INotifyPort dataSource)
        {
            dataSource.ThrowIfNull("dataSource");
            _dataSource = dataSource;
            AttachHandlers();
        }

        private void AttachHandlers()
        {
            _dataSource.NewDataReceived += DataSource_NewDataReceived;
        }

        private void DetachHandlers()
        {
            _dataSource.NewDataReceived -= DataSource_NewDataReceived;
        }

        private void DataSource_NewDataReceived(object sender, DataEventArgs e)
        {
            // Zero-length reads are ignored and produce no item.
            if (e.Buffer.Length == 0)
                return;
            ItemProduced(this, new ProducedItemEventArgs<byte[]>(e.Buffer));
        }

        public void ConsumeItem(byte[] item)
        {
            _dataSource.WriteData(item);
        }

        public void Stop()
        {
            DetachHandlers();
            DataSource.Close();
        }
    }
}
