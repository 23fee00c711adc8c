/*
 * Parses the binary R2 hello: an ASCII "hello" cookie followed by little-endian fields. Format 0
 * carries status, id, serial, build and a function word, and format 1 adds a firmware tag and a
 * ten-character version string. GetFunctions expands the function word into flags, with its top
 * byte naming the device subtype through PmuOrModem. The same set is reported as both active and
 * supported.
 */
using System.Text;
using log4net;
using Obtarel.Conversion;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;
using Obtarel.Extensions;
using IIndexableExt = Obtarel.Collections.IIndexableExt;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
	public class HelloV2MessageParser : AsciiCookieParserBase<IPmuStateInfo>
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(HelloV2MessageParser));

		public HelloV2MessageParser()
			: base(Endian.Little)
		{
		}

		public static readonly byte[] ObtarelPmuR2WrapperCookie =
			{
				0xB1,
				0xB0,
			};

		public override string Cookie { get { return "hello"; } }
		public override int Length { get { return 28; } }

		public static DeviceFunctions PmuR2DefaultFunctions
			=> DeviceFunctions.PmuSupportNetworkModel
			   | DeviceFunctions.PmuRequiresGridVoltage;

		public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
		{
			int offset = Cookie.Length;
			byte msgFormat = source[offset];										offset += 1; // v0

			// Any other format byte is a hard Error rather than a wait for more data.
			if (msgFormat != 0 && msgFormat != 1)
				return ParserResult<IPmuStateInfo>.Error($"unsupported hello v2 msg. version ({msgFormat})");

			// Format 1 needs at least 40 bytes before the extra fields are read.
			if (msgFormat == 1 && source.Length < 40)
				return ParserResult<IPmuStateInfo>.NotEnoughData;

			// hello v2 struct:
			ushort status = Endian.ToUInt16(source, offset);								offset += 2; // v0, s0
			ushort pmuId = Endian.ToUInt16(source, offset);									offset += 2; // s1, s2
			uint serialNumber = Endian.ToUInt32(source, offset);							offset += 4; // s3, s4, s5, s6
			ushort fwBuildHex = Endian.ToUInt16(source, offset);							offset += 2; // a0, a1
			uint functions = Endian.ToUInt32(source, offset);								offset += 4; // a2, a3, a4, a5

			// Same develop-bit convention as the ASCII hello: bit 15 is split off from the build
			// number.
			bool isDevelop = fwBuildHex.AreBitsSet(0x8000);
			fwBuildHex = fwBuildHex.ClearBits(0x8000);

			// hello v1 struct:
			FwVersion fw = null;
			if (msgFormat == 1)
			{
				ushort fwTag = Endian.ToUInt16(source, offset);								offset += 2; // v1, v2
				// The version text is sanitized and trimmed, so padding around it is dropped.
				string fwVer = source.Offset(offset, 10).ToAsciiSanitizedString().Trim();
																						offset += 10;

				fw = new FwVersion(3, fwTag, fwBuildHex, isDevelop, fwVer);
			}
			else
			{
				fw = new FwVersion(3, 0, fwBuildHex, isDevelop, "---");
			}

			PmuMode mode = GetModeFromStatusFlags(status);

			// The R2 hello carries no frequency or storage fields, so 50 Hz and
			// StorageStatus.Invalid are fixed.
			HelloMessage commState = new HelloMessage
			{
				MessageType = "hello",

				PmuId = pmuId,
				GridFrequency = 50,
				Mode = mode,
				SerialNumber = GetSerialFromHex(serialNumber),

				StorageStatus = StorageStatus.Invalid,
				FwVersion = fw,
				PmuProperties = PmuProperties.IsPmuR2,
			};

            // May throw ParserException when the subtype byte is not a PMU one; see
            // GetR2DeviceSubtype.
            DeviceFunctions pmuFunc = GetFunctions(pmuId, functions);

			return ParserResult.Success(new PmuStateInfo
				{
					CommState = commState,
					Functions = new DeviceFunctionsInfo(pmuFunc, pmuFunc)
				},
				Length);
		}

		public static DeviceFunctions GetFunctions(int pmuId, uint func)
		{
			// Every R2 device starts with network-model support and required grid voltage; bits
			// 0-7 only add to that.
			DeviceFunctions funcV = PmuR2DefaultFunctions;

			// Bits 8-23 are not mapped; any that are set are logged, but otherwise ignored.
			if ((func & 0x00FFFF00) != 0)
				Log.Error($"Possibly invalid func flags while parsing PMU#{pmuId} hello: 0x{func:X8}");

			if ((func & (1 << 0)) != 0) funcV |= DeviceFunctions.PmuSupportCommandsAndReplies;
			if ((func & (1 << 1)) != 0) funcV |= DeviceFunctions.PmuCanControlAttenuator;
			if ((func & (1 << 2)) != 0) funcV |= DeviceFunctions.PmuCanControlRelay;

			if ((func & (1 << 3)) != 0) funcV |= DeviceFunctions.PmuCanControlDac;
			if ((func & (1 << 4)) != 0) funcV |= DeviceFunctions.PmuSupportGpsModel;

			if ((func & (1 << 5)) != 0) funcV |= DeviceFunctions.PmuCanAcceptFirmware;
			if ((func & (1 << 6)) != 0) funcV |= DeviceFunctions.PmuRequiresPowerAdaptor;

			if ((func & (1 << 7)) != 0) funcV |= DeviceFunctions.PmuSupportGridVoltage;

			DeviceFunctions typeFunc = GetR2DeviceSubtype(pmuId, func);
			// A mains-powered device also gets PmuSupportAdaption. E.g. func 0x00000011 yields the
			// defaults plus commands/replies, GPS model, mains supply and adaption.
			if (typeFunc == DeviceFunctions.PmuRequiresMainsSupply)		funcV |= DeviceFunctions.PmuSupportAdaption; 
																		funcV |= typeFunc;
			return funcV;
		}

		/// <summary>
		/// Holds either a device or a modem function value, never both; default has neither, which
		/// is what Invalid returns.
		/// </summary>
		public struct PmuOrModem
		{
			public DeviceFunctions? DeviceFunctions { get; private set; }
			public ModemFunctions? ModemFunctions { get; private set; }

			public PmuOrModem(DeviceFunctions df)
			{
				DeviceFunctions = df;
				ModemFunctions = null;
			}

			public PmuOrModem(ModemFunctions mf)
			{
				DeviceFunctions = null;
				ModemFunctions = mf;
			}

			public static implicit operator PmuOrModem(DeviceFunctions f)
			{
				return new PmuOrModem(f);
			}

			public static implicit operator PmuOrModem(ModemFunctions f)
			{
				return new PmuOrModem(f);
			}

			public static PmuOrModem Invalid => default;
		}

		public static PmuOrModem GetDeviceSubtype(uint func)
		{
			// The top byte selects the subtype: 0 and 1 are PMU supply types, 2 and 3 are modem
			// revisions, and anything else is Invalid.
			switch ((func & 0xFF000000) >> 24)
			{
			case 0x0: return DeviceFunctions.PmuRequiresMainsSupply;
			case 0x1: return DeviceFunctions.PmuRequiresExternalSupply;
			case 0x2: return ModemFunctions.ModemR1;
			case 0x3: return ModemFunctions.ModemR2;
			default: return default;
			}
		}

		public static DeviceFunctions GetR2DeviceSubtype(int pmuId, uint func)
		{
			PmuOrModem subfunc = GetDeviceSubtype(func);
			// Modem subtypes and unknown bytes both leave DeviceFunctions null, so any top byte
			// other than 0 or 1 throws.
			if (subfunc.DeviceFunctions == null)
				throw new ParserException($"{PmuLog.GetPmuName(pmuId)} Invalid device type in R2 'hello' func: {func:X8} (expected R1F/RX)");

			return subfunc.DeviceFunctions.Value;
		}

		public static string GetSerialFromHex(uint serial)
		{
			StringBuilder sb = new StringBuilder();
			// Emits the eight nibbles from the most significant down as characters, e.g.
			// 0x12345678 gives "12345678". Nibbles 0xA-0xF become the characters after '9' in
			// ASCII, not letters.
			for (int i = 0; i < 8; ++i)
			{
				uint x = ((serial >> (28 - (i * 4))) & 0xf);
				sb.Append((char)(x + '0'));
			}

			return sb.ToString();
		}

		private static PmuMode GetModeFromStatusFlags(ushort status)
		{
			// Same bit as the ASCII hello, but a clear bit means SetupMode here.
			switch (status & (1u << 0))
			{
			case 0: return PmuMode.SetupMode;
			case 1: return PmuMode.NormalMode;
			default: return PmuMode.NotSet;
			}
		}
	}
}
