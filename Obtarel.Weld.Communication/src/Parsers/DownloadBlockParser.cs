/*
 * Parses a "DLRC" record-download block into a RecordDownloadBlock: a 12-byte header with record
 * number and record length, followed by the record's data bytes.
 */
using log4net;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;

namespace Obtarel.Weld.Communication.Parsers
{
    class DownloadBlockParser : AsciiCookieParserBase<RecordDownloadBlock>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (DownloadBlockParser));

        public DownloadBlockParser() : base(Endian.Little)
        {
        }

        public override string Cookie
        {
            get { return "DLRC"; }
        }

        public override int Length
        {
            get { return 12; }
        }

        public override IParserResult<RecordDownloadBlock> ParseActualData(IIndexable<byte> source)
        {
            ushort recNo = source.ToHexUInt16(4);
            ushort recLen = source.ToHexUInt16(8);

            // All bytes after the header are taken as data, and recLen does not limit this. A
            // 112-byte source therefore gives 100 data bytes and a consumed length of 112.
            byte[] recordData = source.Skip(12).ToArray();

            RecordDownloadBlock res = new RecordDownloadBlock(
                recNo,
                recLen, 
                recordData);

            return ParserResult.Success(res, recordData.Length + 12);
        }
    }
}
