/*
 * Decodes the fixed 16-byte packet header into an ObtarelPacketHeader. Parse first reads a
 * timestamp at offset 4. GetHeader then takes the device id from bytes 0–1 and a 16-bit flags word
 * from bytes 2–3, and each field is derived from that word by its own virtual method. Subclasses
 * override individual flag decoders or extend GetHeader.
 */
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;

namespace Obtarel.Pmu.Parsing
{
    internal class ObtarelPacketHeaderParser : IParser<IObtarelPacketHeader>
    {
        private readonly IParserHeaderOptions _options;

        public ObtarelPacketHeaderParser(IParserHeaderOptions options = null)
        {
            // A null options argument falls back to default options, so _options is never null.
            _options = options ?? new ParserHeaderOptions();
        }

        public virtual int Length
        {
            get { return 16; }
        }

        public IParserResult<IObtarelPacketHeader> Parse(IIndexable<byte> source)
        {
            var timeResult = new TimestampParser().Parse(source.Offset(4));
            if (timeResult.Type.IsError())
                return new ParserResult<IObtarelPacketHeader>(timeResult.Type, null, "Timestamp error: " + timeResult.Message, 1, timeResult.Exception);

            // The header always reports Length as its consumed size, whatever the timestamp parser
            // itself consumed.
            return new ParserResult<IObtarelPacketHeader>(GetHeader(source, timeResult), Length);
        }

        protected virtual ObtarelPacketHeader GetHeader(IIndexable<byte> source, IParserResult<Timestamp> timeParserResult)
        {
            // Flags layout example: 0x9132 gives a system frame (0x8000), a 60 Hz grid (0x1000),
            // GPS nibble 1 and 0x32 = 50 frames.
            var deviceId = LittleEndian.ToUInt16(source, 0);
            var flags = LittleEndian.ToUInt16(source, 2);

            var timestamp = timeParserResult.Value;
            var gpsStatus = GetGpsSyncInfoFromFlags(flags);
            // The GPS status taken from the flags overrides the one in the timestamp, so the
            // header and the timestamp agree.
            if (gpsStatus != timestamp.GpsStatus)
            {
                timestamp = timestamp.SetGpsStatus(gpsStatus);
            }

            return new ObtarelPacketHeader
            {
                DeviceType = _options.DeviceTypeOverride ?? (PmuProperties)1,
                DeviceId = deviceId,
                Timestamp = timestamp,
                GpsStatus = gpsStatus,
                NumberOfPhasors = 4,
                IsFrameSystem = IsFrameSystemFromFlags(flags),
                IsFrameFromSDCard = IsFrameReceivedFromSdCard(flags),
                IsFrameFromFlash = IsFrameReceivedFromFlash(flags),
                GridFrequency = GetGridFrequencyFromFlags(flags),
                NumberOfFrames = GetLenFromFlags(flags),
                ShouldDivideVoltageRangeWith10 = ShouldDivideBy10(flags)
            };
        }

        protected virtual bool IsFrameReceivedFromFlash(ushort flags)
        {
            // This format has no flash-source bit, so the result is always false.
            return false;
        }

        protected virtual bool IsFrameReceivedFromSdCard(ushort flags)
        {
            return flags.AreBitsSet(0x4000);
        }

        protected virtual bool IsFrameSystemFromFlags(ushort flags)
        {
            return flags.IsAnyBitSet(0x8000);
        }

        protected virtual int GetLenFromFlags(ushort flags)
        {
            // The low byte holds the frame count, so 0 to 255 frames are possible.
            return flags & 0xFF;
        }

        /// <summary>
        /// Takes bits 8–11 as the GPS status. When statuses are not flags, 0x0200 is remapped to
        /// status 3 and 0x0300 to status 7, and other values pass through. For example, 0x0300
        /// becomes 0x0700 and then 7.
        /// </summary>
        protected virtual GpsStatus GetGpsSyncInfoFromFlags(ushort flags)
        {
            long gpsBits = flags & 0x0F00;

            if (!_options.GpsStatusesAreFlags)
            {
                switch (gpsBits)
                {
                    case 0x0200:
                        gpsBits = 0x0300;
                        break;
                    case 0x0300:
                        gpsBits = 0x0700;
                        break;
                }
            }

            return (GpsStatus)(int)(gpsBits >> 8);
        }

        protected virtual int GetGridFrequencyFromFlags(ushort flags)
        {
            return flags.AreBitsSet(0x1000) ? 60 : 50;
        }

        protected virtual bool ShouldDivideBy10(ushort flags)
        {
            return flags.AreBitsSet(0x2000);
        }
    }
}
