/*
 * Pings printing units over a notifying port and collects each responding unit once, keyed by
 * serial number. GetResultAsync starts PingPrinterUnits on its own thread and awaits a future that
 * receives the collected units when the ping rounds end or when Cancel is called. Each round sends
 * a ping, one per local adapter on a UDP broadcast port, and then waits the interval. Replies are
 * unwrapped and parsed, and the network id in a reply maps back to the adapter the unit was
 * reached through.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Obtarel.Async;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Connections.Ports.UdpBroadcast;
using Obtarel.Parsing;
using Obtarel.Threading;
using Obtarel.Weld.Entities;
using Obtarel.Weld.PrintingUnit.FwUpload.Commands;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;
using Obtarel.Weld.PrintingUnit.FwUpload.Parsers;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    /// <summary>
    /// Class working as finite state machine for pinging every printer unit connected on the bus.
    /// </summary>
    public class PrinterUnitPinger : ICancellableFSM<IIndexable<PrinterUnitInfo>>
    {
        #region Fields

        private readonly INotifyPort _port;
        /// <summary>
        /// TryAdd keeps the first info seen for each serial and lets the event fire once per unit.
        /// </summary>
        private readonly ConcurrentDictionary<string, PrinterUnitInfo> _units = new ConcurrentDictionary<string, PrinterUnitInfo>();
        /// <summary>
        /// Set by both Cancel and the end of the ping loop.
        /// </summary>
        private readonly FutureValue<IIndexable<PrinterUnitInfo>> _future = new FutureValue<IIndexable<PrinterUnitInfo>>();
        /// <summary>
        /// Only Cancel signals it, cutting the wait between rounds short.
        /// </summary>
        private readonly AutoResetEvent _sendWaitEvent = new AutoResetEvent(false);
        private readonly int _pingIntervalMs;
        private readonly int _pingCount;
        /// <summary>
        /// Indexed by the network id carried in pings; filled on the first UDP ping unless set
        /// through NetworkAdapters.
        /// </summary>
        private IIndexable<IPAddress> _adapterList = null;
        private volatile bool _shouldCancel;

        private static readonly ILog Log = LogManager.GetLogger(typeof(PrinterUnitPinger));

        #endregion
        #region Events

        /// <summary>
        /// Starts with an empty handler so invoking it never meets null.
        /// </summary>
        public event Action<PrinterUnitInfo> NewUnitResponded = (e) => { };

        protected virtual void OnNewUnitResponded(PrinterUnitInfo unit)
        {
            NewUnitResponded(unit);
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Defaults give 20 rounds every 2 s, about 40 s in all.
        /// </summary>
        public PrinterUnitPinger(INotifyPort port, int pingIntervalMs = 2000, int pingCount = 20)
        {
            _port = port;
            _pingIntervalMs = pingIntervalMs;
            _pingCount = pingCount;
        }

        #endregion
        #region Methods

        private void PingPrinterUnits(int intervalMs, int repeat)
        {
            var pingProcedure = new CompositeParserConsumer(false);
            pingProcedure.AddParser(new ConfigParserWrapper());
            pingProcedure.AddConsumer(new DelegateConsumer<PrinterMsg<IIndexable<byte>>>(i =>
            {
                var serial = i.SerialNo;
                var parser = new PingResponseParser();
                var result = parser.Parse(i.Data);

                if (result.Type == ParserResultType.Ok)
                {
                    var unit = new PrinterUnitInfo
                    {
                        SerialNumber = serial,
                        FwBuildRaw = result.Value.FWBuildRaw,
                        BootloaderFW = result.Value.BootloaderFWBuild,
                        LocalIPAddress = _adapterList != null && _adapterList.Length > result.Value.NetworkId ? _adapterList[result.Value.NetworkId] : null
                    };
                    
                    if (_units.TryAdd(i.SerialNo, unit))
                    {
                        // Raised on the port's data callback, only for the first reply from each
                        // serial.
                        NewUnitResponded(unit);
                    }
                }
            }));

            EventHandler<DataEventArgs> onNewData = (s, e) =>
            {
                pingProcedure.ConsumeItem(e.Buffer);
            };

            try
            {
                _port.NewDataReceived += onNewData;
                // Runs exactly repeat rounds unless cancelled.
                while (!_shouldCancel && repeat-- > 0)
                {
                    Log.Info("Pinging all printing units...");

                    SendPing();
                    _sendWaitEvent.WaitOne(intervalMs);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            finally
            {
                // Unsubscribes even when sending threw.
                _port.NewDataReceived -= onNewData;
            }

            // Publishes the units after the loop, also after an exception.
            _future.SetValue(GetReceivedUnits());
        }

        private void SendPing()
        {
            if (_port.PortType != PortType.UdpBroadcast)
            {
                // Non-UDP ports get a single ping with network id 0.
                new PingCommand(0).SendTo(_port);
            }
            else
            {
                Log.Info("Using UDP broadcast, pinging on multiple adapters...");
                // Capped at 255 because the counter below is a byte: with 256 entries, k < Length
                // would never become false.
                _adapterList = _adapterList != null ? _adapterList : UdpBroadcastListener.GetLocalAddresses().Limit(255);
                for (byte k = 0; k < _adapterList.Length; k++)
                {
                    // Targets the adapter with the same index as the ping's id, so a reply's id
                    // names the adapter it came through.
                    AssignNetworkAdapterById(_port, k);
                    new PingCommand(k).SendTo(_port);
                }
            }
        }

        public IIndexable<IPAddress> NetworkAdapters
        {
            get { return _adapterList; }
            set { _adapterList = value; }
        }

        /// <summary>
        /// Does nothing for non-UDP ports; an id beyond the list falls back to broadcasting on all
        /// adapters.
        /// </summary>
        private void AssignNetworkAdapterById(INotifyPort port, byte i)
        {
            var udp = port as Obtarel.Connections.Ports.UdpBroadcast.Port;
            if (udp == null)
                return;

            _adapterList = _adapterList != null ? _adapterList : UdpBroadcastListener.GetLocalAddresses();

            var adapters = Enumerable.Empty<IPAddress>();
            var adapterIndexable = _adapterList;
            if (adapterIndexable.Length > i)
                adapters = new IPAddress[] { adapterIndexable[i] };
            else
            {
                Log.Error("Warning: could not find a network adapter with this id ({0}). Broadcasting to all adapters.".FormatWith(i));
                adapters = _adapterList;
            }
            // The lambda captures this call's local list, so each call fixes its own target set.
            udp.TargetNetworkAdapters = () => adapters;
        }

        private IIndexable<PrinterUnitInfo> GetReceivedUnits()
        {
            // Snapshot of the units collected so far.
            return _units.Values.AsIndexable();
        }


        #endregion
        #region ICancellableFSM & ICancellable Members

        public async Task<ProcedureResult<IIndexable<PrinterUnitInfo>>> GetResultAsync(Action<IStateInfo> progressCallback)
        {
            // Each call starts a new ping thread.
            ThreadManager.CreateAndStart(() => PingPrinterUnits(_pingIntervalMs, _pingCount), "PrinterUnitPinger.PingPrinterUnits");
            var resultWrapper = await _future.GetValueAsync();
            return ProcedureResult.FromResultWrapper(resultWrapper);
        }

        public void Cancel()
        {
            _shouldCancel = true;
            _sendWaitEvent.Set();
            // Publishes the units gathered so far at once, without waiting for the ping thread to
            // stop.
            _future.SetValue(GetReceivedUnits());
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _future.Dispose();
            _sendWaitEvent.Dispose();
        }

        #endregion
    }
}
