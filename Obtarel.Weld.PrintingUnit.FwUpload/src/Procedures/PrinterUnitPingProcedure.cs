/*
 * Searches for printer units by running a PrinterUnitPinger on the port the base class supplies,
 * and re-raises each unit it reports through NewUnitResponded. The pinger's event is wired to this
 * class while its GetResultAsync runs, and the pinger is disposed when the search ends.
 */
using System;
using System.Threading.Tasks;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Ports;
using Obtarel.Connections.PortProviders;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Procedures
{
    /// <summary>
    /// Async procedure for pinging printer unit devices.
    /// </summary>
    public class PrinterUnitPingProcedure : PrinterUnitAsyncProcedureBase<IIndexable<PrinterUnitInfo>>
    {
        /// <summary>
        /// Starts with an empty handler, so raising it with no subscribers does nothing.
        /// </summary>
        public event Action<PrinterUnitInfo> NewUnitResponded = (e) => { };

        private readonly int _pingIntervalMs;
        private readonly int _pingCount;

        /// <summary>
        /// Constructor. Parameters for searching might be customized.
        /// </summary>
        /// <param name="pingIntervalMs">Time in ms between two ping messages. Default is 2000ms=2s.</param>
        /// <param name="pingCount">Number of ping messages sent. Default is 20.</param>
        public PrinterUnitPingProcedure(IPortProvider portProvider, int pingIntervalMs = 2000, int pingCount = 20) : base(portProvider)
        {
            // With the defaults, 20 pings are sent 2000 ms apart.
            _pingIntervalMs = pingIntervalMs;
            _pingCount = pingCount;
        }

        protected override async Task<ProcedureResult<IIndexable<PrinterUnitInfo>>> GetResultAsyncInternal(Action<IStateInfo> stateChangeListener, INotifyPort port)
        {
            using (var pinger = new PrinterUnitPinger(port, _pingIntervalMs, _pingCount))
            {
                AttachHandlers(pinger);

                // Checked after the handlers are attached. On cancel it returns a Canceled result
                // with a null list, and the using block still disposes the pinger.
                if (ShouldCancel(pinger))
                    return new ProcedureResult<IIndexable<PrinterUnitInfo>>(PRType.Canceled, null);
                var result = await pinger.GetResultAsync(stateChangeListener);

                DetachHandlers(pinger);

                return result;
            }
        }

        private void AttachHandlers(PrinterUnitPinger pinger)
        {
            pinger.NewUnitResponded += OnNewUnitResponded;
        }

        private void DetachHandlers(PrinterUnitPinger pinger)
        {
            pinger.NewUnitResponded -= OnNewUnitResponded;
        }

        /// <summary>
        /// Virtual, so a subclass can intercept each responding unit.
        /// </summary>
        protected virtual void OnNewUnitResponded(PrinterUnitInfo unit)
        {
            NewUnitResponded?.Invoke(unit);
        }
    }
}
