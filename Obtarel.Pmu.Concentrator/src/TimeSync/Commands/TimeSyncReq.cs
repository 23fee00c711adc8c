using Obtarel.Connections.Commands;
using Obtarel.Connections.Ports;
using Obtarel.Extensions;
using Obtarel.Pmu.Concentrator.Watchdog;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Concentrator.TimeSync.Commands
{
  // NOTE type of this request identifies it with the response - because we only need one, we can just use a constant
  // if we later need to mix different types of requests, we'll need to supply the type as a parameter and save it locally here
  internal class TimeSyncReq : IPortCommand
  {
    private readonly byte _requestId;
    private readonly DateTime? _timestamp;

    public TimeSyncReq(byte requestId, DateTime? timestamp = null)
    {
      _requestId = requestId;
      _timestamp = timestamp;
    }

    /// <summary>
    /// NoQueueing keeps a stale request from going out late with a send stamp that no longer
    /// matches the real send moment.
    /// </summary>
    public IEnumerable<IPortCommandOption> Options
    {
      get
      {
        yield return CommandOptions.NoQueueing; // do not requeue TS requests!!!
      }
    }

    public byte[] GetBytes(IPort port)
    {
      // The stamp is taken when the bytes are built, not when the request is created.
      var time = _timestamp ?? TimeProvider.UtcNow; // allow to override the request send time, e.g. for testing
      var timestampUnix = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(time);
      var timestampMs = time.Millisecond;
      // Hex ASCII: 2 digits of id, 8 of whole Unix seconds and 4 of milliseconds, e.g. id 3 at 500
      // ms ends in "...01F4".
      return string.Format("TMGET{0:X2}{1:X8}{2:X4}", _requestId, timestampUnix, timestampMs).ToAsciiArray();
    }
  }
}
