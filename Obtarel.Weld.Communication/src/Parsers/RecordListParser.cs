/*
 * Parses the device's record list, a run of fixed-size packed entries, each turned into a
 * RecordListEntry. Each entry is deserialized at the current offset and checked for its CRC, for
 * sequential numbering, for a torch number from 1 to 4 and for a known connection type. It is then
 * decoded from the bit fields of measType and recType. The first failed check ends parsing with an
 * error result and discards earlier entries; otherwise the result holds every complete entry and
 * the number of bytes consumed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;
using log4net;

namespace Obtarel.Weld.Communication.Parsers
{
    public class RecordListParser : IParser<IIndexable<RecordListEntry>>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RecordListParser));
        /// <summary>
        /// Packed layout of one list entry, 32 bytes with no padding; entry_crc covers the 30 bytes
        /// that follow it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct RecEntryRaw
        {
	        public UInt16 entry_crc;
            public UInt16 rec_no;
            public UInt16 measType;
            public UInt16 recType;
            public UInt32 StartTime;
            public UInt32 StopTime;
            public UInt16 StartMs;
            public UInt16 StopMs;
            public UInt32 StartAdr;
            public UInt32 EndAdr;
	        public UInt16 FWBuild;
	        public UInt16 rec_crc;
        };
        public IParserResult<IIndexable<RecordListEntry>> Parse(IIndexable<byte> source)
        {
            int readIndex = 0;
            // The rec_no expected for the next entry, since entries must be numbered 0, 1, 2 and
            // so on in order.
            int nextRec_no = 0;
            List<RecordListEntry> records = new List<RecordListEntry>();

            // Marshal size of the packed struct, 32 bytes, used both as the stride between entries
            // and as the base of the CRC span.
            int recSize = Marshal.SizeOf(typeof(RecEntryRaw));
            
            Log4NetExt.Info(Log, "Parsing the record list. Input length is ", source.Length.ToString(), "B");
            // Loops only while a whole entry remains, so a trailing partial entry is never
            // deserialized.
            while (readIndex + recSize <= source.Length)
            {
                Log4NetExt.Info(Log, "Index: ", readIndex.ToString(), ", remaining length: ", (source.Length - readIndex).ToString());

                // Reads one entry from the bytes at readIndex, field by field in the packed
                // layout.
                RecEntryRaw entry = RawSerializer.Deserialize<RecEntryRaw>(source.Offset(readIndex));

                // Check record entry CRC
                Log4NetExt.Info(Log, "Deserialized entry no. ", entry.rec_no.ToString());
                UInt16 crcReceived = entry.entry_crc;
                // CRC-CCITT over the entry after its own two CRC bytes, that is 30 bytes starting
                // at readIndex + 2.
                UInt16 crcExpected = CrcCCITT.Calculate(source, readIndex + 2, recSize - 2);
                // The CRC is only enforced for rec_no 7 and above, so entries 0 to 6 pass whatever
                // their CRC holds.
                if (entry.rec_no >= 7 && crcReceived != crcExpected)
                {
                    string msg = "CRC error at record entry {0} (expected 0x{1:X4}, received 0x{2:X4})"
                        .FormatWith(entry.rec_no, crcExpected, crcReceived);
                    Log.Error(msg);
                    
                    // Returns a CrcError result with the message, and entries gathered so far are
                    // dropped.
                    return new ParserResult<IIndexable<RecordListEntry>>(ParserResultType.CrcError, msg);
                }
                // The top bit of FWBuild flags an unofficial build and the low 15 bits are the
                // build number; 0x8123 gives "291 UNOFFICIAL".
                bool isUnofficialReleaseBuild = (entry.FWBuild & 0x8000) != 0;
                int firmwareBuildNumber = entry.FWBuild & 0x7fff;
                string buildNumber = "{0}{1}".FormatWith(firmwareBuildNumber, isUnofficialReleaseBuild ? " UNOFFICIAL" : String.Empty);
                string furtherDetails = " at entry no. {0} (entry.rec_no={1}, measType=0x{2:X4}, fw.ver.{3})"
                    .FormatWith(nextRec_no, entry.rec_no, entry.measType, buildNumber);
                // Any gap or repeat in numbering stops parsing; nextRec_no counts the entries
                // accepted so far, so the first entry must be 0.
                if (nextRec_no != entry.rec_no)
                {
                    return new ParserResult<IIndexable<RecordListEntry>>(ParserResultType.InvalidCookie, "Invalid rec_no " + furtherDetails);
                }
                // The high nibble of measType holds the torch number minus one, so 0x3000 gives
                // torch 4. The nibble can yield up to 16, hence the range check.
                int torchNumber = GetTorchNumber(entry.measType);
                if (torchNumber < 1 || torchNumber > 4)
                {
                    return new ParserResult<IIndexable<RecordListEntry>>(ParserResultType.InvalidCookie, "Invalid torch number" + furtherDetails);
                }
                ConnectionType connection = GetConnectionType(entry.measType);
                // Low-nibble values from 3 to 15 map to D, which is rejected here as unknown.
                if (connection == ConnectionType.D)
                {
                    return new ParserResult<IIndexable<RecordListEntry>>(ParserResultType.InvalidCookie, "Unknown connection type" + furtherDetails);
                }

                // Each time is built from its 32-bit field and its 16-bit millisecond field
                // through UnixTimeTag.
                var rle = new RecordListEntry
                {
                    RecordNumberNative  = entry.rec_no,
                    RecordType          = GetRecordType(entry.recType),
                    RecordFlags         = GetNativeFlags(entry.recType),
                    ChannelType         = GetChannelType(entry.measType),
                    ConnectionType      = connection,
                    TorchNumber         = torchNumber,
                    StartTime           = (new UnixTimeTag(entry.StartTime, entry.StartMs)).ToDateTime(),
                    StopTime            = (new UnixTimeTag(entry.StopTime, entry.StopMs)).ToDateTime(),
                    RawStartAddress     = entry.StartAdr,
                    RawEndAddress       = entry.EndAdr,
                    RecordDataCrc       = entry.rec_crc,
                    FWBuildRaw          = entry.FWBuild,
                    RangeI              = GetRangeU(entry.measType),
                    RangeU              = GetRangeI(entry.measType)
                };

                // If Record is not finished yet (not ready?), than correct the StopTime.
                if (rle.RecordFlags.HasFlag(RecordFlags.Running))
                {
                    // A running record has no final stop time, so it is replaced with
                    // DateTime.MinValue.
                    rle.StopTime = DateTime.MinValue;
                }

                records.Add(rle);

                // Next record follows
                readIndex += recSize;
                nextRec_no++;
            }
            // Fewer than 32 leftover bytes do not fail the parse; they are only logged and are
            // left out of the consumed count.
            if (source.Length - readIndex != 0)
            {
                Log.Warn("Record list length was not a multiple of " + recSize);
            }

            // The next offset is readIndex, which covers complete entries only; three entries plus
            // 5 extra bytes give 96.
            return ParserResult.Success(records.AsIndexable(), readIndex);
        }

        private ChannelType GetChannelType(ushort measType)
        {
            // Bits 4 to 7 of measType select the channel; 0x0021 gives 2, so I, and values other
            // than 1 to 3 give Void.
            switch ((measType & 0x00f0) >> 4)
            {
                case 1:
                    return ChannelType.U;
                case 2:
                    return ChannelType.I;
                case 3:
                    return ChannelType.P;
                default:
                    return ChannelType.Void;
            }
        }


        private int GetTorchNumber(ushort measType)
        {
            // Bits 12 to 15 plus one, so the result ranges from 1 to 16.
            return 1 + ((measType >> 12) & 0x0f);
        }

        private ActiveChannels GetActiveInputs(ushort flags)
        {
            // Uses the top four bits of the flags as the active-channel byte.
            return new ActiveChannels((byte)(flags >> 12));
        }

        private IChannelRange GetRangeU(ushort meastype)
        {
            // Returns a range with Gain 0 whatever measType holds.
            return new SimpleChannelRange
            {
                Gain = 0
            };
        }

        private IChannelRange GetRangeI(ushort meastype)
        {
            // Returns a range with Gain 0 whatever measType holds, the same as the U variant.
            return new SimpleChannelRange
            {
                Gain = 0
            };
        }

        private ConnectionType GetConnectionType(ushort meastype)
        {
            // Bits 0 to 3 of measType: 0 gives None, 1 gives A, 2 gives B, and 3 to 15 fall to D.
            switch(meastype & 0x000f)
            {
                case 0:
                    return ConnectionType.None;
                case 1:
                    return ConnectionType.A;
                case 2:
                    return ConnectionType.B;
                default:
                    return ConnectionType.D;
            }
        }

        public static RecordType GetRecordType(ushort recType)
        {
            // Keeps bits 8 to 11 only, so 0x8200 gives 2, which is Grinding; the flag bits 14 and
            // 15 do not affect the type.
            recType = (ushort)((recType & 0x0F00) >> 8);
            
            switch (recType)
            {
                case 1:
                    return RecordType.Weld;
                case 2:
                    return RecordType.Grinding;
                case 3:
                    return RecordType.Trimming;
                default:
                    return RecordType.Undefined;
            }
        }

        /// <summary>
        /// Reads the two top bits of recType, independent of the type nibble: bit 15 sets Running
        /// and bit 14 sets Undecided, so 0xC100 yields both.
        /// </summary>
        public static RecordFlags GetNativeFlags(ushort recType)
        {
            RecordFlags flags = RecordFlags.None;
            if ((recType & 0x8000) != 0)
            {
                flags |= RecordFlags.Running;
            }
            if ((recType & 0x4000) != 0)
            {
                flags |= RecordFlags.Undecided;
            }
            return flags;
        }
    }
}
