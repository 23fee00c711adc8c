using Obtarel.Connections.Commands;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Concentrator.TimeSync.Commands;
using Obtarel.Pmu.Concentrator.TimeSync.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Threading;
using Obtarel.Timers;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator.TimeSync.Consumers
{
  /// <summary>
  /// Sends time sync requests every 15 minutes and, once five replies are in, logs the median delay
  /// and offset.
  /// </summary>
  public class TimeSyncManager : IConsumer<IRawPacket>, IStoppable, IConsumer<RoundtripSyncInfo>
  {
    private readonly IPmuContext _pmuctx;
    private readonly ICommandDispatcher _cmdDisp;
    private byte _reqCounter;
    private List<RoundtripSyncInfo> _responses;
    private readonly ElapsedTimer _timeSinceSyncReq = ElapsedTimer.Create(true);

    public TimeSyncManager(IPmuContext pmuctx, ICommandDispatcher cmdDispatcher)
    {
      _pmuctx = pmuctx;
      _cmdDisp = cmdDispatcher;
    }

    public void ConsumeItem(IRawPacket item)
    {
      // Only real-time packets with normal GPS status outside test mode drive the timer.
      if (!item.IsRealTime() || item.Timestamp.GpsStatus != GpsStatus.Normal || _pmuctx.CurrentMode == PmuMode.Test)
        return;

      // 900 seconds = 15 minutes between sync rounds.
      if (_timeSinceSyncReq.SecondsElapsed64 > 900)
      {
        if (!_pmuctx.Capabilities.SupportsTimeSync)
        {
          // Devices without time sync support still reset the timer so the check waits another 15
          // minutes.
          _timeSinceSyncReq.Reset();
          return;
        }
        // The byte counter wraps from 255 to 0, so request ids repeat after 256 requests.
        _cmdDisp.SendRequest(new TimeSyncReq(++_reqCounter));
        _timeSinceSyncReq.Reset();
      }
    }

    public void ConsumeItem(RoundtripSyncInfo item)
    {
      // Created lazily and dropped after each round, so every round starts with an empty list.
      var responses = _responses ?? (_responses = new List<RoundtripSyncInfo>());
      responses.Add(item);

      // log the response
      if (Log.IsDebugEnabled)
      {
        using (var sbpool = Collections.StringBuilderPool.GetPooledObject256())
        {
          var sb = sbpool.Object;
          sb.Append("PMU").AppendPmuId(_pmuctx.PmuId).AppendLine(" roundtrip time data received: ");
          sb.AppendLine(string.Format(" REQ ID: {0}", item.RequestId));
          sb.AppendLine(string.Format(" SRV TX: {0:yyyy-MM-dd HH:mm:ss.fff}", item.ServerSendTime));
          sb.AppendLine(string.Format(" PMU RX: {0:yyyy-MM-dd HH:mm:ss.fff}", item.PmuReceiveTime));
          sb.AppendLine(string.Format(" PMU TX: {0:yyyy-MM-dd HH:mm:ss.fff}", item.PmuSendTime));
          sb.AppendLine(string.Format(" SRV RX: {0:yyyy-MM-dd HH:mm:ss.fff}", item.ServerReceiveTime));
          Log.Debug(sb.ToString());
        }
      }

      // if we don't have enough responses to decide just yet, request more
      if (responses.Count < 5)
      {
        // Each reply triggers the next request right away until five samples exist, and resetting
        // the timer keeps the periodic check from adding another.
        _cmdDisp.SendRequest(new TimeSyncReq(++_reqCounter));
        _timeSinceSyncReq.Reset();
        return;
      }

      // otherwise, take the median of the collected samples
      var results = new List<Tuple<double, double>>(5);
      // Delay = (server RX - server TX) - (device TX - device RX); offset = mean of the two
      // one-way differences. E.g. TX 0.000, device RX 0.130, device TX 0.140, RX 0.100 gives delay
      // 0.090 s and offset 0.085 s.
      foreach (var response in responses)
      {
        // http://en.wikipedia.org/wiki/Network_Time_Protocol - compute the roundtrip delay (rtd)
        // and possible offset

        double rtd = (response.ServerReceiveTime - response.ServerSendTime - (response.PmuSendTime - response.PmuReceiveTime)).TotalSeconds;
        double offset = ((response.PmuReceiveTime - response.ServerSendTime) + (response.PmuSendTime - response.ServerReceiveTime)).TotalSeconds / 2.0;
        results.Add(Tuple.Create(rtd, offset));
      }
      // Sorted by delay only; the offset taken is the one paired with the median-delay sample.
      results.Sort(t => t.First);
      // median value
      var rtdsec_median = results[2].First;
      var offset_median = results[2].Second;

      // PMU-PDC link is a bidirectional messaging transport, so the TX link characteristics are indistinguishable from RX.
      // When the median RTD exceeds 50 ms, 45% of it is added to the time offset to account for the time
      // it takes to return the response, not only the time to send the request from the server to the PMU

      if (rtdsec_median > 0.050)
        offset_median += (rtdsec_median * 0.45);

      var logmsg = string.Format("PMU#{0} median roundtrip delay: {1:0.000}s, PMU time offset: {2:0.000}s",
        PmuIdHelper.ConvertToStringNoHash(_pmuctx.PmuId),
        rtdsec_median,
        offset_median
        );
      Log.Info(logmsg);

      // reset for next time
      _responses = null;
    }

    public void Stop()
    {
    }

    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TimeSyncManager));
  }
}
