/*
 * Parses an ASCII-hex "WN" message reporting that a waveform block download failed. The fields are
 * read at fixed hex widths after the cookie, and native error bits are mapped to
 * WaveformErrorCode. The resulting RawWaveformBlock is always marked as failed. The
 * last-valid-block field is read only when the Unknown12 error bit (0x0200) is set.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Extensions;

namespace Obtarel.Pmu.Parsing
{
    [System.CLSCompliant(false)]
    public class WaveformBlockErrorParser : AsciiCookieParserBase<RawWaveformBlock>
    {
        public WaveformBlockErrorParser()
            : base(Endian.Little) { }

        /// <summary>
        /// The length comes from the template: 2 cookie, 8 counter, 4 block, 8 time, 4 error, 4
        /// last-valid-block and 4 CRC characters, 34 in all.
        /// </summary>
        public override int Length
        {
            get
            {
                //                          1         2         3         4
                //                 01234567890123456789012345678901234567890
                return "WNAAAAAAAADDDDTTTTTTTTEEEEMMMMCCCC".Length;
            }
        }
        public override string Cookie => "WN";

        public override bool EndsWithAsciiCrc => true;


        public override IParserResult<RawWaveformBlock> ParseActualData(IIndexable<byte> source)
        {
            var idx = 2;

            var msgCounter = source.ToHexUInt32(idx);
            idx += 8;

            var blockNumber = source.ToHexUInt16(idx);
            idx += 4;
            
            var ts = source.ToHexUInt32(idx);
            idx += 8;

            // Put in seperate method to be able to unit test it
            var err = source.ToHexUInt16(idx);
            idx += 4;
            var wfErrorCode = GetWfErrorsFromNativeFlags(err);
            ushort? lastValidBlockNr = null;
            // For example, an error of 0x0201 sets IllegalBlockNumber and Unknown12, so the next
            // four characters are read as the last valid block number.
            if (wfErrorCode.HasFlag(WaveformErrorCode.Unknown12))
            {
                lastValidBlockNr = source.ToHexUInt16(idx);
            }
            // The index advances over this field even when it is not read, so the layout stays
            // fixed.
            idx += 4;

            return ParserResult.Success(new RawWaveformBlock
            {
                MessageCounter = msgCounter,
                BlockNumber = blockNumber,
                DownloadError = wfErrorCode,
                UnixTimestamp = ts,
                LastValidBlockNumber = lastValidBlockNr,
                BlockDownloadFailed = true
            }, Length);
        }

        private WaveformErrorCode GetWfErrorsFromNativeFlags(ushort flags)
        {
            return flags.ToEnum(
                flags.To(0x0001, WaveformErrorCode.IllegalBlockNumber),
                flags.To(0x0002, WaveformErrorCode.NoDataReadError),
                flags.To(0x0004, WaveformErrorCode.BlockMissingInSet),
                flags.To(0x0008, WaveformErrorCode.DataRequestOutsideRange),
                flags.To(0x0010, WaveformErrorCode.IllegalBlockNumber2),
                flags.To(0x0020, WaveformErrorCode.SdInitializationFailed),
                flags.To(0x0100, WaveformErrorCode.Unknown38),
                flags.To(0x0200, WaveformErrorCode.Unknown12));
        }
    }
}
