/*
 * Parses a "CPRT" printout-transfer reply: start and total counts read as hex from offsets 4 and
 * 8, followed by an optional error marker and code.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;

namespace Obtarel.Weld.Communication.Parsers
{
	internal class PrintoutTransferResponseParser : AsciiCookieParserBase<PrintoutTransferMessage>
	{
		public PrintoutTransferResponseParser() : base(Endian.Little)
		{

		}

        public override string Cookie
        {
            get { return "CPRT"; }
        }

        public override int Length
        {
            get { return 12; }
        }

        public override IParserResult<PrintoutTransferMessage> ParseActualData(IIndexable<byte> source)
        { 
            ushort start = source.ToHexUInt16(4);
            byte total = source.ToHexByte(8);
            // An 'E' at offset 10 extends the reply to 15 bytes with the error code at 11.
            // Otherwise the fixed 12 bytes are consumed and errorCode stays 0.
            bool hasError = source[10] == (byte)'E';
            int errorCode = 0;
            int index = 12;
            if (hasError)
            {
                if (source.Length < 15)
                    return ParserResult<PrintoutTransferMessage>.NotEnoughData;
                errorCode = source.ToHexByte(11); 
                index = 15;
            }
            // The message is built with total before start, and success is the inverse of the
            // error flag.
            return ParserResult.Success(new PrintoutTransferMessage(total, start, !hasError, errorCode), index);
        }
	}
}
