/*
 * Keeps, for one PMU, the ranges of message counters still to be requested, stored in the source's
 * range map with each range's request info. AddMissingRange clips an incoming range to the lowest
 * valid counter and, once the oldest packet is known, to the device memory range before storing
 * it. RemoveMissingRange drops the ranges that a received speed satisfies, and GetNextMissingRange
 * hands out the highest-priority range. A lock guards the map, and a cached count of missing
 * packets is reset on each local change and on the map's RangeChanged event. Ranges below the
 * device memory start are pruned when the oldest packet first becomes known, and after that on
 * every 60th lookup.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using log4net;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;
using Obtarel.Timers;

namespace Obtarel.Pmu.Concentrator.PacketTracking {
  internal class MissingRangesTracker : IMissingRangesTracker, IMissingRangesProvider {
    private static readonly ILog Log = LogManager.GetLogger(typeof(MissingRangesTracker));
    private readonly TimedLock _lock = new TimedLock(typeof(MissingRangesTracker));

    private readonly int _pmuId;
    private readonly IMissingRangesSource _data;
    private readonly ISdMemoryStatusInternal _memoryStatus;
    private readonly RequestPriority _priority;
    /// <summary>
    /// Starts true so that the first lookup after the oldest packet becomes known prunes at once
    /// instead of waiting for the 60-call counter.
    /// </summary>
    private volatile bool _oldestPacketPreviouslyUnknown = true;

    /// <summary>
    /// Cached result of NumberOfMissingPackets; null means it must be recomputed from the map.
    /// </summary>
    private long? _numberOfMissingPackets;
    private int _accessCount;

    /// <summary>
    /// Limits the pruning warning in RemoveOldMissingRangesNow to at most one per 60 seconds.
    /// </summary>
    private ElapsedTimer _timeOfLastLogWarn = ElapsedTimer.Create(true);


    private MissingRangesTracker(int pmuId, RequestPriority priority, ISdMemoryStatusInternal memoryStatus,
                                 IMissingRangesSource missingRanges) {
      _pmuId = pmuId;
      _priority = priority;
      _data = missingRanges;
      _memoryStatus = memoryStatus;
      // Subscribing here makes changes that other code makes to the shared map reset the cached
      // packet count too.
      missingRanges.Map.RangeChanged += OnRangeChanged;
    }

    private void OnRangeChanged(object sender, EventArgs<Range<uint>> e) {
      InvalidateCache();
    }

    public RequestPriority Priority {
      get { return _priority; }
    }

    public void AddMissingRange(Range<uint> range, IRangeRequestInfo info) {
      using (_lock.Acquire()) {
        if (info.Fps.IsStopped()) {
          // this range is without any request, no need to track
          return;
        }
        // A range that ends below the lowest valid counter is dropped whole; one that only starts
        // below it is clipped further down.
        if (range.End < SettingsHelper<Settings>.Current.CommMonitor.LowestValidMessageCounter) {
          // outside of validation range, stop tracking
          return;
        }

        var memRange = _memoryStatus.GetDeviceMemoryRange();
        // Clipping to device memory applies only once the oldest packet is known. Example with
        // memory range 1000..5000: 900..950 is dropped, 900..1200 becomes 1000..1200, 6000..7000
        // is dropped, and 4000..6000 becomes 4000..5000.
        if (_memoryStatus.IsOldestPacketKnown()) {
          // spec 6.10.15.3: Out of range requests
          if (range.Start < memRange.Start) {
            if (range.End < memRange.Start) {
              return; // already outside of range
            }
            range = range.MoveStart(memRange.Start);
            InvalidateCache();
          }
          if (range.Start > memRange.End) {
            // spec 6.10.15.3: Beyond range
            return;
          }
          if (range.End > memRange.End) {
            range = range.MoveEnd(memRange.End);
          }
        }

        if (range.Start < SettingsHelper<Settings>.Current.CommMonitor.LowestValidMessageCounter) {
          range = range.MoveStart(SettingsHelper<Settings>.Current.CommMonitor.LowestValidMessageCounter);
        }

        // CompareBySpeed is handed to the map to weigh the new request against any stored one it
        // overlaps; it returns the existing Fps value minus the new one, so 50 against 10 gives
        // 40.
        _data.Map.ChangeStatus(range, info, CompareBySpeed);
        InvalidateCache();
      }
    }

    public void RemoveMissingRange(Range<uint> range, Fps speed) {
      using (_lock.Acquire()) {
        // Each stored range overlapping the given one is cleared only where
        // RemoveLowerSpeedIfNotRelaxed agrees, and the cache is reset only when ClearPartial
        // reports a change.
        if (_data.Map.ClearPartial(range, r => RemoveLowerSpeedIfNotRelaxed(r, speed.Value))) {
          InvalidateCache();
        }
      }
    }

    public void RemoveAllMissingRanges() {
      using (_lock.Acquire()) {
        if (_data.Map.Clear()) {
          InvalidateCache();
        }
      }
    }

    public bool ContainsMissingItems {
      get {
        using (_lock.Acquire()) {
          // Until the oldest packet is known the tracker reports nothing, so in that state
          // GetNextMissingRange returns null and NumberOfMissingPackets counts 0.
          if (!IsMemoryStatusKnown) {
            return false;
          }
          return _data.Map.ContainsItems;
        }
      }
    }

    public IStatusRange<IRangeRequestInfo> GetNextMissingRange() {
      using (_lock.Acquire()) {
        if (!ContainsMissingItems) {
          return null;
        }
        // Pruning may run here, so that ranges below the device memory start are dropped before
        // one is picked.
        RemoveOldMissingRangesIfNeeded();
        // Picks the first range whose request priority has the highest numeric value.
        return _data.Map.FirstWithMax(s => (int)s.Status.Priority);
      }
    }

    public bool IsMemoryStatusKnown {
      get { return _memoryStatus.IsOldestPacketKnown(); }
    }

    private void InvalidateCache() {
      _numberOfMissingPackets = null;
    }

    public long NumberOfMissingPackets {
      get {
        using (_lock.Acquire()) {
          if (_numberOfMissingPackets != null) {
            return _numberOfMissingPackets.Value;
          }
          long result = 0;
          if (ContainsMissingItems) {
            foreach (var r in _data.Map.GetRangesImage()) {
              // Counted in long with inclusive ends: a range 10..19 adds 10, and a full
              // 0..uint.MaxValue range adds 4294967296, which a uint sum could not hold.
              result += (long)r.Range.End - r.Range.Start + 1;
            }
          }
          _numberOfMissingPackets = result;
          return result;
        }
      }
    }

    private int CompareBySpeed(IRangeRequestInfo existing, IRangeRequestInfo newRequest) {
      return existing.Fps.Value - newRequest.Fps.Value;
    }

    private int CompareBySpeedIfNotRelaxed(IRangeRequestInfo existing, IRangeRequestInfo newRequest) {
      if (existing.Policy == SpeedPolicy.Relaxed) {
        return -1; // existing is bigger, "won't touch it"
      }
      if (newRequest.Fps.IsStopped()) {
        return -1; // do not remove existing ranges
      }
      return CompareBySpeed(existing, newRequest);
    }

    /// <summary>
    /// Decides, for each stored range, whether a received speed clears it. Relaxed ranges and a
    /// received speed of 0 are always cleared; otherwise the speed must reach the stored Fps, so a
    /// received 25 clears a range stored at 10 but keeps one stored at 50.
    /// </summary>
    private bool RemoveLowerSpeedIfNotRelaxed(IStatusRange<IRangeRequestInfo> existingRange, int receivedFps) {
      if (existingRange.Status.Policy == SpeedPolicy.Relaxed) {
        return true; // we can always remove the range
      }
      if (receivedFps == 0) {
        return true; // we can always remove the range
      }

      return receivedFps >= existingRange.Status.Fps.Value;
    }

    private int CompareByPriorityThenRange(IStatusRange<IRangeRequestInfo> left, IStatusRange<IRangeRequestInfo> right) {
      if (left.Status.Priority != right.Status.Priority) {
        return (int)left.Status.Priority - (int)right.Status.Priority;
      }
      return Comparer<uint>.Default.Compare(left.Range.Start, right.Range.Start);
    }

    /// <summary>
    /// Called from GetNextMissingRange while its lock is held.
    /// </summary>
    private void RemoveOldMissingRangesIfNeeded() {
      if (!_memoryStatus.IsOldestPacketKnown()) {
        return;
      }
      if (_oldestPacketPreviouslyUnknown) {
        _oldestPacketPreviouslyUnknown = false;
        RemoveOldMissingRangesNow();
        return;
      }
      // After the first run, pruning happens once per 60 calls: calls 1 to 59 return here, and the
      // 60th resets the counter and prunes.
      Interlocked.Increment(ref _accessCount);
      if (_accessCount < 60) {
        return; // for performance reasons, we do this only occassionally
      }
      _accessCount = 0;
      RemoveOldMissingRangesNow();
    }

    private void RemoveOldMissingRangesNow() {
      using (_lock.Acquire()) {
        if (!_memoryStatus.IsOldestPacketKnown()) {
          return;
        }
        // An always-true predicate fetches the first stored range; with an empty map there is
        // nothing to prune.
        var first = _data.Map.FirstOrDefault(dummy => true);
        if (first == null) {
          return;
        }
        // Computed in long so that a memory start of 0 gives -1 and is skipped by the cutOff > 0
        // test instead of wrapping to uint.MaxValue. Example: start 1000 gives cutOff 999, and a
        // first range starting at 500 leads to clearing 0..999.
        long cutOff = (long)_memoryStatus.GetDeviceMemoryRange().Start - 1;
        if (cutOff > 0 && first.Range.Start < (uint)cutOff) {
          if (_timeOfLastLogWarn.SecondsElapsed64 > 60) {
            _timeOfLastLogWarn.Reset();
            var sb = new StringBuilder();
            sb.Append("PMU");
            sb.AppendPmuId(_pmuId);
            sb.Append(" Removing missing ranges outside flash/SD range. Reported oldest counter: ");
            sb.Append(cutOff);
            sb.Append(", first item in list was: ");
            sb.Append(((object)first)?.ToString());
            // The map is cleared between the two Append calls so the message shows the first range
            // both before and after pruning.
            _data.Map.ClearPartial(new Range<uint>(0, (uint)cutOff));
            sb.Append(". First item is now: ");
            sb.Append(_data.Map.FirstOrDefault(dummy => true).Coalesce(f => ((object)f).ToString(), "null"));
            Log.Warn(sb.ToString());
          }
          else {
            _data.Map.ClearPartial(new Range<uint>(0, (uint)cutOff));
          }

          InvalidateCache();
        }
      }
    }

    public static IMissingRangesTracker Create(int pmuId, RequestPriority priority, ISdMemoryStatusInternal memoryStatus,
                                               IMissingRangesSource missingRanges) {
      // When the PMU's overrides turn off missing-packet collection, the four listed source types
      // get a DummyMissingRangesTracker; any other source still gets a real tracker.
      var funcOverrides = SettingsHelper<Settings>.Current.Misc.GetFuncOverridesForPmu(pmuId);
      if (funcOverrides != null && funcOverrides.DoNotCollectMissingPackets) {
        // do not track
        switch (missingRanges.Source) {
          case MissingRangesSourceType.LowResPacketTracker:
          case MissingRangesSourceType.EventDetailsFullRequestPacketTracker:
          case MissingRangesSourceType.DroppedPacketTracker:
          case MissingRangesSourceType.PacketFlagsAlerter:
            return new DummyMissingRangesTracker(priority, memoryStatus, missingRanges);
        }
      }

      return new MissingRangesTracker(pmuId, priority, memoryStatus, missingRanges);
    }
  }

}
