/*
 * Strips the outer frame from a unit reply: a cookie, a four-hex-digit total length, PU with an
 * eight-character serial, the payload, and two CRC bytes. It returns the serial and the payload
 * for an inner parser such as the one in WrappedParser, or reports not enough data, an invalid CRC
 * or unsupported data.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;
using log4net;

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{
    public class ParserWrapper : AsciiCookieParserBase<PrinterMsg<IIndexable<byte>>>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ParserWrapper));

        private readonly string _cookie;

        public ParserWrapper(string cookie)
            : base(Endian.Little)
        {
            _cookie = cookie;
        }

        public override string Cookie
        {
            get { return _cookie; }
        }

        public override int Length
        {
            // Shortest possible frame: cookie, four length digits, PU, serial and CRC, which is 20
            // bytes for SWFU.
            get { return Cookie.Length + 4 + 2 + 8 + 2; }
        }

        public override IParserResult<PrinterMsg<IIndexable<byte>>> ParseActualData(IIndexable<byte> source)
        {
            // The length is read at fixed index 4, right after a four-character cookie, and counts
            // the whole frame including cookie, length field and CRC.
            ushort length = source.ToHexUInt16(4);

            int asciiCookieLength = Cookie.Length + 4;
            // The 10 covers PU and the serial and the 2 covers the CRC; a frame of length 25 with
            // SWFU leaves 25-8-10-2 = 5 payload bytes.
            int dataLength = length - asciiCookieLength - 10 - 2;

            // For SWFU the serial starts at index 10 and the payload at index 18.
            int afterLengthIdx = asciiCookieLength + 2;
            int dataIdx = afterLengthIdx + 8;

            // This check comes before the CRC test, so a partial frame waits for more bytes
            // instead of failing.
            if (source.Length < length)
                return ParserResult<PrinterMsg<IIndexable<byte>>>.NotEnoughData;

            // The CRC is tested from offset 0 over length - 2 bytes, leaving the last two bytes as
            // the received CRC.
            var crcTest = new CrcTester(Endian, 0, length - 2).CheckCrc(source);
            if(crcTest.Type != ParserResultType.Success)
            {
                // These four characters sit after the cookie, i.e. the length field, and are
                // logged with the received CRC.
                var cookieStrAscii = source.Skip(4).Take(4).ToAsciiSanitizedString();
                Log.Debug(string.Concat("CRC FAILED while parsing wrapper ", Cookie, " ", cookieStrAscii, " (data) ", crcTest.ReceivedCrc.ToString("X4")));
                // A CRC failure reports the minimum Length as the next offset, not the declared
                // frame length.
                return new ParserResult<PrinterMsg<IIndexable<byte>>>(ParserResultType.InvalidCrc, null, crcTest.ToString(), Length, null);
            }

            if (source[asciiCookieLength] != 'P' || source[asciiCookieLength + 1] != 'U')
            {
                return new ParserResult<PrinterMsg<IIndexable<byte>>>(ParserResultType.UnsupportedData, null, "Expected PU(serialno) after super cookie", Length, null);
            }

            string sn = source.Skip(afterLengthIdx).Take(8).ToAsciiString();

            IIndexable<byte> data = source.Offset(dataIdx).Limit(dataLength);

            // The log preview shows at most 16 payload bytes and adds (...) when the payload is
            // longer.
            int dataSlice = 16;
            if (dataLength < 16)
                dataSlice = dataLength;
            var cookieStr = source.Skip(4).Take(4).ToAsciiSanitizedString();
            Log.Debug(String.Concat("Successfully parsed and removed the wrapper ", Cookie, " ", cookieStr, " (data) ", crcTest.ReceivedCrc.ToString("X4"), ". Data is: ", data.Take(dataSlice).ToAsciiSanitizedString(), dataLength > dataSlice ? "(...) " : " ", ", total data length is ", dataLength.ToString()));
            // Success consumes exactly the declared frame length.
            return new ParserResult<PrinterMsg<IIndexable<byte>>>(ParserResultType.Success, new PrinterMsg<IIndexable<byte>>(sn, data), length);
        }
    }
}
