/*
 * Frames device config tokens as an ASCII message and parses such frames back: "CFG", a two-digit
 * hex section code, a four-digit hex total length, ':', each token followed by '\n', and a
 * four-digit hex CRC-CCITT over everything before it. Serialize fills in the length field only
 * once the body is known and then appends the CRC. ParseActualData checks the length, the
 * separator and the CRC before it splits the body into tokens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.RemoteConfig.Messages;


namespace Obtarel.Pmu.Concentrator.RemoteConfig.Parsers
{
    public class DeviceConfigSerializer : AsciiCookieParserBase<DeviceConfigTokens>
    {
        public DeviceConfigSerializer(Conversion.Endian endian = null)
            : base(endian)
        {
        }
        public override string Cookie => "CFG";
        /// <summary>
        /// Fourteen characters, the ten-byte header plus the four CRC characters: the size of a
        /// frame that carries no tokens.
        /// </summary>
        public override int Length => "CFGxxLLLL:CCCC".Length;

        public IIndexable<byte> Serialize(DeviceConfigTokens item)
        {
            List<byte> buffer = new List<byte>();

            buffer.AddRange(CookieBytes);                                    // 3
            buffer.AddRange(item.Code.ToString("X2", CultureInfo.InvariantCulture).ToAsciiArray());     // 2

            // The four length bytes are reserved as placeholders and overwritten once the token
            // bytes are in place.
            int lengthPosition = buffer.Count;

            buffer.Add(0);                                                  // 4
            buffer.Add(0);
            buffer.Add(0);
            buffer.Add(0);
            buffer.Add((byte) ':');

            foreach (string s in item.Tokens)
            {
                buffer.AddRange(s.ToAsciiArray());
                buffer.Add((byte) '\n');
            }

            // The length counts the whole frame, including the CRC still to be appended; tokens
            // "0001" and "host" give 10 + 5 + 5 = 20 bytes so far, so the length is 24, written
            // "0018".
            int length = buffer.Count + 4;

            var lenAscii = length.ToString("X4", CultureInfo.InvariantCulture).ToAsciiArray();
            for (int i = 0; i < 4; i++)
            {
                buffer[lengthPosition++] = lenAscii[i];
            }

            ushort crc = CrcCCITT.Calculate(buffer);

            buffer.AddRange(crc.ToString("X4", CultureInfo.InvariantCulture).ToAsciiArray());

            Log.Info($"Serializing config: code={item.Code}, length={buffer.Count}");

            return buffer.AsIndexable();
        }

        public override IParserResult<DeviceConfigTokens> ParseActualData(IIndexable<byte> source)
        {
            // check length first
            ushort length = source.ToHexUInt16(5);

            // A frame that declares more than 512 bytes is rejected as fatal instead of waiting
            // for more data.
            if (length > 512)
            {
                return new ParserResult<DeviceConfigTokens>(ParserResultType.Fatal, $"Invalid msg length in DeviceConfigParser: {length}");
            }
           
            if (source.Length < length)
            {
                return ParserResult<DeviceConfigTokens>.NotEnoughData;
            }

            // code
            byte code = source.ToHexByte(Cookie.Length);

            // check column after length
            if (source[9] != ':')
            {
                return new ParserResult<DeviceConfigTokens>(ParserResultType.SyntaxError, "Expected ':' after length");
            }

            // check crc
            AsciiCrcTester crcTester = new AsciiCrcTester(0, length - 4);
            CrcResult result = crcTester.CheckCrc(source);

            if (result.Type != ParserResultType.Success)
            {
                return new ParserResult<DeviceConfigTokens>(ParserResultType.Crc, result.ToString());
            }

            // The body runs from offset 10 up to the CRC; because every token ends in '\n', the
            // split yields one extra empty token at the end.
            IIndexable<string> configTokens =
                source
                    .Skip(10)
                    .Take(length - 4 - 10)
                    .ToAsciiString()
                    .Split('\n')
                    .AsIndexable();

            IIndexable<byte> frame = source.Take(length);

            Log.Info($"Parsing config: code={code}, length={frame.Length}");

            return ParserResult.Success(
                new DeviceConfigTokens(code, configTokens), length);
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof (DeviceConfigSerializer));
    }
}
