/*
 * Parses the ASCII PMUINF message into six numbered counters, picking a CRC-terminated layout for
 * newer firmware.
 */
using System;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	internal class PmuInfoParser : AsciiCookieParserBase<IBusyErrorStatus>
	{
		public PmuInfoParser()
			: base(ParserOptions.Default.Endian)
		{
		}

		/// <summary>
		/// The 6-character cookie plus six counters of two hex digits each.
		/// </summary>
		public override int Length => 18; // + 4 (crc)
		public override string Cookie => "PMUINF";

		public override IParserResult<IBusyErrorStatus> ParseActualData(IIndexable<byte> source)
		{
			int idx = 6;
			var pmuInfo = new BusyErrorStatus();

			// Counters are numbered 1-6 and named by that number.
			for (int i = 1; i <= 6; i++)
			{
				var count = source.ToHexByte(idx);
				pmuInfo.CountersList.Add(
								 new CounterInfo
								 {
									 Id = i,
									 Count = count,
									 Name = i.ToString()
								 });

				idx += 2;
			}

			return new ParserResult<IBusyErrorStatus>(pmuInfo, Length);
		}
	}

	public class PmuInfoVersionedParser : IParser<IBusyErrorStatus>
	{
		private readonly IParser<IBusyErrorStatus> _parser;

		/// <summary>
		/// fwProvider supplies the firmware build; 149 and up selects the CRC variant.
		/// </summary>
		public PmuInfoVersionedParser(Func<int> fwProvider)
		{
			_parser = VersionedParser.ForMessage<IBusyErrorStatus>(true)
				.UsingVersionProvider(fwProvider)
				.IfVersionAtLeast(149)
					.ThenUse(new PmuInfoWithCrcParser())
				.OtherwiseUse(new PmuInfoParser())
				.Create();
		}

		public IParserResult<IBusyErrorStatus> Parse(IIndexable<byte> source)
		{
			return _parser.Parse(source);
		}
	}

	internal class PmuInfoWithCrcParser : PmuInfoParser
	{
		/// <summary>
		/// 22 characters, with the last four marked as an ASCII CRC.
		/// </summary>
		public override int Length => base.Length + 4;
		public override bool EndsWithAsciiCrc => true;
	}
}
