/*
 * Reads the 12-byte header that opens IP and waveform records: the cookie, record number, start
 * time in seconds plus milliseconds, and record type, all little-endian. The time pair becomes a
 * DateTime through UnixTimeTag, and the type code is mapped by RecordListParser.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Communication.Messages;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
	/// <summary>
	/// Contains the StartRecord record.
	/// </summary>
	internal class RecStartParser : BinaryCookieParserBase<RecStart>
	{
		public RecStartParser() : base(Endian.Little)
		{

		}

        public override byte[] CookieBytes
        {
            get
            {
                return new byte[] { 0xD0, 0xDA };
            }
        }

        public override int Length
        {
            get { return 12; }
        }
        
        public override IParserResult<RecStart> ParseActualData(IIndexable<byte> source)
		{
			// After the cookie at bytes 0–1 come the record number at 2–3, seconds at 4–7,
			// milliseconds at 8–9 and the type at 10–11.
			ushort outId = Endian.ToUInt16(source, 2);
			uint sysTime = Endian.ToUInt32(source, 4);
			ushort msSysTime = Endian.ToUInt16(source, 8);
			ushort type = Endian.ToUInt16(source, 10);

			return ParserResult.Success(new RecStart
            { 
                RecNo = outId,
                StartTime = new UnixTimeTag(sysTime, msSysTime).ToDateTime(),
                RecordType = GetRecordType(type)
            }, Length);
        }

	    private RecordType GetRecordType(ushort type)
	    {
	        return RecordListParser.GetRecordType(type);
	    }
	}
}
