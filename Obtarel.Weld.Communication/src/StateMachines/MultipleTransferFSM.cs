/*
 * Sends a sequence of commands one at a time and waits for each answer before producing the next.
 * A derived class supplies the commands, decides whether a response answers the command just sent,
 * and turns the outcome into the final result. ItemProduced hands each command to the sender, and
 * ConsumeItem feeds incoming responses into a shared future that GetResultAsync awaits with the
 * timeout. The future is reset between waits so that an old answer is not read as a new one. A
 * ConsumerCanceled response ends the run with a Canceled result.
 */
using log4net;
using Obtarel.Async;
using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obtarel.Weld.Communication.StateMachines
{
    internal abstract class MultipleTransferFSM<Tcommand, Tresponse, Tresult>
        : IProducer<Tcommand>, IStoppable, IConsumer<Tresponse>, ICancellableFSM<Tresult>, IDisposable
    {
        protected readonly ILog Log;
        private readonly FutureValue<Tresponse> _futureResponse = new FutureValue<Tresponse>();
        private readonly int _timeoutMs;

        protected abstract IEnumerable<Tcommand> GetCommands();
        protected abstract bool ResponseMatchesSentCommand(Tcommand command, Tresponse response);
        protected abstract ProcedureResult<Tresult> GetFinalResult(bool success, Tcommand lastCommand, ResultWrapper<Tresponse> lastResponse);

        public event EventHandler<ProducedItemEventArgs<Tcommand>> ItemProduced = delegate { };

        public MultipleTransferFSM(int timeoutMs)
        {
            _timeoutMs = timeoutMs;
            Log = LogManager.GetLogger(GetType());
        }

        public async Task<ProcedureResult<Tresult>> GetResultAsync(Action<IStateInfo> stateChangeListener)
        {
            ResultWrapper<Tresponse> response = null;
            Tcommand lastCommand = default(Tcommand);
            foreach (Tcommand command in GetCommands())
            {
                lastCommand = command;
                response = null;
                // Allows four sends per command. The loop condition passes at 3, 2 and 1 and fails
                // at 0, so retryCount reaches -1 only when every attempt failed; a break leaves it
                // at 0 or above.
                int retryCount = 3;
                do
                {
                    ItemProduced(this, new ProducedItemEventArgs<Tcommand>(command));
                    response = await _futureResponse.GetValueAsync(_timeoutMs);
                    Log4NetExt.Info(Log, "Response received: ", response.Type);

                    if (!ShouldRetry(command, response))
                        break;

                    // Cleared only before a resend, so the next await does not return the rejected
                    // response again.
                    _futureResponse.ResetValue();
                } while (retryCount-- > 0);

                if (response.Type == ResultWrapperType.ConsumerCanceled)
                {
                    // the caller should handle this
                    return new ProcedureResult<Tresult>(PRType.Canceled, default(Tresult));
                }

                if (retryCount < 0)
                {
                    // didn't manage to send data properly, min. last time
                    return GetFinalResult(false, lastCommand, response);
                }

                // Clears the accepted response so the wait for the next command starts empty.
                _futureResponse.ResetValue();
            }

            // When GetCommands yields nothing, this is called with a default command and a null
            // response.
            return GetFinalResult(true, lastCommand, response);
        }

        public void Cancel()
        {
            _futureResponse.CancelWait();
        }

        private bool ShouldRetry(Tcommand sentCommand, ResultWrapper<Tresponse> receivedResponse)
        {
            return receivedResponse.Type != ResultWrapperType.ConsumerCanceled && !CommandSentSuccessfully(sentCommand, receivedResponse);
        }

        /// <summary>
        /// A response is accepted only if its type is Value or ConsumerCanceled, its value is
        /// non-null, and the derived class matches it to the command.
        /// </summary>
        private bool CommandSentSuccessfully(Tcommand sentCommand, ResultWrapper<Tresponse> receivedResponse)
        {
            if (receivedResponse.Type != ResultWrapperType.Value && receivedResponse.Type != ResultWrapperType.ConsumerCanceled)
                return false;

            Tresponse parsed = receivedResponse.Value;
            if (parsed == null)
                return false;

            // check if the response match the sent command...
            if (!ResponseMatchesSentCommand(sentCommand, parsed))
                return false;

            return true;
        }

        public void ConsumeItem(Tresponse item)
        {
            _futureResponse.SetValue(item);
        }

        public void Stop()
        {
            Cancel();
        }

        private readonly object _disposeLock = new object();
        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || !disposing)
                return;
            lock (_disposeLock)
            {
                if (_disposed)
                    return;
                _futureResponse.Dispose();
                _disposed = true;
            }
        }
    }
}
