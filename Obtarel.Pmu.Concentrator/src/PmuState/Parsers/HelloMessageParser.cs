/*
 * Parses the ASCII HELLO message a PMU sends into a PmuStateInfo carrying a HelloMessage.
 * HelloMessageParser reads the 17-character core: four hex digits each for PMU id, firmware build
 * and status flags. The CRC variant lengthens the core by four characters, and the GPS variant
 * parses a location right after the core. AtCommandParser answers a bare "AT\r\n" with a
 * placeholder state built from the connection context.
 */
using System;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	internal class HelloMessageWithCrcParser : HelloMessageParser
	{
		/// <summary>
		/// Defaults to HasGpsModel, so the build-646 rule in the base parser does not apply unless
		/// None is passed explicitly.
		/// </summary>
		public HelloMessageWithCrcParser(PmuProperties targetType = PmuProperties.HasGpsModel)
			: base(targetType)
		{
		}

		public override int Length => base.Length + 4;
		public override bool EndsWithAsciiCrc => true;
	}

	internal class HelloMessageWithGpsInfoParser : HelloMessageParser
	{
		public HelloMessageWithGpsInfoParser()
			: base(PmuProperties.None)
		{
		}

		private static readonly log4net.ILog Log =
			log4net.LogManager.GetLogger("HelloMessageParser");

		/// <summary>
		/// The base core is 17, so this is 19; a successful result instead reports 17 plus whatever
		/// the GPS parser consumed.
		/// </summary>
		public override int Length => base.Length + 2;

		public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
		{
			var firstPartParserResult = base.ParseActualData(source);
			if (firstPartParserResult.Type != ParserResultType.Success)
			{
				// GPS message fragment does not make any sense if our message is haywire
				return firstPartParserResult;
			}

			PmuStateInfo target = firstPartParserResult.Value as PmuStateInfo;

			// GPS data starts right after the 17-character core.
			var gpsParserResult = new GpsLocationTracking.Parsers.GpsLocationParser().Parse(source.Offset(base.Length));
			if (gpsParserResult.Type == ParserResultType.NotEnoughData)
				return ParserResult<IPmuStateInfo>.NotEnoughData;
			if (gpsParserResult.Type >= ParserResultType.Error) // aka not successful parsing
			{
				new PmuLog(target.CommState.PmuId, log4net.LogManager.GetLogger("HelloMessagePartialGpsInfoParser")).Info(
					"Gps parser error: ", gpsParserResult.Type.ToString(), ", message: ", gpsParserResult.Message ?? "N/A");
				// The hello itself is still returned; only the location is lost.
				return firstPartParserResult;
			}

			// An invalid fix leaves GpsLocation unset rather than storing it.
			if (!gpsParserResult.Value.IsInvalid())
				target.GpsLocation = gpsParserResult.Value;

			return new ParserResult<IPmuStateInfo>(target, base.Length + gpsParserResult.NextOffset);
		}
	}

	internal class HelloMessageParser : AsciiCookieParserBase<IPmuStateInfo>
	{
		private readonly PmuProperties _targetType;

		public HelloMessageParser(PmuProperties devType = PmuProperties.None)
			: base(ParserOptions.Default.Endian)
		{
			_targetType = devType;
		}

		public override int Length => 17;
		public override string Cookie => "HELLO";

		public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
		{
			// Reads are not in field order: id at 5, build at 9, status at 13, each four hex
			// digits after the five-character cookie.
			ushort pmuId = source.ToHexUInt16(5);
			ushort status = source.ToHexUInt16(13);
			ushort fwBuildHex = source.ToHexUInt16(9);

			PmuMode mode = GetModeFromStatusFlags(status);
			ushort gridFreq = GetGridFreqFromStatusFlags(status);

			// Bit 15 marks a development build and is cleared before the number is used, e.g.
			// 0x8290 gives develop build 0x0290 (656).
			bool isDevelop = fwBuildHex.AreBitsSet(0x8000);
			fwBuildHex = fwBuildHex.ClearBits(0x8000);
			FwVersion fw = new FwVersion(2, 0, fwBuildHex, isDevelop, "---");

			PmuProperties devType = _targetType;
			// The test uses the cleared build, so a develop build is judged by its number alone.
			if (devType == PmuProperties.None && fwBuildHex < 646)
				devType = PmuProperties.HasGpsModel; // if devType is not set, and version is lower than 6.46, than we consider PMU as a GPS device

			return new ParserResult<IPmuStateInfo>(new PmuStateInfo
				{
					CommState = new HelloMessage
						{
							PmuProperties = devType,
							MessageType = "PQ_HELLO",
							PmuId = pmuId,
							FwVersion = fw,
							GridFrequency = gridFreq,
							Mode = mode
						}
				},
				Length);
		}

		private ushort GetGridFreqFromStatusFlags(ushort status)
		{
			// Bit 8 set means 60 Hz; anything else is reported as 50.
			if ((status & (1u << 8)) != 0)
				return 60;

			return 50;
		}

		public static PmuMode GetModeFromStatusFlags(ushort status)
		{
			// Only bit 0 survives the mask: set is NormalMode, clear is ConfigurationMode.
			switch (status & (1u << 0))
			{
			case 0: return PmuMode.ConfigurationMode;
			case 1: return PmuMode.NormalMode;
			default: return PmuMode.NotSet;
			}
		}
	}

	public class AtCommandParser : AsciiCookieParserBase<IPmuStateInfo>
	{
		private readonly Entities.PmuLog Log;
		private readonly IPmuContext _ctx;

		public AtCommandParser(IPmuContext ctx)
			: base(ParserOptions.Default.Endian)
		{
			_ctx = ctx;
			Log = _ctx.CreateLogger(nameof(AtCommandParser));
		}

		/// <summary>
		/// Without a context, a fresh PmuContext supplies the id, firmware and grid frequency
		/// echoed into the result.
		/// </summary>
		public AtCommandParser()
			: this(new PmuContext())
		{
		}

		public override int Length => Cookie.Length;
		public override string Cookie => "AT\r\n";

		public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
		{
			int len = source.Length;
			// Caps the hex dump at 1024 bytes, however large the buffer is.
			int dumpLen = len < 1024 ? len : 1024;
			Log.Warn("AT Command received! Dumping first ", dumpLen.ToString(),
				" of ", len.ToString(), " bytes", Environment.NewLine + Obtarel.Log4Net.DumpHelper.DumpHexData(source.Offset(0, dumpLen)));

			// Only the four cookie bytes are consumed; the state reuses the context's known values
			// and marks Mode as Invalid.
			return new ParserResult<IPmuStateInfo>(new PmuStateInfo
			{
				CommState = new HelloMessage
				{
                    MessageType = "AT command received",
                    PmuId = _ctx.PmuId,
                    FwVersion = _ctx.FwVersion,
					GridFrequency = _ctx.GridFrequency,
					Mode = PmuMode.Invalid
				}
			}, Length);
		}
	}
}
