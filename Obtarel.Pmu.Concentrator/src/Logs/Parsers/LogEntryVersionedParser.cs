/*
 * Picks the log-entry frame format by firmware version: from version 149 on, frames carry a CRC
 * and go to LogEntryWithCrcParser, and below that they go to LogEntryParser. The version comes
 * from the supplied provider, and Parse just passes the buffer to the built parser.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Logs.Messages;

namespace Obtarel.Pmu.Concentrator.Logs.Parsers
{
	[SuppressMessage ("ReSharper", "InconsistentNaming")]
	public class LogEntryVersionedParser : IParser<IDeviceLogEntry>
	{
		public LogEntryVersionedParser (Func<int> fwProvider)
		{
			const int firmwareVersionSupportingCrc = 149;
			_parser = VersionedParser.ForMessage<IDeviceLogEntry> (true)
				.UsingVersionProvider (fwProvider)
				.IfVersionAtLeast (firmwareVersionSupportingCrc).ThenUse (new LogEntryWithCrcParser ())
				.OtherwiseUse (new LogEntryParser ())
				.Create ();
		}

		public IParserResult<IDeviceLogEntry> Parse (IIndexable<byte> source)
		{
			return _parser.Parse (source);
		}

		private readonly IParser<IDeviceLogEntry> _parser;
	}
}
