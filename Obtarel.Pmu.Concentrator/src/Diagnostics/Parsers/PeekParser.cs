/*
 * Parses an ASCII PEEK reply carrying a memory address, a byte count and hex data, and writes a
 * readable report of it to the warning log. When the count is 1, 2, 4 or 8, the first bytes of the
 * data are also shown as one little-endian value in hex, unsigned and signed form. A full hex dump
 * follows in every case. Only the address and the count reach the returned PeekMsg.
 */
using System;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Concentrator.Diagnostics.Messages;
using log4net;

namespace Obtarel.Pmu.Concentrator.Diagnostics.Parsers
{
    internal class PeekParser : AsciiCookieParserBase<PeekMsg>
    {
        public override string Cookie { get { return "PEEK"; } }
        public override int Length { get { return 15; } }

        private static readonly ILog Log = Logger.Get<PeekParser>();

        public PeekParser() : base(Endian.Little) { }

        public override IParserResult<PeekMsg> ParseActualData(IIndexable<byte> source)
        {
            // Text positions after the four-character cookie: the address is hex from position 4,
            // the byte count is hex from 12, a ':' sits at 14, and the data is hex from 15.
            var address = source.ToHexUInt32(4);
            
            var bytes = source.ToHexByte(12);
            if (source[14] != ':')
            {
                return ParserResult<PeekMsg>.Error("peek msg: expected ':' at char 12");
            }

            // Hex text from position 15 to the end becomes the raw data bytes that the switch and
            // the dump below read.
            var data = FastHexParser.StringToByteArray(source.Skip(15).ToAsciiString()).AsIndexable();

            // The pooled builder is read inside the using block, before it goes back to the pool.
            using (var buffer = StringBuilderPool.GetPooledObject("ParseActualData"))
            {
                var log = buffer.Object;
                log.AppendLine(source.ToAsciiSanitizedString());
                log.Append("Received PEEK from 0x");
                log.AppendFormat("{0:X8}", address);
                log.Append(", ");
                log.Append(bytes);
                log.AppendLine(" bytes: ");

                // For example, a count of 2 with data FF FF prints Hex: 0xFFFF, u16: 65535, s16:
                // -1. Any count other than 1, 2, 4 or 8 goes straight to the dump.
                switch (bytes)
                {
                    case 1:
                        log.Append("Hex: 0x");
                        log.AppendFormat("{0:X2}", data[0]);
                        log.Append(", u8: ");
                        log.Append(data[0]);
                        log.Append(", s8: ");
                        log.Append((sbyte) data[0]);
                        break;
                    case 2:
                        log.Append("Hex: 0x");
                        log.AppendFormat("{0:X4}", Endian.Little.ToUInt16(data, 0));
                        log.Append(", u16: ");
                        log.Append(Endian.Little.ToUInt16(data, 0));
                        log.Append(", s16: ");
                        log.Append(Endian.Little.ToInt16(data, 0));
                        break;
                    case 4:
                        log.Append("Hex: 0x");
                        log.AppendFormat("{0:X8}", Endian.Little.ToUInt32(data, 0));
                        log.Append(", u32: ");
                        log.Append(Endian.Little.ToUInt32(data, 0));
                        log.Append(", s32: ");
                        log.Append(Endian.Little.ToInt32(data, 0));
                        break;
                    case 8:
                        log.Append("Hex: 0x");
                        log.AppendFormat("{0:X16}", Endian.Little.ToUInt64(data, 0));
                        log.Append(", u64: ");
                        log.Append(Endian.Little.ToUInt64(data, 0));
                        log.Append(", s64: ");
                        log.Append(Endian.Little.ToInt64(data, 0));
                        break;
                }
                log.AppendLine();
                log.AppendLine("Dump: ");
                log.AppendLine(data.DumpToFormattedHexString(16));

                Log.Warn(log.ToString());
            }

            // The data bytes are only logged. The message carries the address and count, and the
            // whole source counts as consumed.
            return ParserResult.Success(new PeekMsg {Address = address, Bytes = bytes}, source.Length);
        }
    }
}
