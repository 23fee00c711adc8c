/*
 * Matches a fixed message: the "FN" cookie with eighteen zeros, followed by two more bytes. As
 * DataFrameLostParser lays out this message, it is the form whose flag, start and end fields are
 * all zero. The content is not read. An empty MissingRequestReceiveError is returned and all 22
 * bytes are consumed.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PacketTracking.Messages;
using Obtarel.Pmu.Parsing;

namespace Obtarel.Pmu.Concentrator.PacketTracking.Parsers
{
  internal class MissingRequestReceiveErrorParser : AsciiCookieParserBase<MissingRequestReceiveError>
  {
    private readonly ICrcTester _crc;
    private readonly Endian _endian;

    public MissingRequestReceiveErrorParser()
      : base(ParserOptions.Default.Endian)
    {
      _endian = ParserOptions.Default.Endian;
      _crc = new CrcTester(_endian, 0, 20, 20);
    }

    protected override ICrcTester CrcTester
    {
      get
      {
        return _crc;
      }
    }

    public override int Length
    {
      get
      {
        // A 20-character cookie plus 2 bytes gives 22, the same length DataFrameLostParser uses.
        return Cookie.Length + 2;
      }
    }

    public override string Cookie
    {
      get
      {
        return "FN000000000000000000";
      }
    }

    public override IParserResult<MissingRequestReceiveError> ParseActualData(IIndexable<byte> source)
    {
      return new ParserResult<MissingRequestReceiveError>(ParserResultType.Success, new MissingRequestReceiveError(), Length);
    }
  }
}
