/*
 * Parses the 22-byte "FN" message that reports frames the device could not deliver. Hex flags sit
 * at offset 2, and the start and end counters at offsets 4 and 12. The flags map to a
 * PacketStatus, and every counter in the inclusive range becomes a TooOldPacket. The loss is
 * logged and the full length is consumed every time.
 */
using System.Collections.Generic;
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Parsers
{
  /// <summary>
  /// Parser for processing FN command received from a PMU. This is sent by the PMU if frame which it read from
  /// flash, sadly turned out to be shit.
  /// </summary>
  internal class DataFrameLostParser : AsciiCookieParserBase<IEnumerable<IRawPacket>>
  {
    private static readonly ILog Log = LogManager.GetLogger("DataFrameLostParser");
    private readonly IPmuContext _pmuContext;
    private readonly ICrcTester _crc;
    private readonly Endian _endian;

    public DataFrameLostParser(IPmuContext pmuContext)
      : base(ParserOptions.Default.Endian)
    {
      ObjectExt.ThrowIfNull(pmuContext, "pmuContext");
      _pmuContext = pmuContext;
      _endian = ParserOptions.Default.Endian;
      _crc = new CrcTester(_endian, 0, 20);
    }

    public override int Length { get { return 22; } }

    public override string Cookie { get { return "FN"; } }

    protected override ICrcTester CrcTester
    { get { return _crc; } }

    public override IParserResult<IEnumerable<IRawPacket>> ParseActualData(IIndexable<byte> source)
    {
      // Read as one hex byte and widened to ushort for the status mapping.
      var nativeFlags = source.ToHexByte(2); //though it should store "PacketStatusCore" status value.
      uint start = source.ToHexUInt32(4);
      uint end = source.ToHexUInt32(12);
      List<IRawPacket> output = new List<IRawPacket>();
      PacketStatus statusFlag = DataFrameCollectionParser.GetErrorStatusFromNativeFlags((ushort)nativeFlags);

      // Before any valid data, the parse still succeeds but returns an empty list.
      if (_pmuContext.ReceivedAnyValidData)
      {
        // A long counter lets end equal uint.MaxValue without i++ wrapping and looping forever.
        // Start 10 and end 12 yield packets 10, 11 and 12. When start is greater than end, none
        // are produced.
        for (long i = start; i <= end; i++)
        {
          var packet = new TooOldPacket(_pmuContext.PmuId, statusFlag, (uint)i);
          output.Add(packet);
        }
      }

      _pmuContext.CreateLogger (Log).Error("Lost packets (", start, " to ", end, "), reason: ", statusFlag.ToString());
      return new ParserResult<IEnumerable<IRawPacket>>(ParserResultType.Success, output, Length);
    }
  }
}
