using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Digitals.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.Digitals.Parsers
{
	/// <summary>
	/// Represents the class that parses instrument messages when a P class MU receives new digital input state.
	/// </summary>
	/// <seealso cref="CrcParserBase{IDigitalIOState}" />
	public class DigitalInputOutputChangeParser : AsciiCookieParserBase<IDigitalIOState>
	{
		/// <summary>
		/// Field layout: 6-char cookie at 0, two hex chars at 6, four input chars at 8, four output
		/// chars at 12, four CRC chars at 16. Total 20.
		/// </summary>
		private const string formatString = "DOUTOKNNOOOOIIIICCCC";
		/// <summary>
		/// Initializes a new instance of the <see cref="DigitalInputOutputChangeParser"/> class.
		/// </summary>
		public DigitalInputOutputChangeParser() : base (Endian.Little)
		{
			
		}

		public override string Cookie => "DOUTOK";

		public override int Length => formatString.Length;

		public override bool EndsWithAsciiCrc => true;

		public override IParserResult<IDigitalIOState> ParseActualData(IIndexable<byte> source)
		{
			byte num = source.ToHexByte(6);
			SwitchState[] inputs = ParseSwitchStates(source, 8);
			SwitchState[] outputs = ParseSwitchStates(source, 12);
			return ParserResult.Success(new DigitalIOState(outputs, inputs, num), Length);
		}

		/// <summary>
		/// Parses the switch states from the array provided that starts at provided index.
		/// </summary>
		/// <param name="indexable">The source.</param>
		/// <param name="offset">The index where switch states start.</param>
		/// <returns>Array of switch states for each bit that 'represents togglable device'.</returns>
		private SwitchState[] ParseSwitchStates(IIndexable<byte> indexable, int offset)
		{
			SwitchState[] switchStates = new SwitchState[4];
			for (int i = 0; i < 4; i++)
			{
				// Characters other than '0' or '1' leave the element at the default SwitchState
				// value.
				char c = (char) indexable[offset + i];
				if (c == '0')
				{
					switchStates[i] = SwitchState.Closed;
				}
				else if (c == '1')
				{
					switchStates[i] = SwitchState.Opened;
				}
			}
			return switchStates;
		}
	}
}
