/*
 * Picks the SDINFO parser by firmware version and hands every parse to the resulting versioned
 * parser.
 */
namespace Obtarel.Pmu.Concentrator.SdCard.Parsers
{
	using System;
	using Obtarel.Parsing;
	using Obtarel.Pmu.Concentrator.SdCard.Messages;

	public class SdInfoVersionedParser : IParser<ISdCardStatus>
	{
		private readonly IParser<ISdCardStatus> _parser;

		public SdInfoVersionedParser(Func<int> versionProvider)
		{
			// Thresholds run from highest down: version 150 uses the CRC parser, 140 the capacity
			// parser, and 100 the basic SdInfoParser.
			_parser = VersionedParser.ForMessage<ISdCardStatus>(true)
									 .UsingVersionProvider(versionProvider)
									 .IfVersionAtLeast(149).ThenUse(new SdInfoWithCardCapacityAndCrcParser())
									 .IfVersionAtLeast(136).ThenUse(new SdInfoParserWithCardCapacity())
									 .OtherwiseUse(new SdInfoParser())
									 .Create();
		}

		public IParserResult<ISdCardStatus> Parse( Obtarel.Collections.IIndexable<byte> source )
		{
			return _parser.Parse( source );
		}
	}
}
