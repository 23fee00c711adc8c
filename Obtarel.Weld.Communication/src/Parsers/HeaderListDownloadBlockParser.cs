/*
 * Parses a "DHDR" block into a HeaderListDownloadBlock. The block keeps the hex length field read
 * at offset 4 and every byte after the 8-byte prefix.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using log4net;

namespace Obtarel.Weld.Communication.Parsers
{
	internal class HeaderListDownloadBlockParser : AsciiCookieParserBase<HeaderListDownloadBlock>
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (HeaderListDownloadBlockParser));

		public HeaderListDownloadBlockParser()
			: base(Endian.Little)
		{
		}

		public override String Cookie
		{
			get { return "DHDR"; }
		}

		public override Int32 Length
		{
			get { return 8; }
		}

		public override IParserResult<HeaderListDownloadBlock> ParseActualData(IIndexable<Byte> source)
		{
			var dataLength = source.ToHexUInt16(4);
			var data = source.Skip(8).ToArray();
			// The consumed count is data.Length + 8. That is the whole remaining source, not the
			// declared length.
			return ParserResult.Success(new HeaderListDownloadBlock(
				dataLength,
				data),
			data.Length + 8);
		}
	}
}
