/*
 * Waits for a port by feeding both the provider's current port list and its NewPortAvailable event
 * into one FutureValue, which GetResultAsync then awaits with a timeout. Progress goes to the
 * caller's listener at start (0) and on success (100). Cancel ends the wait early. Dispose
 * detaches the event handler and disposes the future.
 */
using System;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Connections.Ports;
using Obtarel.Connections.PortProviders;
using Obtarel.Threading;

namespace Obtarel.Weld.Communication
{
    public class PortProviderFSM : ICancellableFSM<INotifyPort>
    {
        private readonly int _timeoutMs;
        private readonly IPortProvider _portProvider;

        private bool _disposed = false;
        private readonly FutureValue<INotifyPort> _future = new FutureValue<INotifyPort>();
        private readonly object _disposeLock = new object();

        public PortProviderFSM(int timeoutMs, IPortProvider portProvider)
        {
            _portProvider = portProvider;
            _timeoutMs = timeoutMs;
        }




        /// <summary>
        /// Starts the port provider and waits asynchronously for an available port.
        /// </summary>
        /// <param name="stateChangeListener">It notifies the caller about the state of the search.</param>
        public async Task<ProcedureResult<INotifyPort>> GetResultAsync(Action<IStateInfo> stateChangeListener)
        {
            // The handler is attached before Start, so a port announced while the provider starts
            // still reaches the future.
            AttachHandlers();
            var currentState = new StateInfo("Starting port provider", 0M);
            stateChangeListener(currentState);

            try
            {
                _portProvider.Start();

            }
            catch (Exception e)
            {
                // If the provider fails to start, a failure result is returned at once without
                // waiting; the handler stays attached until Dispose.
                return new ProcedureResult<INotifyPort>(
                    PRType.FAILURE,
                    null,
                    new ProcedureError
                    {
                        ShortMessage = "Communication port is not ready",
                        Exception = e,
                        LastState = currentState,
                        ProcedureName = GetType().Name
                    });

            }

            var allAvailablePorts = _portProvider.GetAllAvailablePorts();
            // Only the first listed port is taken; with none listed yet, the wait below depends on
            // the event.
            if (allAvailablePorts.Count > 0)
            {
                _future.SetValue(allAvailablePorts[0]);
            }

            // Returns once a value is set, _timeoutMs elapses or Cancel is called; only the
            // success case reports 100 progress.
            var wrappedPort = await _future.GetValueAsync(_timeoutMs);

            if (wrappedPort.Type == ResultWrapperType.SUCCESS)
            {
                stateChangeListener(new StateInfo($"Found port {wrappedPort.Value.ToStringSafe()}", 100));
            }


            return ProcedureResult.FromResultWrapper(wrappedPort);
        }

        private void AttachHandlers()
        {
            _portProvider.NewPortAvailable += PortProvider_NewPortAvailable;
        }

        private void DetachHandlers()
        {
            _portProvider.NewPortAvailable -= PortProvider_NewPortAvailable;
        }

        private void PortProvider_NewPortAvailable(IPortProvider sender, INotifyPort port)
        {
            _future.SetValue(port);
        }

        public void Cancel()
        {
            _future.CancelWait();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (!disposing) return;

            lock (_disposeLock)
            {
                // Checked again inside the lock so concurrent Dispose calls detach the handler and
                // dispose the future only once.
                if (_disposed) return;
                DetachHandlers();
                _future.Dispose();
                _disposed = true;
            }
        }
    }
}
