/*
 * Maintains the shared record of how far back the device's internal flash and SD card memory
 * reach. Each update replaces the info with the values its Change methods return and writes it
 * back under a timed lock. SD status messages set readiness, the oldest SD frame and capacity,
 * while packets read from memory push the current frame forward and rederive the oldest frames.
 * Packet handling also sends ResetSdCardCommand, throttled, when no SD status has arrived yet or
 * the last response is old. GetDeviceMemoryRange turns the record into the counter range held in
 * device memory.
 */
using System;
using log4net;
using Obtarel.Collections;
using Obtarel.Connections.Commands;
using Obtarel.Core;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.SdCard.Commands;
using Obtarel.Pmu.Concentrator.SdCard.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using static Obtarel.Pmu.Concentrator.Settings;
using Obtarel.Pmu.Concentrator.PmuState;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
    class SdMemoryTracker : IConsumer<IRawPacket>, IStoppable, IConsumer<ISdCardStatus>, IMemoryTracker
    {
        private readonly IPmuContext _pmuCtx;
        private readonly ICommandDispatcher _cmdDispatcher;

        private readonly ISdMemoryStatusInternal _sdMemoryStatus;

        /// <summary>
        /// The response timer restarts on every SD status, and the request timer on every command
        /// sent, which throttles resends.
        /// </summary>
        private Timers.ElapsedTimer _timeOfLastSdResponse = Timers.ElapsedTimer.Create();
        private Timers.ElapsedTimer _timeOfLastSdRequest = Timers.ElapsedTimer.Create();

        private readonly TimedLock _lock = new TimedLock(typeof(SdMemoryTracker));

        public SdMemoryTracker(IPmuContext pmu, ICommandDispatcher cmdDispatcher, ISdMemoryStatusInternal sdMemoryStatus)
        {
            _pmuCtx = pmu;
            _cmdDispatcher = cmdDispatcher;
            _sdMemoryStatus = sdMemoryStatus;
            SanityCheck();
        }

        /// <summary>
        /// Raises stored oldest frames to at least the lowest allowed counter and rederives them,
        /// so a bad stored value does not reach later range calculations.
        /// </summary>
        private void SanityCheck()
        {
            using (_lock.Acquire())
            {
                var info = _sdMemoryStatus.SdMemoryInfo;
                //if the memory settings are wrong in the device, make sure to correct the oldest packet.
                if (info.OldestFlashFrame < LowestAllowedPacket || info.OldestSdCardFrame < LowestAllowedPacket)
                    info = info.ChangeOldest(info.OldestFlashFrame.NotLessThan(LowestAllowedPacket), info.OldestSdCardFrame.NotLessThan(LowestAllowedPacket));

                info = CalculateOldestFrame(info);
                _sdMemoryStatus.SdMemoryInfo = info;
            }
        }

        public long LowestAllowedPacket => SettingsHelper<Settings>.Current.CommMonitor.LowestValidMessageCounter;

        public Range<uint> GetDeviceMemoryRange(uint currentCounter)
        {
            // Read once without the lock, so a single call works from one snapshot.
            var info = _sdMemoryStatus.SdMemoryInfo; //Read it so we are not locking for more than the individual operations.
            var oldestPacket = currentCounter;
            
            //If the PMU is not an online OBTAREL pmu, we most likely do not have enough information about it to say anything about the SD card or the internal memory status.
            if (!_pmuCtx.CanGetCapabilities())
                return null;
            
            // Check for SdCardStatus.
            if (info.ReceivedSdStatus || !_pmuCtx.Capabilities.SupportsExternalSdFlashMemory)
            {
                // Without a ready SD card, only internal flash counts. With room for 1000 packets
                // at counter 5000 this gives 4000..5000; at counter 800 the range starts at the
                // lowest valid counter.
                if (!info.SdCardReady || !_pmuCtx.Capabilities.SupportsExternalSdFlashMemory)
                {
                    oldestPacket = SettingsHelper<Settings>.Current.CommMonitor.LowestValidMessageCounter;
                    var maxNumberOfPackets = _pmuCtx.Capabilities.MaxNumberOfPacketsInInternalFlash;
                    if (currentCounter > maxNumberOfPackets)
                        oldestPacket = currentCounter - (uint)maxNumberOfPackets;
                    return new Range<uint>(oldestPacket, currentCounter);
                }
                else
                {
                    return new Range<uint>((uint)info.OldestSdCardFrame, currentCounter);
                }
            }
            // Reached when the device supports SD memory but no SD status has arrived yet.
            return null;
        }

        public void ConsumeItem(ISdCardStatus sdStatus)
        {
            using (_lock.Acquire())
            {
                var receivedSdStatus = true;
                // Only AvailableAndValid marks the card ready. Otherwise the oldest SD frame and
                // the capacity stay as they were.
                var sdCardReady = sdStatus.StorageStatus == StorageStatus.AvailableAndValid;

                var info = _sdMemoryStatus.SdMemoryInfo;
                info = info.ChangeFlags(receivedSdStatus, info.ReceivedFlashStatus, sdCardReady);
                if (sdCardReady)
                {
                    info = info.ChangeOldest(info.OldestFlashFrame, sdStatus.OldestReportedCardFrame.NotLessThan(LowestAllowedPacket));
                    info = info.ChangeSdCapacity(sdStatus.CardCapacity);
                }

                _sdMemoryStatus.SdMemoryInfo = info;
                _timeOfLastSdResponse.Reset();
            }
        }

        public void ConsumeItem(IRawPacket packet)
        {
            using (_lock.Acquire())
            {
                var info = _sdMemoryStatus.SdMemoryInfo;
                //update the CurrentFrame
                if (packet.IsReceivedFromMemory() && packet.Timestamp.MessageCounter>info.CurrentFrame)
                {
                    // Only packets read back from memory, and only a higher counter, advance the
                    // current frame, after which the oldest frames are rederived.
                    info= info.ChangeCurrent(packet.Timestamp.MessageCounter);
                    info = CalculateOldestFrame(info);
                }

                //Sending commands if necessary and allowed.
                if (!info.ReceivedSdStatus && _pmuCtx.CanGetCapabilities())
                {
                    // A device without SD support gets its SD status marked as received and not
                    // ready, so this branch is not taken again. With support, a command goes out
                    // only to online devices, at most once per resend interval.
                    if (_pmuCtx.Capabilities.SupportsExternalSdFlashMemory)
                    {
                        if (_pmuCtx.TargetMode.IsOnlineObtarelPmu())
                        {
                            if (_timeOfLastSdRequest.SecondsElapsed64 > _pmuCtx.GetTimeoutSettings().TimeBeforeResendingSdInfoRequestInSec)
                            {
                                _cmdDispatcher.SendRequest(new ResetSdCardCommand());
                                _timeOfLastSdRequest.Reset();
                            }
                        }
                    }
                    else
                        info = info.ChangeFlags(true, true, false);
                }

                //Continue periodic logic
                if (_timeOfLastSdResponse.MinutesElapsed() > _pmuCtx.GetTimeoutSettings().TimeBeforePeriodicSdInfoRequestInMinutes ||
                    (!info.SdCardReady && _timeOfLastSdResponse.MinutesElapsed() > 30))
                {
                    // Periodic requests use the same resend throttle and capability checks. A card
                    // that is not ready is asked again after 30 minutes without a response, even
                    // if the periodic interval is longer.
                    if (_timeOfLastSdRequest.SecondsElapsed64 > _pmuCtx.GetTimeoutSettings().TimeBeforeResendingSdInfoRequestInSec
                        && _pmuCtx.CanGetCapabilities() && _pmuCtx.Capabilities.SupportsExternalSdFlashMemory && _pmuCtx.TargetMode.IsOnlineObtarelPmu())
                    {
                        _cmdDispatcher.SendRequest(new ResetSdCardCommand());
                        _timeOfLastSdRequest.Reset();
                    }
                }

                // Every packet marks flash status as received, which switches CalculateOldestFrame
                // to the flash-capacity rule.
                info = info.ChangeFlags(info.ReceivedSdStatus, true, info.SdCardReady);

                _sdMemoryStatus.SdMemoryInfo = info;
            }
        }

        /// <summary>
        /// The oldest flash frame is the current frame until flash status is known, then current
        /// minus flash capacity, floored at the lowest allowed counter. The oldest SD frame only
        /// moves forward: with capacity 10600 (10000 after the 600 margin) and current 25000, it
        /// rises to 15000 unless it is already later.
        /// </summary>
        private ISdMemoryInfo CalculateOldestFrame(ISdMemoryInfo info)
        {
            var oldestFlashFrame = info.CurrentFrame;
            if (info.ReceivedFlashStatus)
            {
                oldestFlashFrame = LowestAllowedPacket;
                var maxNumberOfPackets = _pmuCtx.Capabilities.MaxNumberOfPacketsInInternalFlash;
                if (info.CurrentFrame > maxNumberOfPackets)
                    oldestFlashFrame = info.CurrentFrame - maxNumberOfPackets;
            }

            var oldestSdCardFrame = info.OldestSdCardFrame;
            var maxCapacity = info.SdCardMaxCapacity;
            if (info.ReceivedSdStatus && maxCapacity != null)
            {
                if (maxCapacity > 600)
                    maxCapacity -= 600; //Add a margin.

                if (info.CurrentFrame > maxCapacity)
                {
                    var oldestFrameSd = info.CurrentFrame - maxCapacity.Value;
                    if (oldestFrameSd > oldestSdCardFrame)
                        oldestSdCardFrame = oldestFrameSd;
                }
            }
            info = info.ChangeOldest(oldestFlashFrame.NotLessThan(LowestAllowedPacket), oldestSdCardFrame);
            return info;
        }

        public void Reset()
        {
            using (_lock.Acquire())
            {
                // Clears all flags and puts every frame at the lowest allowed counter, with
                // capacity unknown.
                _sdMemoryStatus.SdMemoryInfo = new SdMemoryInfo(receivedSd: false, receivedFlash: false, sdReady: false,
                                                                oldestFlash: LowestAllowedPacket, oldestSd: LowestAllowedPacket,
                                                                current: LowestAllowedPacket, capacity: null);
            }
        }

        #region Implementation of IStoppable

        /// <summary>
        /// Nothing to stop.
        /// </summary>
        public void Stop()
        {}

        #endregion
    }
}
