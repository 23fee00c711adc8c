/*
 * Keeps the device's local trigger table in line with the one stored in the database. Raw packets
 * received from memory drive the polling: when the last table is more than an hour old or a
 * confirmation is pending, a table request goes out, at most once every 10 seconds. When a table
 * arrives, it is saved if the database has none. If it differs from the stored one, the stored
 * triggers are sent back with the next config counter and confirmation stays pending; if it
 * matches, pending is cleared. A user command saying the table changed sets pending again, which
 * starts the request cycle.
 */
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.LocalTriggering.Commands;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities.RepoInterfaces;
using Obtarel.Pmu.Messages;
using Obtarel.Connections.Commands;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.LocalTriggering.Consumers
{
    class LocalTriggeringTracker : 
        IConsumer<LocalTriggerSetup>,
        IStoppable,
        IConsumer<IRawPacket>,
        IConsumer<EventTriggerTableChangedUserCommand>
    {
        /// <summary>
        /// Measures time since the last table came in, for the hourly refresh.
        /// </summary>
        private readonly ElapsedTimer _timeLastTriggerSetupReceived = ElapsedTimer.Create(false);
        /// <summary>
        /// Measures time since the last request, and limits how often requests are sent.
        /// </summary>
        private readonly ElapsedTimer _timeLastTriggerRequestSent = ElapsedTimer.Create(false);
        private readonly PmuLog Log;
        private readonly IPmuContext _ctx;
        private readonly IRepoFactory _repoFactory;
        private readonly ICommandDispatcher _dispatcher;

        /// <summary>
        /// Starts as true, so the first packet that qualifies asks the device for its table.
        /// </summary>
        private bool _mustConfirmTriggerConfig;

        public LocalTriggeringTracker(IPmuContext ctx,
            IRepoFactory repoFactory,
            ICommandDispatcher dispatcher)
        {
            _ctx = ctx;
            _repoFactory = repoFactory;
            _dispatcher = dispatcher;
            _mustConfirmTriggerConfig = true;

            Log = _ctx.CreateLogger(typeof(LocalTriggeringTracker));
        }

        public void ConsumeItem(IRawPacket item)
        {
            // Only packets read from device memory drive polling; other packets return at once.
            if (!item.IsReceivedFromMemory())
            {
                return;
            }

            if (!_ctx.Capabilities.SupportsLocalEventConfiguration)
            {
                return;
            }

            // E.g. with confirmation pending, a request 11 seconds after the last one is sent; at
            // 5 seconds nothing is sent and a later packet tries again.
            if (_timeLastTriggerSetupReceived.HoursElapsed() > 1 || _mustConfirmTriggerConfig)
            {
                if (_timeLastTriggerRequestSent.SecondsElapsed64 > 10)
                {
                    SendTriggeringConfigRequest();
                }
            }
        }

        private void SendTriggeringConfigRequest()
        {
            // The timer is reset even when nothing is sent, so the throttle also applies when the
            // device is not an online Obtarel PMU.
            if (_ctx.TargetMode.IsOnlineObtarelPmu())
            {
                _dispatcher.SendRequest(new LocalTriggerTableRequestCommand());
            }

            _timeLastTriggerRequestSent.Reset();
        }

        public void ConsumeItem(LocalTriggerSetup item)
        {
            Log.Info("Received local trigger setup: ", item.ToString());

            // Restarts the hourly refresh clock on every table that arrives, whether or not it
            // matches.
            _timeLastTriggerSetupReceived.Reset();

            var dbTrigger = new LocalTriggerData(item);

            using (var uow = _repoFactory.OpenSession())
            {
                var repo = uow.GetRepo<ILocalTriggerDataRepo>();

                var pmuTrigger = repo.GetTriggerForPmu(_ctx.PmuId);

                // The first table from a PMU is taken as the stored state and saved with this
                // PMU's id.
                if (pmuTrigger == null)
                {
                    //save
                    pmuTrigger = dbTrigger;
                    pmuTrigger.PmuId = _ctx.PmuId;

                    repo.Save(pmuTrigger);
                    Log.Info("Initial trigger data received from pmu and saved (initial save)");
                }
                else if (!pmuTrigger.TriggersEqual(dbTrigger))
                {
                    // send new trigger state to pmu
                    Log.Info("Existing pmu trigger data does not match :" + pmuTrigger + ", sending update");
                    // The reply keeps the device's voltage settings but carries the database's
                    // triggers.
                    var newTrigger = new LocalTriggerSetup();
                    newTrigger.PmuId = item.PmuId;
                    newTrigger.NominalVoltage = item.NominalVoltage;
                    newTrigger.NominalVoltageTimesSqrt3 = item.NominalVoltageTimesSqrt3;
                    // The counter goes up by one and wraps from 255 to 0, so the device sees a new
                    // config version.
                    newTrigger.ConfigCounter = item.ConfigCounter == 255 ? (byte) 0 : (byte) (item.ConfigCounter + 1);
                    newTrigger.Triggers.AddRange(pmuTrigger.ToTriggerList());
                    if (_ctx.TargetMode.IsOnlineObtarelPmu())
                    {
                        _dispatcher.SendRequest(new SendLocalTriggerTableCommand(newTrigger));
                    }

                    // Pending stays set, so later packets keep asking until a matching table comes
                    // back.
                    _mustConfirmTriggerConfig = true;
                }
                else
                {
                    Log.Info("Pmu trigger data matches database state");
                    // A matching table still triggers one more request if more than 30 seconds
                    // have passed since the last one.
                    if (_timeLastTriggerRequestSent.SecondsElapsed64 > 30)
                    {
                        SendTriggeringConfigRequest();
                    }

                    _mustConfirmTriggerConfig = false;
                }
            }
        }

        public void ConsumeItem(EventTriggerTableChangedUserCommand item)
        {
            // Any change to the user's table forces a new check against the device.
            _mustConfirmTriggerConfig = true;
        }

        /// <summary>
        /// Has nothing to release.
        /// </summary>
        public void Stop()
        {
        }
    }
}
