/*
 * Parses the fixed-length header of an SD file into an SdFileHeader, reading each field at a fixed
 * byte offset with the default parser endianness.
 */
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.DiskData.Messages;

namespace Obtarel.Pmu.DiskData.Parsers
{
    internal class FileHeaderParser : LargeCrcParserBase<SdFileHeader>
    {
        public FileHeaderParser()
            : base(ParserOptions.Default.Endian)
        { }

        protected override long Length
        {
            // Total header length in bytes, which comes to 458.
            get { return 58 + 400; }
        }

        public override bool EndsWithBinaryCrc
        {
            get { return true; }
        }

        public override ILargeParserResult<SdFileHeader> ParseActualData(ILargeIndexable<byte> source)
        {
            var converter = Endian;
            var pmuId = converter.ToUInt16(source, 184);
            var lastSaved = converter.ToUInt32(source, 248);
            var firstSaved = converter.ToUInt32(source, 252);
            var fwBuild = converter.ToUInt16(source, 328);
            var capacity = converter.ToUInt32(source, 452);
            // Builds below 540 get a fixed value of 5, while build 540 and later read it from byte
            // 309.
            byte blocksPerFrame = 5;
            if (fwBuild >= 540)
                blocksPerFrame = source[309];

            // The result carries Length as the consumed byte count.
            return new LargeParserResult<SdFileHeader>(new SdFileHeader
            {
                PmuID = pmuId,
                FirstSavedFrameCounter = firstSaved,
                LastSavedFrameCounter = lastSaved,
                FwBuild = fwBuild,
                TotalCapacityInFrames = capacity,
                BlocksPerFrame = blocksPerFrame,
            }, Length);
        }
    }
}
