/*
 * Connects a C37.118 input channel manager to a pipeline and tears the connection down when the
 * device goes away. The constructor registers the context manager and the converter as stoppable
 * workers with the base, then subscribes the context manager to data, configuration and header
 * frames and the converter to data frames. A DeviceDisconnected event makes the pipeline stop
 * itself. Stop closes the port if it is still connected, undoes every subscription made in Attach,
 * then runs the base stop. A lock-guarded flag makes any Stop call after the first return at once.
 */
using System.Net.Sockets;
using log4net;
using Obtarel.Core;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Concentrator.C37_118.Consumers;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.DevicePipeline
{
    internal class C37118Pipeline : Pipeline
    {
        private readonly C37118InputChannelsManager _inputChanMgr;
        private readonly IConsumer<DataFrame> _c37118toAlvedexConverter;
        private readonly C37118ContextManager _contextManager;
        private volatile bool _stopping;
        private readonly object _stopLock = new object();

        public C37118Pipeline(
            C37118InputChannelsManager inputChanMgr,
            IDataStoreFactory dataStoreFactory,
            C37118ContextManager contextManager,
            IConsumer<DataFrame> c37118toAlvedexConverter, params IStoppable[] workers)
            : base(dataStoreFactory, workers)
        {
            _inputChanMgr = inputChanMgr;
            _c37118toAlvedexConverter = c37118toAlvedexConverter;
            _contextManager = contextManager;

            AddStoppableWorkers(contextManager, c37118toAlvedexConverter);

            // Attach runs only after every field is assigned, because the consumers it subscribes
            // are read from those fields.
            Attach(_inputChanMgr);
        }

        private void Attach(C37118InputChannelsManager mgr)
        {
            Log.Info("Attaching C37118InputChannelsManager...");
            mgr.AddConsumer<DataFrame>(_contextManager);
            mgr.AddConsumer<ConfigurationFrame>(_contextManager);
            mgr.AddConsumer<HeaderFrame>(_contextManager);

            // Data frames reach both the context manager and the converter; configuration and
            // header frames reach only the context manager.
            mgr.AddConsumer<DataFrame>(_c37118toAlvedexConverter);
            mgr.DeviceDisconnected += InputChanMgr_DeviceDisconnected;
        }

        private void Detach(C37118InputChannelsManager mgr)
        {
            Log.Info("Detaching C37118InputChannelsManager...");

            // The handler is removed first so that a disconnect raised during teardown no longer
            // reaches Stop.
            mgr.DeviceDisconnected -= InputChanMgr_DeviceDisconnected;
            mgr.RemoveConsumer<DataFrame>(_contextManager);
            mgr.RemoveConsumer<ConfigurationFrame>(_contextManager);
            mgr.RemoveConsumer<HeaderFrame>(_contextManager);

            mgr.RemoveConsumer<DataFrame>(_c37118toAlvedexConverter);
        }

        private void InputChanMgr_DeviceDisconnected(C37118InputChannelsManager inputChanMgr)
        {
            Log.Info("C37.118 input channel disconnected, stopping");
            Stop();
        }

        public override void Stop()
        {
            // Stop can be reached both from the disconnect handler and from outside; the volatile
            // flag, checked and set under a lock, makes the second call return early.
            lock (_stopLock)
            {
                if (_stopping)
                    return;

                _stopping = true;
            }

            // ClosePort is skipped when the manager already reports no connection, which can be
            // the case when Stop comes from the disconnect handler.
            if (_inputChanMgr.IsConnected)
            {
                Log.Info("Stopping C37118InputChannelsManager...");
                _inputChanMgr.ClosePort();
            }

            Detach(_inputChanMgr);
            base.Stop();
        }
    }
}
