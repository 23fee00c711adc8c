/*
 * Parses the fixed-size ASCII FUNC message into a DeviceFunctionsInfo holding the PMU's active and
 * supported function flags. Both flag words are read as hex and trimmed to their low nine bits. If
 * a mapping was given at construction, both are passed through it before being paired.
 */
using System;
using log4net;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	public class FunctionFlagsParser : AsciiCookieParserBase<DeviceFunctionsInfo>
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(FunctionFlagsParser));

		/// <summary>
		/// Optional; when null, the trimmed flags are used unchanged.
		/// </summary>
		private readonly Func<DeviceFunctions, DeviceFunctions> _postprocessFn;

		public FunctionFlagsParser(Func<DeviceFunctions, DeviceFunctions> postprocessFn = null)
			: base(ParserOptions.Default.Endian)
		{
			_postprocessFn = postprocessFn;
		}

		/// <summary>
		/// The pattern string spells out the layout: a 4-char cookie, a 2-char version, two 8-char
		/// hex words and a 4-char CRC, 26 characters in all.
		/// </summary>
		public override int Length => "FUNCvvssssssssaaaaaaaacrcc".Length;
		public override string Cookie => "FUNC";
		public override bool EndsWithAsciiCrc => true;

		public override IParserResult<DeviceFunctionsInfo> ParseActualData(Collections.IIndexable<byte> source)
		{
			int offset = 4;

			byte version = source.ToHexByte(offset); offset += 2;
			// A nonzero version is only logged; parsing continues with the same layout.
			if (version != 0) Log.Warn("Unsupported FUNC message version");

			uint pmuFunc = source.ToHexUInt32(offset); offset += 8;
			uint pmuSupportedFunc = source.ToHexUInt32(offset); offset += 8;

			DeviceFunctions atmelFunctions = GetFunctionFlags(pmuFunc);
			DeviceFunctions atmelSupportedFunctions = GetFunctionFlags(pmuSupportedFunc);

			if (_postprocessFn != null)
			{
				atmelFunctions = _postprocessFn(atmelFunctions);
				atmelSupportedFunctions = _postprocessFn(atmelSupportedFunctions);
			}

			DeviceFunctionsInfo r =
				new DeviceFunctionsInfo(atmelFunctions, atmelSupportedFunctions);
			return new ParserResult<DeviceFunctionsInfo>(
				ParserResultType.Success,
				r,
				Length);
		}

		private DeviceFunctions GetFunctionFlags(uint flags)
		{
			// Bits above 8 are dropped, e.g. 0x00000A03 becomes 0x003.
			return (DeviceFunctions) (flags & 0x1FF);
		}
	}
}
