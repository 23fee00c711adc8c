/*
 * Carries the four timestamps of one time-sync exchange, tagged with the request id it answers.
 */
using System;

namespace Obtarel.Pmu.Concentrator.TimeSync.Messages
{
  public class RoundtripSyncInfo
  {
    public byte RequestId { get; set; }
    public DateTime ServerSendTime { get; set; }
    public DateTime PmuReceiveTime { get; set; }
    public DateTime PmuSendTime { get; set; }
    public DateTime ServerReceiveTime { get; set; }
  }
}
