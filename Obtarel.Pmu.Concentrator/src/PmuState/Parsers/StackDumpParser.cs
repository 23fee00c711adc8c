/*
 * Captures a stack dump that a PMU sends between "STACK:" and ":STACK" as raw bytes, and logs its
 * arrival.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Extensions;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Concentrator.PmuState.Messages;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	internal class StackDumpParser : AsciiCookieParserBase<StackDump>
	{
		private readonly Entities.PmuLog Log;
		private readonly IPmuContext _ctx;


		public StackDumpParser(IPmuContext ctx)
			:base (ParserOptions.Default.Endian)
		{
			_ctx = ctx;
			Log = _ctx.CreateLogger(nameof(StackDumpParser));
		}

		public override string Cookie => "STACK:";
		public override int Length => 7;

		public override IParserResult<StackDump> ParseActualData(IIndexable<byte> source)
		{
			const int minimalLength = 2048;
			string stackCookie = ":STACK";

			var endianSourceEnc = ObjectExt.ToAsciiArray(stackCookie).AsIndexable();
			var endIndex = source.IndexOf(endianSourceEnc);
			// Without the terminator, waits for more data until 2048 bytes have arrived, then
			// takes the whole buffer.
			if (endIndex < 0 && source.Length < minimalLength)
				return ParserResult<StackDump>.NotEnoughData;

			// Consumption includes the terminator, e.g. ":STACK" found at 100 gives 106 bytes.
			if (endIndex > 0)
				endIndex += 6; // size of ":STACK";
			else
				endIndex = source.Length;

			// Logged at error level with the PMU id from the context.
			Log.Error("Received StackDump from PMU device ", _ctx.PmuId.ToString());
			return new ParserResult<StackDump>(
				new StackDump(source.ToArray(0, endIndex)), 
				endIndex);
		}
	}
}
