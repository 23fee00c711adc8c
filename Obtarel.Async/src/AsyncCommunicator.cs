/*
 * Pairs a port's command and response controller with a cancellable state machine, and exposes the
 * machine through the same state machine interface. The constructor only stores the two objects
 * and does not connect them. GetResultAsync awaits the machine, logs the outcome type and returns
 * the result unchanged, and Cancel forwards directly to the machine. Disposal tears down the
 * controller first and then the machine, at most once.
 */
using System;
using System.Threading.Tasks;
using log4net;
using Obtarel.Connections.Ports;

namespace Obtarel.Async
{
    public class AsyncCommunicator<Toutput> : ICancellableFSM<Toutput>
    {
        private readonly ILog Log;
        
        // Listens port and sends commands based on producer's demand        
        private readonly FSMCommController _commController;
 
        // Finite state machine listening incoming messages and executing state actions
        private readonly ICancellableFSM<Toutput> _fsm;

        private bool _disposed;

        /// <summary>
        /// Builds a controller for the port. From then on this instance owns that controller and
        /// disposes it.
        /// </summary>
        public AsyncCommunicator(INotifyPort port, ICancellableFSM<Toutput> fsm) : this(new FSMCommController(port), fsm)
        {}

        public AsyncCommunicator(FSMCommController commCtrl, ICancellableFSM<Toutput> fsm)
        {
            _commController = commCtrl;
            _fsm = fsm;

            Log = LogManager.GetLogger(GetType());
        }

        public FSMCommController CommController
        {
            get { return _commController; }
        }

        public ICancellableFSM<Toutput> Fsm
        {
            get { return _fsm; }
        }
                
        public async Task<ProcedureResult<Toutput>> GetResultAsync(Action<IStateInfo> stateChangeListener)
        {
            var fsmResult = await _fsm.GetResultAsync(stateChangeListener);
            
            Log.Info("Async operation finished with result: ", fsmResult.Type);

            return fsmResult;
        }

        public void Cancel()
        {
            _fsm.Cancel();
        }

        #region Disposal

        private readonly object _disposeLock = new object();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag is tested once outside the lock and again inside it. Concurrent Dispose calls
        /// therefore dispose the controller and the machine only once.
        /// </summary>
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

                _commController.Dispose();
                _fsm.Dispose();

                _disposed = true;
            }
        }

        #endregion
    }
}
