/*
 * Runs a device procedure in three stages: it obtains a port through PortProviderFSM with a 30000
 * timeout, reads device info over that port with DeviceInfoGetter, then passes both to the
 * subclass's GetResultAsyncInternal. State updates from each stage go through a wrapper that
 * prefixes the current stage name and remembers the last state, so failure results can report
 * where they stopped. Cancellation is cooperative: before each stage starts, ShouldCancel
 * registers that stage's worker under a lock, and Cancel sets a flag and cancels whichever worker
 * is registered. The port is closed in a finally block on every outcome.
 */
using log4net;
using System;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Connections.Ports;
using Obtarel.Weld.Entities;
using Obtarel.Connections.PortProviders;

namespace Obtarel.Weld.Communication.Procedures
{

    public abstract class AsyncProcedureBase<Tresult> : ICancellableFSM<Tresult>
    {
        protected readonly ILog Log;
        
        private readonly IPortProvider _portProvider;

        /// <summary>
        /// Written only inside _cancelLock; volatile lets Cancel read the flag before taking the
        /// lock.
        /// </summary>
        private volatile bool _shouldCancel;
        private volatile ICancellable _currentCancellableWorker;

        private readonly object _cancelLock = new object();
        
        private readonly object _disposeLock = new object();
        /// <summary>
        /// Guarded by _disposeLock; read once outside the lock and checked again inside it.
        /// </summary>
        private bool _disposed;

        public AsyncProcedureBase(IPortProvider portProvider)
        {
            Log = LogManager.GetLogger(GetType());
            _portProvider = portProvider;
        }
        
        public Task<ProcedureResult<Tresult>> GetResultAsync()
        {
            // The default listener logs each state's Name at Info level.
            return GetResultAsync((s) => 
            {Log.Info(s.Name);});
        }

        public async Task<ProcedureResult<Tresult>> GetResultAsync(Action<IStateInfo> stateChangeListener)
        {

            // capturedState keeps the last prefixed state for error results. The lambda captures
            // the fsmInfo variable itself, so it uses whichever stage prefix is current when a
            // state arrives.
            IStateInfo capturedState = null;
            string fsmInfo = "";

            Action<IStateInfo> stateListenerWrapper = (IStateInfo state) =>
            {
                // The listener gets the stage prefix joined to the state's string form, with its
                // progress carried over.
                capturedState = new StateInfo(fsmInfo + state, state.Progress);
                stateChangeListener(capturedState);
            };

            stateListenerWrapper(new StateInfo("Procedure started"));

            // Declared outside try so finally can close it; it stays null if the port stage fails,
            // and the null-conditional call then skips closing.
            INotifyPort port = null;
            
            try
            {
                fsmInfo = $"{nameof(PortProviderFSM)} ";
                stateChangeListener(new StateInfo("Waiting for port"));
                using (PortProviderFSM portGetter = new PortProviderFSM(30000, _portProvider))
                {
                    // Registers the worker before awaiting it, so a Cancel during the await
                    // reaches this stage; if cancellation was already requested, returns Canceled
                    // without starting it.
                    if (ShouldCancel(portGetter))
                        return ProcedureResult.Canceled<Tresult>();
                    var result = await portGetter.GetResultAsync(stateListenerWrapper);
                    if (result.Type != PRType.Ok)
                    {
                        // Passes a non-Ok result type through and adds the last captured state,
                        // this procedure's name and a message to the error.
                        return new ProcedureResult<Tresult>(result.Type, default(Tresult), 
                            result.ErrorInfo.ChangeStateInfo(capturedState)
                                .PrependProcedureName(GetType().Name)
                                .PrependMessage("While opening port"));
                    }
                    port = result.Value;
                }

                fsmInfo = $"{nameof(DeviceInfoGetter)} ";
                stateListenerWrapper(new StateInfo("Getting device info"));
                DeviceInfo devInfo = null;
                using (var devInfoGetter = new DeviceInfoGetter(port))
                {
                    if (ShouldCancel(devInfoGetter))
                        return ProcedureResult.Canceled<Tresult>();
                    var result = await devInfoGetter.GetResultAsync(stateListenerWrapper);
                    if (result.Type != PRType.Ok)
                    {
                        return new ProcedureResult<Tresult>(result.Type, default(Tresult), 
                            result.ErrorInfo.ChangeStateInfo(capturedState)
                                .PrependProcedureName(GetType().Name)
                                .PrependMessage("While opening port"));
                    }
                    devInfo = result.Value;
                    Log.Info("Device connected: Fw.", devInfo.FwBuildRaw.ToString()
                        , ", S/N ", devInfo.SerialNumber.ToString());
                }
                
                // Empty prefix, so the subclass's states reach the listener without a stage name.
                fsmInfo = "";
                var procedureResult = await GetResultAsyncInternal(stateListenerWrapper, port, devInfo);
                // Reported whenever the subclass stage returns, whatever its result type.
                stateListenerWrapper(new StateInfo("Procedure finished", 100));
                return procedureResult;

            }

            catch (Exception ex)
            {
                Log.Error(ex);
                // Any exception, from a stage, the subclass or the listener, becomes GeneralError
                // carrying the last captured state.
                return new ProcedureResult<Tresult>(PRType.GeneralError, default(Tresult), new ProcedureError
                {
                    Exception = ex,
                    ProcedureName = GetType().Name,
                    ShortMessage = "Unhandled exception",
                    LastState = capturedState
                });
            }
            finally
            {
                port?.Close();
            }
        }

        /// <summary>
        /// Returns true if cancellation was requested; otherwise records the worker for Cancel. The
        /// shared lock means a worker is either refused here or registered in time for Cancel to
        /// stop it.
        /// </summary>
        protected bool ShouldCancel(ICancellable currentCancellable)
        {
            lock (_cancelLock)
            {
                if (_shouldCancel)
                    return true;

                _currentCancellableWorker = currentCancellable;
                return false;
            }
        }

        public void Cancel()
        {
            if (_shouldCancel)
                return;
            lock (_cancelLock)
            {
                _shouldCancel = true;
                var cancellableWorker = _currentCancellableWorker;
                cancellableWorker?.Cancel();
            }

        }


        protected abstract Task<ProcedureResult<Tresult>> GetResultAsyncInternal(Action<IStateInfo> stateChangeListener, INotifyPort port, DeviceInfo deviceInfo);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;

            // Second check inside the lock makes DisposeManaged run at most once under concurrent
            // Dispose calls.
            lock (_disposeLock)
            {
                if (_disposed)
                    return;

                DisposeManaged();
                _disposed = true;
            }
        }

        /// <summary>
        /// Subclass hook for releasing resources; the base version does nothing.
        /// </summary>
        protected virtual void DisposeManaged()
        {
        }
    }
}
