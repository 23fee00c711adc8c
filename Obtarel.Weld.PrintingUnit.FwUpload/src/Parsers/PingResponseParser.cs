/*
 * Decodes the fifteen-character WHO? reply, e.g. FW0606A00aNIDaa: hex bootloader build at index 2,
 * hex firmware build at index 6, and a two-digit hex network id at index 13.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.PrintingUnit.FwUpload.Messages;


// ReSharper disable once CheckNamespace

namespace Obtarel.Weld.PrintingUnit.FwUpload.Parsers
{

	/// <summary>
	/// Parser for response on WHO?<netid> command
	/// </summary>
	public class PingResponseParser : AsciiCookieParserBase<SimpleFirmwareInfo>
	{
		public PingResponseParser () : base(Endian.Little)
		{
		}

		public override string Cookie
		{
			get { return "FW"; }
		}

		public override int Length
		{
			// The template gives 2+4+4+3+2 = 15; the literal NID itself is never checked.
			get { return "FWxxxxyyyyNIDxx".Length; }
		}

		public override IParserResult<SimpleFirmwareInfo> ParseActualData(IIndexable<byte> source)
		{
			// FW0606A00aNIDaa
			return ParserResult.Success (new SimpleFirmwareInfo ()
			{
				BootloaderFWBuild = source.ToHexUInt16(2),
				FWBuildRaw = source.ToHexUInt16(6),
				NetworkId = source.ToHexByte(13)
			}, Length);
		}
	}
}
