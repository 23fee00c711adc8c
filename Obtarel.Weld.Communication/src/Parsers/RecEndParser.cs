/*
 * Recognizes the 8-byte record footer by its two cookie bytes and returns an empty RecEnd; the
 * other six bytes are counted as consumed but not read.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;

namespace Obtarel.Weld.Communication.Parsers
{
	internal class RecEndParser : BinaryCookieParserBase<RecEnd>
	{
		public RecEndParser() : base(Endian.Little)
		{
		}

        public override byte[] CookieBytes
        {
            get
            {
                return new byte[] { 0xBA, 0xB1 };
            }
        }

        public override int Length
        {
            get { return 8; }
        }
        
        public override IParserResult<RecEnd> ParseActualData(IIndexable<byte> source)
		{
			return ParserResult.Success(new RecEnd(), Length);
		}
	}
}
