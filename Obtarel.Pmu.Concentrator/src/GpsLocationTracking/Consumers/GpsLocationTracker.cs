/*
 * Keeps a device's GPS state current. It watches real-time packets for changes in sync status and
 * asks the device for GPS info when sync becomes reliable, or when the stored location is invalid
 * or older than the configured interval. It also stores locations carried by parsed state info
 * messages. Depending on device capabilities, a request goes out as a GPSINF? command or a HELLO
 * request, and RequestGpsInfo lets at most one through every five seconds, user refresh commands
 * included. The constructor loads the context's location into the state.
 */
using System;
using Obtarel.Connections.Commands;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.GpsLocationTracking.Commands;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.PmuState.Commands;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Remoting.UserCommands;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.GpsLocationTracking.Consumers
{
    internal class GpsLocationTracker :
        IConsumer<IRawPacket>,
        IStoppable,
        IConsumer<IPmuStateInfo>,
        IGpsLocationTracker,
        IConsumer<GpsLocationRefreshUserCommand>
    {
        private readonly PmuLog Log;
        private readonly IPmuContext _ctx;
        private readonly IGpsStateInternal _gpsState;
        private readonly ICommandDispatcher _commandDispatcher;

        /// <summary>
        /// Binary DateTime for Interlocked access. It starts at 0, which reads as
        /// DateTime.MinValue, so the first request is never throttled.
        /// </summary>
        private long _timeLastRequested;

        protected DateTime TimeLastRequested
        {
            get { return DateTime.FromBinary(System.Threading.Interlocked.Read(ref _timeLastRequested)); }
            set { System.Threading.Interlocked.Exchange(ref _timeLastRequested, value.ToBinary()); }
        }

        public GpsLocationTracker(IPmuContext ctx, IGpsStateInternal gpsState, ICommandDispatcher commandDispatcher)
        {
            ctx.ThrowIfNull("ctx");
            gpsState.ThrowIfNull("gpsState");
            commandDispatcher.ThrowIfNull("commandDispatcher");

            _ctx = ctx;
            _gpsState = gpsState;
            _commandDispatcher = commandDispatcher;
            Log = _ctx.CreateLogger("GpsLocationTracker");

            UpdateCurrentLocation(_ctx.GpsLocation);
        }

        private void UpdateCurrentLocation(GpsLocation location)
        {
            // A null location is stored as the invalid location, so the state never holds null.
            var gpsInfo = location ?? GpsLocation.Invalid;
            _gpsState.Location = gpsInfo;
        }

        public void RequestGpsInfo()
        {
            if (TimeLastRequested.SecondsElapsed() < 5)
            {
                return;
            }

            // The time is stamped before the upload-mode check, so a request skipped in upload
            // mode still blocks further attempts for five seconds.
            TimeLastRequested = TimeProvider.UtcNow;

            Log.Debug("Requesting GPS info");

            if (_ctx.TargetMode.IsUploadMode())
            {
                Log.Info("Device in flash upload mode, skipping gps request");
                return;
            }

            var capabilities = _ctx.Capabilities;

            // The dedicated GPS info request is preferred; a HELLO request is the fallback for
            // devices that report GPS only in that message.
            if (capabilities.DeviceCanSendGpsInfoMessageOnRequest)
            {
                _commandDispatcher.SendRequest(new GpsStatusRequestCommand());
            }
            else if (capabilities.HelloMessageContainsGpsInfo)
            {
                _commandDispatcher.SendRequest(new HelloMessageRequestCommand());
            }
            else
            {
                Log.Debug("Device doesn't support GPS info");
            }
        }

        public void ConsumeItem(IRawPacket item)
        {
            // Only real-time packets update the sync status.
            if (!item.IsRealTime())
            {
                return;
            }

            var newStatus = item.Timestamp.GpsStatus;

            if (_gpsState.SyncStatus != newStatus)
            {
                var formattedMsg = "Gps sync status changed from 0x{0:X1} to 0x{1:X1} in frame {2} ({3:dd.MM. HH:mm:ss.fff} UTC)".FormatWith(
                    (int)_gpsState.SyncStatus, (int)newStatus,
                    item.Timestamp.MessageCounter, item.Timestamp.ReportedTicks.ToDateTimeUtc()
                );

                if (newStatus.IsReliable())
                {
                    Log.Info("Full Gps sync restored: ", formattedMsg);
                    // This call still goes through the five-second throttle, so a quick succession
                    // of regained syncs sends one request.
                    RequestGpsInfo(); // we want to schedule it ASAP
                }
                else
                {
                    Log.Warn(formattedMsg);
                }
            }

            // The status is stored only after the change message is built, because that message
            // shows the previous value.
            _gpsState.SyncStatus = newStatus;

            if (!_gpsState.SyncStatus.IsReliable())
            {
                return;
            }

            // For example, with MinutesBetweenGpsLocationRequests at 60, a valid location last
            // refreshed 61 minutes ago triggers a new request on the next reliable packet.
            if (TimeLastRequested.SecondsElapsed() > 5 /*seconds*/)
            {
                if (_gpsState.Location.IsInvalid())
                {
                    Log.Debug("Current GPS location is invalid, but GPS signal is ok");
                    RequestGpsInfo();
                }
                else if (_gpsState.TimeLastRefreshed.MinutesElapsed() > SettingsHelper<Settings>.Current.Misc.MinutesBetweenGpsLocationRequests)
                {
                    Log.Debug(SettingsHelper<Settings>.Current.Misc.MinutesBetweenGpsLocationRequests + " minutes since last GPS location request");
                    RequestGpsInfo();
                }
            }
        }

        public void ConsumeItem(IPmuStateInfo item)
        {
            var loc = item.GpsLocation;

            // Null locations are ignored, but an invalid location, such as one parsed from a
            // zero-length block, does replace the stored one.
            if (loc != null)
            {
                UpdateCurrentLocation(loc);
            }
        }

        public void Stop()
        {
        }

        public void ConsumeItem(GpsLocationRefreshUserCommand item)
        {
            RequestGpsInfo();
        }
    }
}
