/*
 * Base for procedures that send one command and await one parsed reply. Subclasses supply the
 * command and the parser, and a SimpleHandshakeFSM drives the exchange inside an
 * AsyncCommunicator.
 */
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Connections.PortProviders;
using Obtarel.Parsing;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Procedures
{
    public abstract class PrinterUnitSimpleHandshakeProcedure<Tresult, Tcommand> : PrinterUnitAsyncProcedureBase<Tresult> where Tcommand : IPortCommand
    {
        public PrinterUnitSimpleHandshakeProcedure(IPortProvider portProvider) : base(portProvider)
        {
        }

        protected abstract Tcommand GetPortCommand();
        protected abstract IParser<Tresult> GetParser();

        protected override async Task<ProcedureResult<Tresult>> GetResultAsyncInternal(System.Action<IStateInfo> stateChangeListener, INotifyPort port)
        {
            // These fixed values, 3000 ms and 2 retries, go to the FSM, and subclasses cannot
            // change them.
            var timeoutMs = 3000;
            var retryCount = 2;
            // GetPortCommand is passed as a delegate, so the FSM asks for the command itself.
            using (var stateProducerConsumer = new SimpleHandshakeFSM<Tresult, Tcommand>(timeoutMs, retryCount, GetPortCommand))
            using (var communicator = new AsyncCommunicator<Tresult>(port, stateProducerConsumer))
            {
                // The FSM is registered as both command producer and message consumer, so it
                // receives what the subclass parser produces.
                communicator.CommController.AddCommandProducer(stateProducerConsumer);
                communicator.CommController.AddMessageParser(GetParser());
                communicator.CommController.AddMessageConsumer(stateProducerConsumer);

                if (ShouldCancel(communicator))
                    return ProcedureResult.Canceled<Tresult>();
                var result = await communicator.GetResultAsync(stateChangeListener);

                return result;
            }
        }
    }
}
