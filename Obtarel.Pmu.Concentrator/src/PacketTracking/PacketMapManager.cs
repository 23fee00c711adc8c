/*
 * Records, per message counter, what was received from a PMU in a range map of PacketInfo, and
 * marks which counters belong to the active missing-range request. ConsumeItem flags a packet as
 * duplicate or override against the stored entry before writing its own entry. The packet
 * monitor's events replace the request markers, so only the latest request's counters carry them.
 * All changes go through one lock, and every 51st UpdateMap call trims entries more than the
 * configured number of frames (16384 by default) behind the newest counter.
 */
using System;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Pmu.Concentrator.PacketTracking.Consumers;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.PacketTracking {
  internal class PacketMapManager : IConsumer<IRawPacket>, IStoppable, IPacketMapManager {
    private readonly TimedLock _lock = new TimedLock(typeof(PacketMapManager));

    private readonly IPacketInfoMapInternal _packetInfoMap;
    private readonly IPacketMonitor _packetMonitor;
    private readonly long _numberOfFramesToKeep;

    /// <summary>
    /// Counts UpdateMap calls between trims in RemoveVeryOldItemsIfNeeded.
    /// </summary>
    private volatile int _removeOldItemsCounter;

    public PacketMapManager(IPacketInfoMapInternal packetInfoMap, IPacketMonitor packetMonitor, int? numberOfFramesToKeepInMap = null) {
      _packetInfoMap = packetInfoMap;
      _packetMonitor = packetMonitor;
      _numberOfFramesToKeep = numberOfFramesToKeepInMap ?? 16384;
      AttachHandlers();
    }

    private void AttachHandlers() {
      _packetMonitor.MissingRangeRequested += _packetMonitor_MissingRangeRequested;
      _packetMonitor.OnlyCurrentItemsRequested += _packetMonitor_OnlyCurrentItemsRequested;
    }

    /// <summary>
    /// When only current items are wanted, the markers from the last request are dropped and no new
    /// ones are set.
    /// </summary>
    private void _packetMonitor_OnlyCurrentItemsRequested(object sender, EventArgs e) {
      using (_lock.Acquire()) {
        ClearPreviousRequestFlags();
      }
    }

    private void _packetMonitor_MissingRangeRequested(Range<uint> requestedRange, Fps requestedSpeed) {
      using (_lock.Acquire()) {
        ClearPreviousRequestFlags();
        SetRequestFlags(requestedRange, requestedSpeed);
      }
    }

    private void SetRequestFlags(Range<uint> requestedRange, Fps requestedSpeed) {
      // Takes the parts of existing entries inside the requested range before overwriting, because
      // the next call replaces the whole range with a None placeholder. The saved parts are then
      // written back with the request marked, so counters holding data keep it and gaps keep the
      // placeholder.
      var previousRequestInfos =
        _packetInfoMap.PacketMap.GetRangesImage().Select(r => r.GetPartial(requestedRange)).Where(r => r != null).ToList();
      _packetInfoMap.PacketMap.ChangeStatus(requestedRange,
        new PacketInfo(PacketStatus.None, Fps.Stopped, 0, requestedSpeed));
      foreach (var r in previousRequestInfos) {
        _packetInfoMap.PacketMap.ChangeStatus(r.Range, r.Status.SetActiveRequest(requestedSpeed));
      }
    }

    private void ClearPreviousRequestFlags() {
      // Entries that are only placeholders (status None) are removed; entries holding packet data
      // stay, with just the request marker cleared.
      var previousRequestFlags = _packetInfoMap.PacketMap.GetRangesImage().Where(r => r.Status.IsRequestActive).ToList();
      foreach (var p in previousRequestFlags) {
        if (p.Status.Status == PacketStatus.None) {
          _packetInfoMap.PacketMap.ClearPartial(p.Range);
        }
        else {
          _packetInfoMap.PacketMap.ChangeStatus(p.Range, p.Status.ClearActiveRequest());
        }
      }
    }

    public void ConsumeItem(IRawPacket item) {
      using (_lock.Acquire()) {
        // Must run before UpdateMap, which overwrites the earlier entry that the check compares
        // against.
        FlagIfDuplicate(item);
        UpdateMap((uint)item.Timestamp.MessageCounter,
                  new PacketInfo(item.Status, new Fps(item.DataFrames.Length), item.Timestamp.GetTimeToCounterOffset()));
      }
    }

    private void FlagIfDuplicate(IRawPacket info) {
      var counter = (uint)info.Timestamp.MessageCounter;
      var prevInfo = _packetInfoMap.PacketMap.GetStatus(counter);
      // A counter is treated as repeated only when the earlier entry carries packet data; entries
      // that exist only because of a request are stored over without a mark.
      if (prevInfo == null || prevInfo.Status.Status == PacketStatus.None) {
        return;
      }
      // The stored speed is the data-frame count of the earlier packet: a stored 10 against a new
      // packet with 50 frames marks Override, and an equal or lower count marks Duplicate.
      if (prevInfo.Status.Speed.Value < info.DataFrames.Length) {
        info.Status |= PacketStatus.OverrideFlag;
      }
      else {
        info.Status |= PacketStatus.DuplicateFlag;
      }
      // The config-change, unsynchronized and PMU-error flags of the earlier packet carry over
      // onto the new one.
      info.Status |= prevInfo.Status.Status & (PacketStatus.HasCfgChangedFlag | PacketStatus.HasCfgChangedPendingFlag |
                                               PacketStatus.UnsynchronizedFlag | PacketStatus.PmuErrorFlag);
    }

    public void Stop() {
      // nothing to stop really...
    }

    public void Reset() {
      using (_lock.Acquire()) {
        _packetInfoMap.PacketMap.Clear();
      }
    }

    public void UpdateMap(uint timeCounter, PacketInfo packetInfo) {
      UpdateMap(new Range<uint>(timeCounter, timeCounter), packetInfo);
    }

    public void UpdateMap(Range<uint> timeRange, PacketInfo packetInfo) {
      using (_lock.Acquire()) {
        _packetInfoMap.PacketMap.ChangeStatus(timeRange, packetInfo);
        RemoveVeryOldItemsIfNeeded();
      }
    }

    private void RemoveVeryOldItemsIfNeeded() {
      // Post-increment: values 0 to 49 return, so trimming runs on every 51st call.
      if (_removeOldItemsCounter++ < 50) {
        return;
      }
      _removeOldItemsCounter = 0;
      RemoveVeryOldItemsNow();
    }

    private void RemoveVeryOldItemsNow() {
      using (_lock.Acquire()) {
        var range = _packetInfoMap.PacketMap.TotalMapRange;
        // A null total range means there is nothing to trim.
        if (range == null) {
          return;
        }
        long oldestToKeep = 0;
        // Example with 16384 frames kept: a newest counter of 20000 gives 3616, and counters 0 to
        // 3616 are cleared if the map starts below that. A newest counter at or below 16384 keeps
        // everything.
        if (range.End > _numberOfFramesToKeep) {
          oldestToKeep = range.End - _numberOfFramesToKeep;
        }

        if (range.Start >= oldestToKeep) {
          return;
        }

        _packetInfoMap.PacketMap.ClearPartial(new Range<uint>(0, (uint)oldestToKeep));
      }
    }
  }
}
