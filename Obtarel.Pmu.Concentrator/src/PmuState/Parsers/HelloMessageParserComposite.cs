/*
 * Chooses a hello parser by firmware build and keeps that build in step with what the PMU actually
 * reports, re-parsing when the two disagree.
 */
using System;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	public class HelloMessageParserComposite : IParser<IPmuStateInfo>
	{
		/// <summary>
		/// Volatile because the provider lambda reads it on every parse, and Parse may overwrite
		/// it.
		/// </summary>
		private volatile int _currentVersion;
		private readonly IParser<IPmuStateInfo> _currentParser;

		public HelloMessageParserComposite(int fwBuildVersion)
		{
			_currentVersion = fwBuildVersion.ClearBits(0x8000);

			// Thresholds descend: 478 and up adds serial and CRC, 149 adds CRC, 136 is the plain
			// core, 50 expects GPS data, and anything lower is plain again.
			_currentParser = VersionedParser.ForMessage<IPmuStateInfo>(true)
				.UsingVersionProvider(() => _currentVersion)
				.IfVersionAtLeast(478)
					.ThenUse(new HelloMessageWithSerialAndCrcParser())
				.IfVersionAtLeast(149)
					.ThenUse(new HelloMessageWithCrcParser())
				.IfVersionAtLeast(136)
					.ThenUse(new HelloMessageParser())
				.IfVersionAtLeast(50)
					.ThenUse(new HelloMessageWithGpsInfoParser())
				.OtherwiseUse(new HelloMessageParser())
				.Create();
		}

		public IParserResult<IPmuStateInfo> Parse(IIndexable<byte> source)
		{
			var r = _currentParser.Parse(source);

			// On NotEnoughData or any other non-Success, non-Error result, the plain 17-character
			// parser is tried; its result replaces r only when it reveals a different build.
			if (r.Type != ParserResultType.Success && r.Type != ParserResultType.Error)
			{
				var parser = new HelloMessageParser();
				var hs = parser.Parse(source);
				if (hs.Type == ParserResultType.Success)
				{
					if (hs.Value.CommState.FwVersion.ProgramFw != _currentVersion) 
						r = hs; // return a valid parsed output from any of fallback parsers
				}
			}

			if (r.Type == ParserResultType.Success && r.Value.CommState.FwVersion.ProgramFw != _currentVersion)
			{
				// coach current version from message, parse message again
				_currentVersion = r.Value.CommState.FwVersion.ProgramFw;
				r = _currentParser.Parse(source);
			}

			return r;
		}
	}
}
