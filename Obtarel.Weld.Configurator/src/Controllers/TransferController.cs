/*
 * Runs one transfer to or from the device for an ITransferForm, as RecordDownloadController does
 * for downloads: the view's start request takes a fresh port provider and the view's input, the
 * procedure comes from the form's FSM getter, progress and the result or error go back to the
 * view, and the port is stopped and released at the end of every run. FlashDownloadController
 * runs its flash dump the same way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Connections.PortProviders;
using Obtarel.Weld.Configurator.Forms;

namespace Obtarel.Weld.Configurator.Controllers
{
    internal class TransferController : IDisposable
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TransferController));

        /// <summary>
        /// Setting _shouldCancel and recording the worker are atomic under this lock, so either
        /// Cancel reaches the worker or the worker sees the flag.
        /// </summary>
        private readonly object _cancelLock = new object();
        /// <summary>
        /// Makes the check and set of _running in RunAsync atomic, so only one run proceeds at a
        /// time.
        /// </summary>
        private readonly object _runLock = new object();
        private readonly Action _startView;
        private readonly Action<string, double> _setProgress;
        private readonly Action<string, string, string> _showErrorMessage;
        private readonly Action<object> _success;
        private readonly Action _finishView;
        private volatile bool _shouldCancel;
        private volatile ICancellable _currentCancellableWorker;
        private volatile bool _running;
        /// <summary>
        /// Set by Start for each run; that run stops and disposes it when it ends.
        /// </summary>
        private IPortProvider _portProvider;
        private bool _disposed;

        /// <summary>
        /// Each start request reads the view's port provider and OperationInput at that moment and
        /// hands both to fsmGetter.
        /// </summary>
        public TransferController(ITransferForm view, Func<IPortProvider, object, ICancellableFSM<object>> fsmGetter)
            : this(view.StartDownload, view.SetProgress, view.ShowErrorMessage, view.Success, view.FinishDownload)
        {
            view.UserStartRequest += () => Start(view.GetPortProvider(), p => fsmGetter(p, view.OperationInput));
            view.UserCancelRequest += Cancel;
        }

        protected TransferController(Action startView, Action<string, double> setProgress,
            Action<string, string, string> showErrorMessage, Action<object> success, Action finishView)
        {
            _startView = startView;
            _setProgress = setProgress;
            _showErrorMessage = showErrorMessage;
            _success = success;
            _finishView = finishView;
        }

        public bool Running => _running;

        /// <summary>
        /// Returns at once while a run is active; otherwise it stores the provider, clears an
        /// earlier cancel and starts RunAsync on the task pool.
        /// </summary>
        protected void Start(IPortProvider portProvider, Func<IPortProvider, ICancellableFSM<object>> procedureGetter)
        {
            if (_running) return;
            _portProvider = portProvider;
            _shouldCancel = false;
            Task.Factory.StartNew(() => RunAsync(procedureGetter));
        }

        private async void RunAsync(Func<IPortProvider, ICancellableFSM<object>> procedureGetter)
        {
            lock (_runLock)
            {
                // A second concurrent run leaves before the try, so its finally never clears the
                // first run's _running or releases its port.
                if (_running) return;
                _running = true;
            }

            try
            {
                _startView();
                using (var procedure = procedureGetter(_portProvider))
                {
                    // A Cancel that came before the procedure existed stops the run here;
                    // otherwise the procedure is recorded so a later Cancel reaches it.
                    if (ShouldCancel(procedure)) return;

                    var result = await procedure.GetResultAsync(s =>
                    {
                        _setProgress(s.Name, (double)s.Progress);
                        Log.Info($"State changed to {s.Name}, progress {s.Progress:0.0}%");
                    });
                    // Any result other than Success goes to the view as a localized message with
                    // the error description, and _success is skipped.
                    if (result.Type != PRType.Success)
                    {
                        var info = new Obtarel.Weld.Communication.Localization().GetProcedureResult(result.Type, result.ErrorInfo);
                        _showErrorMessage(info.Message, info.Title, result.ErrorInfo?.GetDescription());
                        return;
                    }
                    _success(result.Value);
                }
            }
            finally
            {
                _finishView();
                if (_portProvider != null)
                {
                    _portProvider.Stop();
                    _portProvider.Dispose();
                }
                // Cleared last, so a new Start cannot begin before this run's port is released.
                _running = false;
            }
        }

        private bool ShouldCancel(ICancellable currentCancellable)
        {
            lock (_cancelLock)
            {
                if (_shouldCancel) return true;
                _currentCancellableWorker = currentCancellable;
                return false;
            }
        }

        /// <summary>
        /// The first call sets the flag and cancels the recorded worker, if there is one; later
        /// calls return at once until Start clears the flag.
        /// </summary>
        public void Cancel()
        {
            if (_shouldCancel) return;
            lock (_cancelLock)
            {
                _shouldCancel = true;
                _currentCancellableWorker?.Cancel();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            Cancel();
            // Waits at most 10 × 50 ms = 500 ms for the run to end, then disposes the provider
            // whether or not it has ended.
            var iterations = 10;
            while (_running && iterations-- > 0)
            {
                Thread.Sleep(50);
            }
            _portProvider?.Dispose();
            _disposed = true;
        }
    }
}
