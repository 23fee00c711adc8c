/*
 * Sends a command and waits for one response, retrying after failures. The class is at once a
 * command producer, which raises ItemProduced, and a message consumer, which stores each consumed
 * message in a future. As a state machine, its GetResultAsync raises a fresh command and then
 * awaits the future with a timeout, repeating until an answer should not be retried or the retries
 * run out. Cancel and Stop both cancel the pending wait, and Dispose disposes the future.
 */
using System;
using log4net;
using Obtarel.Threading;

namespace Obtarel.Async
{    
    public class SimpleHandshakeFSM<TMessage, TCommand> : IProducer<TCommand>, IStoppable, IConsumer<TMessage>, ICancellableFSM<TMessage>
    {
        private readonly ILog Log;
        private readonly int _timeoutMs;
        private readonly int _numberOfRetries;
        private readonly Func<TCommand> _commandCtor;

        private readonly FutureValue<TMessage> _future = new FutureValue<TMessage>();

        /// <summary>
        /// The empty default handler lets ItemProduced be raised without subscribers.
        /// </summary>
        public event EventHandler<ProducedItemEventArgs<TCommand>> ItemProduced = (b, e) => { };

        /// <summary>
        /// Defaults to 3 retries, which means up to 4 attempts.
        /// </summary>
        public SimpleHandshakeFSM(int timeoutMs, Func<TCommand> commandCtor)
            : this(timeoutMs, 3, commandCtor)
        { }

        public SimpleHandshakeFSM(int timeoutMs, int numberOfRetries, Func<TCommand> commandCtor)
        {            
            _timeoutMs = timeoutMs;
            _numberOfRetries = numberOfRetries;
            _commandCtor = commandCtor;

            Log = LogManager.GetLogger("SimpleHandshakeFSM");
        }

        public async System.Threading.Tasks.Task<ProcedureResult<TMessage>> GetResultAsync(Action<IStateInfo> stateChangeListener)
        {
            // The do-while always makes one attempt and then one more for each retry. With 3
            // retries, the post-decrement test passes for 3, 2 and 1 and fails at 0, giving 4
            // attempts. Zero or a negative count gives exactly one attempt.
            var retryCount = _numberOfRetries;
            
            // The loop runs at least once, so response is always set before it is converted.
            ResultWrapper<TMessage> response = null;
            do
            {
                // A fresh command is built for every attempt.
                var cmd = _commandCtor();
                ItemProduced(this, new ProducedItemEventArgs<TCommand>(cmd));

                Log.Info("Waiting for device response (", typeof(TMessage).Name, ")");
                response = await _future.GetValueAsync(_timeoutMs);
                Log.Info("Response received: ", response.Type);
                if (!ShouldRetry(response))
                {
                    break;
                }
            }
            while (retryCount-- > 0);
            // If every attempt fails, the last failing response is returned, for example a
            // Timeout.
            return ProcedureResult.FromResultWrapper(response);
        }

        protected virtual bool ShouldRetry(ResultWrapper<TMessage> response)
        {
            // Only Success and Canceled end the loop early. Any other type, such as Timeout or
            // Disposed, causes a retry while retries remain.
            return response.Type != ResultWrapperType.Success && response.Type != ResultWrapperType.Canceled;
        }

        public void Cancel()
        {
            _future.CancelWait();
        }

        public void ConsumeItem(TMessage item)
        {
            // Each consumed message is handed to the future that GetResultAsync is awaiting.
            _future.SetValue(item);
        }

        public void Stop()
        {
            Cancel();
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

                _future.Dispose();

                _disposed = true;
            }
        }

        #endregion
    }
}
