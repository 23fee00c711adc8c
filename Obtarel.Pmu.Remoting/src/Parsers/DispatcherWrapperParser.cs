/*
 * Extracts the payload from a framed buffer whose cookie is matched by the base class. The frame
 * has a characteristic byte at offset 4, a 24-bit little-endian payload length at offset 5 and the
 * payload starting at offset 10. It is followed by two check bytes covering everything before
 * them. The header CRC is checked first, then the payload length tells whether the whole frame is
 * present, and then the full CRC is checked. Only after that is the payload returned, either as a
 * view of the source or as a copy.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using log4net;
using Obtarel.Pmu.Remoting.Commands;

namespace Obtarel.Pmu.Remoting.Parsers
{
    internal class DispatcherWrapperParser : BinaryCookieParserBase<IIndexable<byte>>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (DispatcherWrapperParser));
        private static readonly byte[] Cookie = DispatcherWrapperCommand.CookieData;
        private readonly bool _copyResultsForAsyncConsumers;

        public DispatcherWrapperParser(bool copyResultsForAsyncConsumers) : base(Endian.Little)
        {
            _copyResultsForAsyncConsumers = copyResultsForAsyncConsumers;
        }

        public override byte[] CookieBytes
        {
            get { return Cookie; }
        }

        public override int Length
        {
            get { return 12; }
        }

        public override IParserResult<IIndexable<byte>> ParseActualData(IIndexable<byte> source)
        {
            const int lenOffset = 5;
            const int dataOffset = 10;

            // The header is checked before the length field is trusted. The arguments follow the
            // same pattern as the full check below, but are applied to the first 8 bytes.
            CrcResult headerCrcState = Obtarel.Parsing.CrcTester.CheckCrc(this.Endian, source, 8, 0, 8);
            if (headerCrcState.Type != ParserResultType.Ok)
            {
                Log.Warn("HEADER CRC FAILED while parsing: ", source.Take(dataOffset).ToHexString());
                return new ParserResult<IIndexable<byte>>(ParserResultType.Error, null, headerCrcState.ToString(), Length, null);
            }

            // headerType is identical for both and was checked to match "_cookie" data, so skip 'case DISPATCHER_DATA_BUFFER (0x02) :' etc...
            byte wrapperCharacteristic = source[4];
            // A 24-bit value is at most 16,777,215, so it fits in an int after the cast through
            // uint.
            int wrapperContentLength = (int)(uint)this.Endian.ToUInt24(source, lenOffset);

            // The payload offset plus the payload plus two trailing check bytes. Example: a length
            // field of 100 gives 10 + 100 + 2 = 112 bytes, with the check value at bytes 110–111.
            int wholeLength = dataOffset + wrapperContentLength + 2;
            if (source.Length < wholeLength)
            {
                // A partly received frame returns NotEnoughData instead of an error, so more data
                // can be awaited.
                return ParserResult<IIndexable<byte>>.NotEnoughData;
            }

            // The check spans bytes 0 to wholeLength - 3 and reads the check value at wholeLength
            // - 2, so both the header and the payload are covered.
            CrcResult fullCrcState = Obtarel.Parsing.CrcTester.CheckCrc(this.Endian, source, wholeLength - 2, 0, wholeLength - 2);
            if (fullCrcState.Type != ParserResultType.Ok)
            {
                Log.Warn("FINAL CRC FAILED while parsing: ", source.Take(dataOffset).ToHexString(), " (data) ", fullCrcState.ReceivedCrc.ToString("X4"));
                return new ParserResult<IIndexable<byte>>(ParserResultType.Error, null, fullCrcState.ToString(), Length, null);
            }


            // This is a view over the source buffer, without the header and the trailing check
            // bytes.
            IIndexable<byte> realData = source.Offset(dataOffset).Limit(wrapperContentLength);
            Log.Debug("Parsed ", DispatcherWrapperCommand.Cookie, " C:", wrapperCharacteristic, " LEN:", wrapperContentLength);

            // When this is true, the payload is copied into a new array so the result does not
            // depend on the source buffer. In both branches the full frame length is reported as
            // consumed.
            if (_copyResultsForAsyncConsumers)
            {
                realData = realData.ToArray().AsIndexable();
                return new ParserResult<IIndexable<byte>>(ParserResultType.Ok, realData, wholeLength);
            }
            
            return new ParserResult<IIndexable<byte>>(ParserResultType.Ok, realData, wholeLength);
        }
    }
}
