/*
 * Parses the fixed 40-byte link 'hello' message, recognised by its ASCII cookie, into a
 * PmuStateInfo that carries only ObtarelLinkInfo. Fields are read little-endian in sequence after
 * the cookie. Static helpers turn the status, serial and function words into a mode, serial text
 * and modem functions. An unknown modem subtype throws ParserException rather than returning an
 * error result.
 */
using System;
using System.Linq;
using System.Text;
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.PmuState.Messages;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.PmuState.Parsers
{
    public class HelloObtarelLinkMessageParser : AsciiCookieParserBase<IPmuStateInfo>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HelloObtarelLinkMessageParser));

        public static readonly byte[] ObtarelLinkWrapperCookie = { 0xB2, 0xB0 };

        public HelloObtarelLinkMessageParser() : base(Endian.Little) { }

        public override string Cookie => "hello";

        public override int Length => 40;

        public override IParserResult<IPmuStateInfo> ParseActualData(IIndexable<byte> source)
        {
            // After the 5-byte cookie come the version at 5, status at 6–7, PMU ID at 8–9, serial
            // at 10–13, firmware at 14–15, functions at 16–19, bootloader at 20–21 and branch text
            // at 22–31. Length still reports 40 bytes consumed.
            int index = Cookie.Length;

            byte version = source[index++];
            // Only version 1 is accepted; any other value returns an error result.
            if (version != 1)
                return ParserResult<IPmuStateInfo>.Error($"unsupported sterlink hello msg. version ({version})");

            var status = Endian.ToUInt16(source, index);
            index += 2;
            var pmuMode = GetModeFromStatusFlags(status);

            var pmuID = Endian.ToUInt16(source, index);
            index += 2;

            var sn = Endian.ToUInt32(source, index);
            index += 4;

            var fwVer = Endian.ToUInt16(source, index);
            index += 2;

            var func = Endian.ToUInt32(source, index);
            index += 4;

            // The top bit marks an unofficial build and is stripped from the version, so 0x8105
            // gives unofficial firmware 0x0105.
            bool isUnofficial = fwVer.AreBitsSet(0x8000);
            fwVer = fwVer.ClearBits(0x8000);

            FwVersion fw = null;

            var bootloaderVer = Endian.ToUInt16(source, index);
            index += 2;

            var fwBranch = source.Offset(index, 10).ToAsciiSanitizedString().Trim();

            // The major version is fixed at 3 for this message.
            fw = new FwVersion(3, bootloaderVer, fwVer, isUnofficial, fwBranch);

            var hii = new ObtarelLinkInfo
            {
                PmuId = pmuID,
                Mode = pmuMode,
                SerialNumber = GetSerialFromHex(sn),
                FwVersion = fw,
                Functions = GetFunctions(pmuID, func)
            };

            return ParserResult.Success(new PmuStateInfo { ObtarelLinkInfo = hii }, Length);
        }

        public static ModemFunctions GetFunctions(int pmuId, uint func)
        {
            // Set bits in the middle 16 bits are only logged, and the subtype is still taken from
            // the full word.
            if ((func & 0x00FFFF00) != 0)
            {
                Log.Error($"Possibly invalid func flags while parsing PMU#{pmuId} hello: 0x{func:X8}");
            }

            return ModemFunctions.None | GetModemSubtype(pmuId, func);
        }

        public static ModemFunctions GetModemSubtype(int pmuId, uint func)
        {
            var v = HelloV2MessageParser.GetDeviceSubtype(func);

            if (v.ModemFunctions == null)
                throw new ParserException($"{PmuLog.GetPmuName(pmuId)} Invalid modem type in R2 'hello' func: {func:X8} (expected ObtarelLink/RP)");

            return v.ModemFunctions.Value;
        }

        public static string GetSerialFromHex(uint serial)
        {
            var sb = new StringBuilder();
            // Each of the eight nibbles, most significant first, becomes one character, so
            // 0x00012345 gives "00012345".
            for (int i = 0; i < 8; i++)
            {
                var n = (serial >> (28 - (i * 4))) & 0xF;
                sb.Append((char)(n + '0'));
            }
            return sb.ToString();
        }

        private static PmuMode GetModeFromStatusFlags(ushort status)
        {
            // 0 - Upload flag (if set == firmware upload, else == normal operation)

            var appFlag = status & 0x1;

            switch (appFlag)
            {
                case 0x0: // normal operation
                    return PmuMode.Online_Sterpmu_R2;

                case 0x1: // firmware upload
                    return PmuMode.FlashUpload;

                default:
                    return PmuMode.Offline_Disconnected;
            }
        }
    }
}
