/*
 * Extends the CRC hello with an eight-character ASCII serial number, giving 29 characters: the
 * 17-character core, the serial, then the 4-character CRC.
 */
using System.Linq;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	internal class HelloMessageWithSerialAndCrcParser : HelloMessageWithCrcParser
	{
		public HelloMessageWithSerialAndCrcParser(PmuProperties targetType = PmuProperties.HasGpsModel)
			: base(targetType)
		{
		}

		public override int Length => base.Length + 8;

		public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
		{
			var state = base.ParseActualData(source);
			if (state.Type != ParserResultType.Success)
				return state;

			// 21 minus the CRC's 4 puts the serial at 17, directly after the core fields.
			int offset = base.Length - 4;
			var serialNumber = source.Skip(offset).Take(8).ToAsciiString();

			// dirty, but order-dependent through base.Length
			var hello = state.Value.CommState as HelloMessage;
			// The serial is stored as raw text, unconverted.
			hello.SerialNumber = serialNumber;

			return new ParserResult<IPmuStateInfo>(state.Value, Length);
		}
	}
}
