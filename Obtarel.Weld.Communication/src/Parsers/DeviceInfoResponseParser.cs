/*
 * Parses a device-information reply marked by the "FW" cookie into a DeviceInfo holding the
 * firmware build and the serial number.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Weld.Entities;

namespace Obtarel.Weld.Communication.Parsers
{
    class DeviceInfoResponseParser : AsciiCookieParserBase<DeviceInfo>
    {
        public DeviceInfoResponseParser() : base(Endian.Little)
        {
        }

        public override string Cookie
        {
            get { return "FW"; }
        }

        public override int Length
        {
            get { return 6; }
        }

        /// <summary>
        /// The firmware build is read as hex from offset 2, and the serial number is every
        /// consecutive digit byte from offset 6 on. The reported consumed length stays at the fixed
        /// 6 bytes, so the serial digits are not counted in it.
        /// </summary>
        public override IParserResult<DeviceInfo> ParseActualData(IIndexable<byte> source)
        { 
            // read firmware build and serial number
            return new ParserResult<DeviceInfo>(new DeviceInfo
            {
                FwBuildRaw = source.ToHexUInt16(2),
                SerialNumber = source.Skip(6).TakeWhile(b => char.IsDigit((char)b)).AsIndexable().ToAsciiSanitizedString()
            }, Length);
        }
        
        private ParserResultType GetErrorTypeFromCode(int code)
        {
            return ParserResultType.TotalInvalidData;
        }

    }
}
