/*
 * Recognizes a device error reply with the fixed 25-character layout "CFGxxLLLL:ERRxxxxxxxxCCCC".
 * The layout holds the CFG cookie, a hex message code, a hex length, the literal ERR, eight hex
 * error-flag digits and a four-character CRC. A valid reply becomes a DeviceConfigError carrying
 * the code and the flags.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;

namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigErrorParser : AsciiCookieParserBase<DeviceConfigError>
    {
        public DeviceConfigErrorParser(Endian endian = null)
            : base(endian) { }

        public override string Cookie { get { return "CFG"; } }
        public override int Length { get { return "CFGxxLLLL:ERRxxxxxxxxCCCC".Length; } }

        public override IParserResult<DeviceConfigError> ParseActualData(IIndexable<byte> source)
        {

            // Check size.
            var byteLength = source.ToHexUInt16(5);
            // The length field at offset 5 must equal 25 (hex "0019"); any other value is treated
            // as a different message.
            if (byteLength != Length)
                return new ParserResult<DeviceConfigError>(ParserResultType.NoMatch,
                    "Invalid msg length in DeviceConfigErrorParser");

            var code = source.ToHexByte(Cookie.Length);

            // Offsets 10 to 12 follow the colon at offset 9.
            if (source[10] != 'E' || source[11] != 'R' || source[12] != 'R')
                return new ParserResult<DeviceConfigError>(ParserResultType.NoMatch,
                    "Expected 'ERR' after length");

            // Check crc.
            var crcResult = new AsciiCrcTester(0, byteLength - 4).CheckCrc(source);
            // A bad CRC is reported as a SemanticError, not as NoMatch.
            if(crcResult.Type != ParserResultType.Success)
                return new ParserResult<DeviceConfigError>(ParserResultType.SemanticError, crcResult.ToString());

            // Extract error flags.
            var errors = source.ToHexUInt32(13);

            return ParserResult.Success(new DeviceConfigError
            {
                Code = code,
                ErrorFlags = errors
            }, byteLength);
        }
    }
}
