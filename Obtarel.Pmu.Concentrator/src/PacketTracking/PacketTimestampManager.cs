/*
 * Checks each raw packet's reported time against its receive time. Packets with bad timestamps
 * lose the Locked GPS flag, gain Fault or FarInFuture, and produce a rate-limited error log. When
 * fixing is enabled, real-time frames are fed to the shared TimeConsensus. If latency stays at 15
 * minutes or more, a fixed tick offset is derived once: filtered latency minus the consensus
 * median. It is applied only after a wait since the last correct frame and once server time is
 * certainly valid. That offset, the filter and the active flag persist until a frame with lower
 * latency clears them.
 */
using System;
using System.Globalization;
using System.Text;
using Obtarel.Extensions;
using Obtarel.Utilities.RateLimiting;
using Obtarel.MathExt.Filters;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;
using Timestamp = Obtarel.Pmu.Entities.Timestamp;

namespace Obtarel.Pmu.Concentrator.PacketTracking
{
  internal class PacketTimestampManager : IConsumer<IRawPacket>, IStoppable
  {
    /// <summary>
    /// At most 10 error logs per 60 seconds and 50 per day, keyed by PMU id.
    /// </summary>
    private readonly RateLimiter _limiterPerMinute;
    private readonly RateLimiter _limiterPerDay;
    /// <summary>
    /// Reset by every frame whose latency is under 15 minutes. Its elapsed seconds delay the first
    /// correction.
    /// </summary>
    private readonly ElapsedTimer _timeOfCorrectFrame = ElapsedTimer.Create(true);
    private readonly PmuLog Log;
    private readonly int _pmuId;
    private readonly bool _fixInvalidTimestamps;
    private readonly int _secondsToWaitBeforeFix;

    /// <summary>
    /// Created on the first high-latency frame that is not yet corrected, and dropped when
    /// correction is switched off.
    /// </summary>
    private PT1Filter _latencyFilter;
    private long _correctionDelta;
    private bool _correctionActive;

    public PacketTimestampManager(int pmuId, bool fixInvalidTimestamps = false, int secondsToWaitBeforeFix = 300)
    {
      _pmuId = pmuId;
      Log = new PmuLog (pmuId, log4net.LogManager.GetLogger(typeof (PacketTimestampManager)));
      _limiterPerMinute = RateLimiter.Get($"PMU#{pmuId}_TimeQualityMonitor_10/1min", 10, 60);
      _limiterPerDay = RateLimiter.Get($"PMU#{pmuId}_TimeQualityMonitor_50/1day", 50, 60*60*24);
      _fixInvalidTimestamps = fixInvalidTimestamps;
      _secondsToWaitBeforeFix = secondsToWaitBeforeFix;
    }

    public void ConsumeItem(IRawPacket item)
    {
      // An invalid packet is only marked Fault. Neither the time checks nor the fix run for it.
      if (!item.IsValid())
      {
        UpdateStatus(item, GpsStatus.Fault);
        return;
      }

      bool isRealTime = item.IsRealTime();      
      DateTime timestamp = item.Timestamp.ReportedTimeUtc;
      DateTime timeReceived = item.Timestamp.TimeReceived.ToDateTimeUtc();
      // Positive when the frame claims a time later than its arrival.
      TimeSpan timeDifference = timestamp - timeReceived;

      // A frame 90 s ahead gives 1.5 minutes and is marked FarInFuture. Only the first matching
      // case in the chain below is applied.
      bool timestampIsFarInFuture = timeDifference.TotalMinutes > 1;
      bool timestampIsTooOld = timeDifference.TotalMinutes < -15;
      bool timestampIsUnreal = timestamp.Year < 2009;

      if (timestampIsFarInFuture)
      {
        LogErrorMessage("future", item, timestamp, timeReceived);
        UpdateStatus(item, GpsStatus.FarInFuture);
      }
      else if (timestampIsTooOld & isRealTime)
      {
        LogErrorMessage("real-time but older than 15 min", item, timestamp, timeReceived);
        UpdateStatus(item, GpsStatus.Fault);
      }
      else if (timestampIsUnreal)
      {
        LogErrorMessage("very old", item, timestamp, timeReceived);
        UpdateStatus(item, GpsStatus.Fault);
      }

      // The fix is attempted whether or not a check above flagged the packet.
      FixInvalidTimestamp(item);
    }

    /// <summary>
    /// Passes the timestamp by ref and stores whatever the fix leaves in it back on the packet.
    /// Non-real-time packets are never changed.
    /// </summary>
    private void FixInvalidTimestamp(IRawPacket item)
    {
      if (!_fixInvalidTimestamps)
        return;

      if (!item.IsRealTime())
        return;

      Timestamp ts = item.Timestamp;
      FixInvalidRealTimeTimestamp(_pmuId, ref ts);
      item.Timestamp = ts;
    }

    public void FixInvalidRealTimeTimestamp(int pmuId, ref Timestamp timestamp)
    {
      if (!_fixInvalidTimestamps)
        return;

      // Every frame feeds the consensus before any threshold is checked.
      TimeConsensus.Instance.Update(pmuId, timestamp);

      double latency = timestamp.GetLatency();
      Log.Debug($"Frame latency is {latency:0.0}s");

      // The threshold is 900 s of latency. Below it correction stops, and its stored offset is
      // cleared.
      if (latency < 15*60)
      {
        _timeOfCorrectFrame.Reset();

        if (_correctionActive)
        {
          Log.Info("TIMESTAMP CORRECTION was deactivated");
          _correctionDelta = 0;
          _correctionActive = false;
          _latencyFilter = null;
        }
        return;
      }

      // While correction is active, the stored offset is reused without being recomputed.
      if (_correctionActive)
      {
        timestamp = ApplyCorrection(timestamp);
        return;
      }

      // Without certain server time, no latency is filtered and no correction starts.
      if (!TimeConsensus.Instance.IsServerTimeCertainlyValid())
      {
        Log.Debug($"Not sure if server time is valid");
        return;
      }

      // The filter receives one sample per uncorrected high-latency frame, with a step of 1.0.
      _latencyFilter = _latencyFilter ?? new PT1Filter(20);
      _latencyFilter.Process(latency, 1.0);

      double filteredLatency = _latencyFilter.Value;

      double consensus = TimeConsensus.Instance.MedianFrameLatency();

      Log.Limited("WarnTimestampChange").Warn($"Timestamp will be automatically corrected "+
         $"(latency is {filteredLatency:0.0}s, expected latency: {consensus:0.0}s)");

      // The warning above is still logged while waiting. The default wait is 300 s since the last
      // correct frame.
      if (_timeOfCorrectFrame.SecondsElapsed64 < _secondsToWaitBeforeFix)
        return;

      if (filteredLatency.IsNaNOrInfinite())
      {
        Log.Limited("LatencyNanOrInfinite").Error($"Measured Pmu latency is invalid ({filteredLatency})");
        return;
      }

      Log.Error("TIMESTAMP CORRECTION APPLIED FROM THIS POINT");
      // The difference is rounded to whole seconds. For example, 3600.4 minus 0.6 rounds to 3600
      // s, giving a delta of 36,000,000,000 ticks.
      _correctionDelta = (long)(Math.Round(filteredLatency - consensus)*TimeSpan.TicksPerSecond);
      _correctionActive = true;
      timestamp = ApplyCorrection(timestamp);
    }

   
    /// <summary>
    /// Returns the input unchanged while inactive. Otherwise it adds the delta to ReportedTicks and
    /// replaces Locked with TimestampCorrected. Receive time, counter and quality are kept.
    /// </summary>
    public Timestamp ApplyCorrection(Timestamp timestamp)
    {
      if (!_correctionActive)
        return timestamp;
      
      Timestamp corrected = new Timestamp (
        timestamp.TimeReceived, 
        timestamp.MessageCounter, 
        timestamp.ReportedTicks + _correctionDelta, 
        timestamp.QualityInfo, 
        timestamp.GpsStatus.ClearFlag (GpsStatus.Locked).SetFlag (GpsStatus.TimestampCorrected));
      return corrected;
    }

    /// <summary>
    /// This overload adds only whole seconds, since the ticks are divided by TicksPerSecond, and
    /// keeps Nanoseconds. A delta of 36,000,000,000 ticks adds 3600 s.
    /// </summary>
    public global::Obtarel.Pmu.C37_118.Messages.Timestamp ApplyCorrection(global::Obtarel.Pmu.C37_118.Messages.Timestamp timestamp)
    {
      if (!_correctionActive)
        return timestamp;

      global::Obtarel.Pmu.C37_118.Messages.Timestamp corrected = new global::Obtarel.Pmu.C37_118.Messages.Timestamp (
        (uint) (timestamp.UnixSecondOfCentury + _correctionDelta / TimeSpan.TicksPerSecond),
        timestamp.Nanoseconds,
        timestamp.LeapSecondInfo,
        timestamp.TimeQualityInfo);

      return corrected;
    }

    /// <summary>
    /// Other GPS flags are kept. Only Locked is cleared before the new flag is ORed in.
    /// </summary>
    private static void UpdateStatus(IRawPacket item, GpsStatus flag)
    {
      GpsStatus status = item.Timestamp.GpsStatus;
      status = status.ClearFlag(GpsStatus.Locked);
      item.Timestamp = item.Timestamp.SetGpsStatus(status | flag);
    }

    private void LogErrorMessage(string message, IRawPacket item, DateTime reportedTime, DateTime currentTime)
    {
      // The message is dropped without any output once either limiter reports its limit exceeded.
      if (_limiterPerDay.LimitExceeded() || _limiterPerMinute.LimitExceeded())
      {
        return;
      }

      var info = new StringBuilder();
      info.Append("INVALID (");
      info.Append(message);
      info.Append(") TIMESTAMP at frame ");
      info.AppendLine(item.Timestamp.MessageCounter.ToString());
      info.Append("Frame status: [");
      info.Append(item.Status.ToString());
      info.Append("], GPS status: [");
      info.Append(item.Timestamp.GpsStatus.ToString());
      info.AppendFormat(" / 0x{0:x2}", (int) item.Timestamp.GpsStatus);
      info.AppendLine("]");

      // A reliable GPS status combined with a bad time adds a hint to check the server clock.
      if (item.Timestamp.GpsStatus.IsReliable())
      {
        info.AppendLine("WARNING! Gps status was reported as fully reliable but time seems to be invalid. Check if server time is correct!");
      }

      info.Append("Server time: ");
      info.Append(currentTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
      info.Append(", Frame time: ");
      info.Append(reportedTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
      Log.Error(info.ToString());
    }

    /// <summary>
    /// No resources are held, so there is nothing to stop.
    /// </summary>
    public void Stop()
    {
      
    }
  }
}
