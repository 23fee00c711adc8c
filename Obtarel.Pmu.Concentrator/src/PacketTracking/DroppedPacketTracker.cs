/*
 * Classifies each raw packet from a device by its time counter against the highest valid counter
 * seen so far, and records gaps as missing ranges for later requests. ConsumeItem wraps the
 * packet, and FlagPacketStatus picks one of three branches: packets from memory ahead of the
 * counter, packets from memory at or behind it, and all other packets. Each branch sets a
 * PacketStatus through UpdateStatus. Only a valid packet from memory that is ahead of the counter
 * advances _previousEndCounter, which the constructor seeds from the SD memory status and Reset
 * sets back to -1. Missing-range queries and edits are passed on to the tracker built in the
 * constructor.
 */
using static Obtarel.Pmu.Concentrator.Settings;
using System;
using Obtarel.Collections;
using Obtarel.Core;
using Obtarel.Diagnostics;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.FpsManagement;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using log4net;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
  internal class DroppedPacketTracker : IConsumer<IRawPacket>, IStoppable, IMissingRangesTracker, IMissingRangesProvider
  {
    private static readonly IProfiler Profile = Profiler.GetProfiler ("PacketTracker");
    private readonly PmuLog Log;
    private readonly object _lock = new object();
    private readonly int _pmuId;
    private readonly ISdMemoryStatusInternal _memoryStatus;
    private readonly IMissingRangesTracker _missingRanges;
    private readonly ICurrentSpeedState _speedSettings;
    /// <summary>
    /// -1 means there is no reference counter: the gap check requires a value other than -1, so the
    /// next new packet only sets the counter and adds no range.
    /// </summary>
    private long _previousEndCounter = -1;
    /// <summary>
    /// Both speeds start at one frame per second until a packet reports a speed.
    /// </summary>
    private Fps _flashItemSpeed = Fps.OnePerSecond;
    private Fps _currentItemSpeed = Fps.OnePerSecond;
		


    public DroppedPacketTracker(int pmuId, ISdMemoryStatusInternal memoryStatus, IMissingRangesSource missingRangesSource, ICurrentSpeedState speedSettings)
    {
      ObjectExt.ThrowIfNull(memoryStatus, "memoryTracker");
      ObjectExt.ThrowIfNull(missingRangesSource, "missingRangesRepo");
      _pmuId = pmuId;
      _memoryStatus = memoryStatus;
      _speedSettings = speedSettings;
      // The inner tracker gets High priority, the same value that Priority returns for the ranges
      // added here.
      _missingRanges = MissingRangesTracker.Create(pmuId, RequestPriority.High, memoryStatus, missingRangesSource);
      ISdMemoryInfo sd = _memoryStatus.SdMemoryInfo;
      // The SD current frame is used as the starting counter only once the flash status has been
      // received; otherwise the counter starts at -1.
      _previousEndCounter = sd.CurrentFrame;
      if (!sd.ReceivedFlashStatus)
        _previousEndCounter = -1;

      Log = new PmuLog (pmuId, "PacketTracker");
      // When the per-device override disables collecting missing packets, the source's map is
      // emptied at start-up.
      var overrides = SettingsHelper<Settings>.Current.Misc.GetFuncOverridesForPmu (_pmuId);
      if (overrides != null && overrides.DoNotCollectMissingPackets)
      {
        missingRangesSource.Map.Clear();
        Log.Warn("Collecting missing packets is disabled for this device");
      }

      Log.Info("Init done, previous real-time counter was ", _previousEndCounter.ToString());
    }

    public int DeviceId { get { return _pmuId; } }

    internal void Reset()
    {
      lock (_lock)
      {
        Log.Info("Resetting counters");
        _previousEndCounter = -1;
      }
    }


    public void ConsumeItem(IRawPacket item)
    {
      FlagPacket(new ReceivedPacketInfo(item));
    }

    /// <summary>
    /// Function used to collect information about incomming frames. Assigns every frame a status
    /// and calculates missing ranges.
    /// </summary>    
    private void FlagPacket(IReceivedPacketInfo value)
    {
      // Any exception while classifying is logged and swallowed, so it never reaches the code
      // calling ConsumeItem.
      try
      {
        FlagPacketStatus(value);
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
    }

    private void FlagPacketStatus(IReceivedItemInfo value)
    {
      bool fromMemory = value.ReceivedFromMemory();

      // A packet from memory with a higher counter is new. Its speed is kept only when the packet
      // is valid and its rate is positive, so a zero-rate frame leaves the previous speed in
      // place.
      if (value.TimeCounter > _previousEndCounter && fromMemory)
      {
        // if we receved packet with higer ite count than previous packet remeber how fast it is but only if it is valid
        if (!value.IsPacketTooOld)
        {
          if (value.Fps.Value > 0) _currentItemSpeed = value.Fps;
        }

        #region PACKET DATA INFORMATION GATHERING
        // if packet is too old then it is just a invalid frame with high timestamp 
        // do not add hole before it and mark it as invalid packet
        if (value.IsPacketTooOld)
        {
          // A too-old packet returns before _previousEndCounter is updated, so the next valid
          // packet is still compared with the last valid counter.
          FlagAsTooOldItem(value);
          Log.Error(String.Format(@"Previous real-time counter was [0x{0:X8}], but device returned an invalid frame with future message counter [0x{1:X8}]", _previousEndCounter, value.TimeCounter));
          return;
        }
        // if not then it must be suitable real time packet
        else
        {
          FlagAsNewItem(value);

          // if packet is not first and it appears that it's packet id is greather that previous packet + 1
          if (value.TimeCounter > _previousEndCounter + 1 && _previousEndCounter != -1)
          {
            // then we must add hole before this packet ...

            var missingPacketsRange = new Range<uint>((uint)(_previousEndCounter + 1), value.TimeCounter - 1);
            // For example, a previous counter of 100 and a packet with counter 105 add the range
            // 101 to 104. That range is requested at the default frame rate, ignoring the current
            // speed, with High priority.
            using (Profile.Step("AddMissingRange"))
              _missingRanges.AddMissingRange(missingPacketsRange,
                new RangeRequestInfo(_speedSettings.DefaultFps, SpeedPolicy.IgnoreCurrentSpeedPolicy,
                "DroppedPacketTracker", Priority));
          }
        }

        // packet is new so we update "wait for" counter

        // update current packet id counter
        _previousEndCounter = value.TimeCounter;
        #endregion
      }
      else if (value.TimeCounter <= _previousEndCounter && fromMemory)
      {
        // An equal counter means the same frame arrived again; a lower counter means the device's
        // counter went back. Either way, the case is logged and _previousEndCounter is left
        // unchanged.
        FlagAsOldItem(value);
        var message = String.Format(@"Previous real-time counter was [{0} (0x{0:X8})], but device returned a real-time frame with counter [{1} (0x{1:X8})]", _previousEndCounter, value.TimeCounter);
        if (value.TimeCounter < _previousEndCounter)
        {
          message = "CounterResetException: " + message + ". COUNTER MAP MUST BE CLEARED MANUALLY!";
        }
        Log.Error(message);
      } 
      else 
      { //packet not from memory. Finally missing data came
        if (!value.IsPacketTooOld)
        {
          lock (_lock)
          {
            // The speed of valid packets in this branch is stored under the lock, where
            // LastReceivedOldItemSpeed reads it.
            _flashItemSpeed = value.Fps;            
          }
        }
        // if packet arrived too late flag it as too old 
        if (value.IsPacketTooOld)
        {
          FlagAsTooOldItem(value);

          // A too-old packet in this branch whose counter is ahead of the last valid one is also
          // flagged Discarded, once a reference counter exists.
          if (value.TimeCounter > _previousEndCounter + 1 && _previousEndCounter != -1)
          {
            // log it
            Log.Warn(string.Format(@"Previous real-time counter was [0x{0:X8}], but device returned an invalid frame with future message counter [0x{1:X8}]", _previousEndCounter, value.TimeCounter));
            UpdateStatus(value, PacketStatus.Discarded);
            Log.Error("This packet will be completely discarded (not even shown on packet map):", value.ToString());
          }
        }
        // if not then missing packet was found
        else
        {
          FlagAsOldItem(value);
        }
      }
    }

    public Fps LastReceivedOldItemSpeed
    {
      get { lock (_lock) return _flashItemSpeed; }
    }

    public Fps LastReceivedNewItemSpeed
    {
      get
      {
        lock (_lock)
          return _currentItemSpeed;
      }
      set
      {
        // A stopped speed is ignored, so the last running speed is kept.
        lock (_lock)
          if (! value.IsStopped() )
            _currentItemSpeed = value;
      }
    }

    public void Stop()
    {
      
    }

    private void UpdateStatus(IReceivedItemInfo e, PacketStatus packetStatus)
    {
      PacketStatus oldStatus = e.Status;
      // Only the core bits are compared. For example, a packet already flagged NewItem that is now
      // flagged MissingItemNowReceived triggers the warning.
      PacketStatus statusCore = oldStatus & PacketStatus.StatusCoreMask;
      if (statusCore != PacketStatus.None && statusCore != packetStatus)
        Log.Warn("Packet ", e.ToString(), " will be flagged as ", packetStatus.ToString(), 
          ", but it is already flagged as ", statusCore.ToString());

      // A status carrying ErrorFlag clears the core bits first, so the error replaces the earlier
      // core status instead of being combined with it. Other statuses are added to the existing
      // flags.
      if (packetStatus.HasFlag(PacketStatus.ErrorFlag))
        e.Status = e.Status & ~PacketStatus.StatusCoreMask;

      e.Status = e.Status.SetFlag(packetStatus); 
    }

    protected virtual void FlagAsNewItem(IReceivedItemInfo e)
    {
      UpdateStatus (e, PacketStatus.NewItem);
      Log.Debug("New item received: ", e);
    }

    protected virtual void FlagAsOldItem(IReceivedItemInfo e)
    {
      UpdateStatus(e, PacketStatus.MissingItemNowReceived);
      Log.Debug("Missing (old) item received: ", e);
    }

    protected virtual void FlagAsTooOldItem(IReceivedItemInfo e)
    {
      UpdateStatus(e, PacketStatus.ErrorTooOldPacket);
      Log.Debug("Too old item received: ", e);
    }

		public RequestPriority Priority { get { return RequestPriority.High; }  }

    /// <summary>
    /// This member and the ones below forward to the inner tracker without changes.
    /// </summary>
    public IStatusRange<IRangeRequestInfo> GetNextMissingRange()
		{
		  return _missingRanges.GetNextMissingRange();
		}

    public Int64 NumberOfMissingPackets { get { return _missingRanges.NumberOfMissingPackets; }}

    public bool IsMemoryStatusKnown { get { return _missingRanges.IsMemoryStatusKnown; } }

    public void AddMissingRange(Range<uint> range, Obtarel.Pmu.Entities.IRangeRequestInfo info)
		{
      _missingRanges.AddMissingRange(range, info);
		}

    public void RemoveMissingRange(Range<uint> range, Fps fps)
		{
      _missingRanges.RemoveMissingRange(range, fps);
		}

    public void RemoveAllMissingRanges()
		{
      _missingRanges.RemoveAllMissingRanges();
		}

	  public bool ContainsMissingItems
	  {
	    get { return _missingRanges.ContainsMissingItems; }
	  }
  }
}
