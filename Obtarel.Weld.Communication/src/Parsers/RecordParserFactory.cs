/*
 * Chooses the record parser from the entry's record type: IP1 and IP2 go to IPRecordParser and WF1
 * to WaveformRecordParser. Any other type throws NotImplementedException instead of returning a
 * parser.
 */
using System;
using Obtarel.Parsing;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
    class RecordParserFactory
    {
        public static IParser<IObtarelWeldRecord> GetRecordParser(IRecordListEntry entry)
        {
            switch (entry.RecordType)
            {
                case RecordType.IP1:
                case RecordType.IP2: return new IPRecordParser(entry);
                case RecordType.WF1: return new WaveformRecordParser(entry);
                default:
                    throw new NotImplementedException($"Unsupported record type (\"{entry.RecordType}\"). Either you don't have the latest software version installed, or the device record list has been corrupted, or you didn't reinitialize your device after upgrading firmware.");
            }
        }
    }
}
