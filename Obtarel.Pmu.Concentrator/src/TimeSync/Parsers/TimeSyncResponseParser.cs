/*
 * Parses a fixed 25-byte little-endian time-sync response into RoundtripSyncInfo. The cookie is
 * followed by the request id and three timestamps, each in seconds plus milliseconds. The server
 * receive time comes from the local UTC clock at parse time.
 */
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.TimeSync.Messages;
using Obtarel.Pmu.Entities;
using System;

namespace Obtarel.Pmu.Concentrator.TimeSync.Parsers
{
  public class TimeSyncResponseParser : AsciiCookieParserBase<RoundtripSyncInfo>
  {
    public override string Cookie { get { return CookieConstant; } }

    public override Int32 Length { get { return MinLength; } }

    public TimeSyncResponseParser()
      : base(Conversion.Endian.Little) { }

    /// <summary>
    /// The 6 cookie bytes, 1 id byte and three timestamps of 4-byte Unix seconds plus 2-byte
    /// milliseconds give 6 + 1 + 18 = 25.
    /// </summary>
    public const int MinLength = 6 + 1 + 3 * (4 + 2);
    public const string CookieConstant = "tmresp";

    public override IParserResult<RoundtripSyncInfo> ParseActualData(IIndexable<byte> source)
    {
      // Read before decoding, this value becomes ServerReceiveTime.
      var rxTime = TimeProvider.UtcNow;
      // Data starts right after the 6-byte cookie.
      int idx = Cookie.Length;

      byte reqId = source[idx];
      idx++;

      var unixTime = Endian.ToUInt32(source, idx);
      idx += 4;
      var ms = Endian.ToUInt16(source, idx);
      idx += 2;
      // Any millisecond field above 999 rejects the whole packet with an error result.
      if (ms > 999)
        return ParserResult<RoundtripSyncInfo>.Error(string.Format("pdcTxMs was {0}", ms));

      var pmuRxUnix = Endian.ToUInt32(source, idx);
      idx += 4;
      var pmuRxMs = Endian.ToUInt16(source, idx);
      idx += 2;
      if (pmuRxMs > 999)
        return ParserResult<RoundtripSyncInfo>.Error(string.Format("pmuRxMs was {0}", pmuRxMs));

      var pmuTxUnix = Endian.ToUInt32(source, idx);
      idx += 4;
      var pmuTxMs = Endian.ToUInt16(source, idx);
      idx += 2;
      if (pmuTxMs > 999)
        return ParserResult<RoundtripSyncInfo>.Error(string.Format("pmuRxMs was {0}", pmuTxMs));

      var result = new RoundtripSyncInfo
      {
        RequestId = reqId,
        ServerSendTime = UnixTimeTag.UnixTimeToDateTimeUTC(unixTime, ms),
        PmuReceiveTime = UnixTimeTag.UnixTimeToDateTimeUTC(pmuRxUnix, pmuRxMs),
        PmuSendTime = UnixTimeTag.UnixTimeToDateTimeUTC(pmuTxUnix, pmuTxMs),
        ServerReceiveTime = rxTime,
      };

      // Reports Length (25) bytes as consumed.
      return ParserResult.Success(result, Length);
    }

    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(TimeSyncResponseParser));
  }
}
