using System;
using Obtarel.Core;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PmuState.Consumers
{
    /// <summary>
    /// Follows a device's battery from its live packets: the upper 16 bits of a frame's native
    /// flags carry the battery level in mV with the charger status in the lowest two bits. Keeps
    /// voltage, charge left and time left, and notifies when the charger status changes.
    /// </summary>
    internal class BatteryStatusTracker : IConsumer<IRawPacket>
    {
        /// <summary>
        /// Empty and full voltage of the battery pack, the range the console shows too.
        /// </summary>
        private const double EmptyVoltage = 6.5;
        private const double FullVoltage = 8.0;

        private readonly PmuLog Log;
        private readonly IPmuContext _context;
        private readonly IRepoFactory _repoFactory;
        private readonly IBatteryStatusInternal _state;
        private readonly AlarmNotifier _notifier;
        private bool _statusKnown;

        public BatteryStatusTracker(IPmuContext context, IRepoFactory repoFactory, IBatteryStatusInternal state, AlarmNotifier notifier)
        {
            _context = context;
            _repoFactory = repoFactory;
            _state = state;
            _notifier = notifier;
            Log = new PmuLog(context.PmuId, log4net.LogManager.GetLogger(typeof(BatteryStatusTracker)));
        }

        public void ConsumeItem(IRawPacket item)
        {
            if (!item.IsRealTime() || item.DataFrames == null || item.DataFrames.Length == 0)
                return;

            var word = (item.DataFrames[0].NativeFlags >> 16) & 0xFFFF;
            var charger = (ChargerStatus)(word & 3);
            var voltage = (word & 0xFFFC) / 1000.0M;
            var now = TimeProvider.UtcNow;

            _state.BatteryVoltage = voltage;
            var filtered = _state.FilteredVoltage.Process((double)voltage, now.Ticks);
            _state.PercentRemaining = ((filtered - EmptyVoltage) / (FullVoltage - EmptyVoltage) * 100).LimitTo(0, 100);

            if (_state.TimeRemainingCalculator == null)
                _state.TimeRemainingCalculator = new TimeRemainingCalculator(60, 600, 60);
            _state.TimeRemainingCalculator.Update(filtered, now.Ticks);
            _state.TimeRemaining = charger == ChargerStatus.NotPresent
                ? _state.TimeRemainingCalculator.GetTimeRemaining(EmptyVoltage)
                : TimeSpan.Zero;

            // The first packet after connecting only sets the status; a change seen later notifies.
            var first = !_statusKnown;
            _statusKnown = true;
            if (charger == _state.ChargerStatus)
                return;

            _state.ChargerStatus = charger;
            _state.TimeOfLastStatusChangedUTC = now;
            if (charger == ChargerStatus.NotPresent)
                _state.TimeChargerDisconnectedUTC = now;
            if (first)
                return;

            var message = charger == ChargerStatus.NotPresent
                ? "Charger disconnected, battery at {0:0.00} V".FormatWith(voltage)
                : "Charger connected ({0}), battery at {1:0.00} V".FormatWith(charger, voltage);
            Log.Warn(message);
            if (SettingsHelper<Settings>.Current.Notifications.ChargerStatus)
                _notifier.Notify(charger == ChargerStatus.NotPresent ? AlarmType.Warning : AlarmType.Info, NotificationType.Charger, _context.PmuId, message);
        }

        public void Stop()
        {
        }
    }
}
