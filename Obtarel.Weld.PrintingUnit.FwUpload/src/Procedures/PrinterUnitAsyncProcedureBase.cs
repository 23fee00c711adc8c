/*
 * Runs a device procedure in two phases. First a port-provider state machine gets a communication
 * port, with a 30000 timeout. Then the subclass's GetResultAsyncInternal works on that port. State
 * updates go to the caller's listener, prefixed with the current phase, and the last one is kept
 * for error reports. Cancel may come from another thread: it sets a flag and cancels the worker
 * last registered through ShouldCancel. Exceptions become Error results, and a port that was
 * obtained is closed on every path.
 */
namespace Obtarel.Weld.PrintingUnit.FwUpload.Procedures
{
    using System;
    using System.Threading.Tasks;
    using log4net;
    using Obtarel.Async;
    using Obtarel.Connections.PortProviders;
    using Obtarel.Connections.Ports;
    using Obtarel.Weld.Communication;

    public abstract class PrinterUnitAsyncProcedureBase<Tresult> : ICancellableFSM<Tresult>
    {
        protected readonly ILog Log;
        private readonly object _cancelLock = new object();
        private readonly object _disposeLock = new object();
        private readonly IPortProvider _portProvider;
        /// <summary>
        /// Both are volatile because Cancel reads the flag before it takes the lock.
        /// </summary>
        private volatile bool _shouldCancel;
        private volatile ICancellable _currentCancellableWorker;
        private bool _disposed;

        public PrinterUnitAsyncProcedureBase(IPortProvider portProvider)
        {
            this.Log = LogManager.GetLogger(this.GetType());
            this._portProvider = portProvider;
        }

        /// <summary>
        /// This overload logs each state's name at Info level.
        /// </summary>
        public Task<ProcedureResult<Tresult>> GetResultAsync()
        {
            return this.GetResultAsync(s =>
            {
                this.Log.Info(s.Name);
            });
        }

        public async Task<ProcedureResult<Tresult>> GetResultAsync(
            Action<IStateInfo> stateChangeListener)
        {
            // capturedState keeps the last wrapped state for error reports. fsmInfo prefixes
            // states with the phase name and is emptied once subclass work begins.
            IStateInfo capturedState = null;
            string fsmInfo = "";
            Action<IStateInfo> stateListenerWrapper = state =>
            {
                capturedState = new StateInfo(fsmInfo + state, state.Progress);
                stateChangeListener(capturedState);
            };

            stateListenerWrapper(new StateInfo("Procedure started", 0));

            INotifyPort port = null;
            try
            {
                fsmInfo = "PortProviderFSM ";
                // This state goes straight to the caller's listener, so capturedState is not
                // changed.
                stateChangeListener(new StateInfo("Waiting for port", 0));
                using (var portGetter = new PortProviderFSM(30000, this._portProvider))
                {
                    // Registering portGetter before the await lets a later Cancel stop the wait.
                    // If cancel was already requested, Canceled is returned before any port is
                    // opened.
                    if (this.ShouldCancel(portGetter))
                    {
                        return ProcedureResult.Canceled<Tresult>();
                    }

                    var connectResult = await portGetter.GetResultAsync(stateListenerWrapper);
                    if (connectResult.Type != PRType.OK)
                    {
                        // The non-OK type is passed on unchanged. Its error gets the last state,
                        // the procedure name and a "While opening port" prefix.
                        return new ProcedureResult<Tresult>(connectResult.Type, default(Tresult),
                            connectResult.ErrorInfo.ChangeStateInfo(capturedState).PrependProcedureName(
                                this.GetType().Name).PrependMessage("While opening port"));
                    }

                    // The port outlives portGetter's disposal and is closed in finally.
                    port = connectResult.Value;
                }

                fsmInfo = "";
                // Subclass work can only be cancelled through workers it registers with
                // ShouldCancel.
                var result = await this.GetResultAsyncInternal(stateListenerWrapper, port);
                stateListenerWrapper(new StateInfo("Procedure finished", 100));
                return result;
            }
            catch (Exception e)
            {
                this.Log.Error(e);
                return new ProcedureResult<Tresult>(PRType.Error, default(Tresult), new ProcedureError
                {
                    Exception = e,
                    ProcedureName = this.GetType().Name,
                    ShortMessage = "Unhandled exception",
                    LastState = capturedState
                });
            }
            finally
            {
                // port is still null when acquisition failed, was cancelled or threw, so nothing
                // is closed.
                port?.Close();
            }
        }
        
        /// <summary>
        /// Checks and registers under the lock that Cancel takes. A worker is therefore either
        /// refused because cancel already happened, or registered before Cancel reads it. A true
        /// result tells the caller to stop.
        /// </summary>
        protected bool ShouldCancel(ICancellable currentCancellable)
        {
            lock (this._cancelLock)
            {
                if (this._shouldCancel)
                {
                    return true;
                }

                this._currentCancellableWorker = currentCancellable;
                return false;
            }
        }

        public void Cancel()
        {
            // Repeated calls return early. Otherwise the flag is set and the current worker is
            // cancelled under the lock.
            if (this._shouldCancel)
            {
                return;
            }

            lock (this._cancelLock)
            {
                this._shouldCancel = true;
                this._currentCancellableWorker?.Cancel();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path does nothing. The second check under the lock makes
            // DisposeManaged run at most once.
            if (this._disposed || !disposing)
            {
                return;
            }

            lock (this._disposeLock)
            {
                if (this._disposed)
                {
                    return;
                }

                this.DisposeManaged();

                this._disposed = true;
            }
        }

        protected abstract Task<ProcedureResult<Tresult>> GetResultAsyncInternal(
            Action<IStateInfo> stateChangeListener, INotifyPort port);

        /// <summary>
        /// Subclasses override this to release their own resources; the base has none.
        /// </summary>
        protected virtual void DisposeManaged()
        {
        }
    }
}
