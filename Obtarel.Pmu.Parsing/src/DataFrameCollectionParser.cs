/*
 * Decodes one binary PMU data packet into an IRawPacket holding per-frame phasor vectors,
 * frequency scalars and status flags. ParseActualData runs in a fixed order: header, then an
 * optional time shift for some devices, then a length and CRC check, then phasor setup, misc info,
 * and finally the frame loop. Each stage advances a shared byte index by the NextOffset it
 * reports. The header, phasor-setup and misc parsers come from virtual factory methods, and
 * GetTotalPacketSize, GetSystemFrameFlags and ParseExtendedData are virtual too, so subclasses can
 * change the wire format while reusing the loop. The IParserHeaderOptions passed to the
 * constructor decide packet padding, temperature and waveform handling.
 */
using log4net;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using System;
using System.Collections.Generic;

namespace Obtarel.Pmu.Parsing
{
    [System.CLSCompliant(false)]
    public class DataFrameCollectionParser : BinaryCookieParserBase<IRawPacket>
    {
        /// <summary>
        /// Passed to PmuLog so that system-frame warnings carry the device id.
        /// </summary>
        protected readonly ILog Log;

        /// <summary>
        /// Fixed span between two UTC dates. ParseActualData adds it to the reported time of the
        /// affected devices when the time is too far in the past.
        /// </summary>
        public static readonly TimeSpan ELIA_DATE_DIFF =
            new DateTime(2020, 4, 16, 0, 0, 0, DateTimeKind.Utc) -
            new DateTime(2000, 8, 31, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The same span as ELIA_DATE_DIFF, under a second name.
        /// </summary>
        public static readonly TimeSpan EVBELOR_DATE_DIFF = ELIA_DATE_DIFF;


        public IParserHeaderOptions Options
        {
            get { return _options; }
        }
        
        private readonly IParserHeaderOptions _options;

        /// <summary>
        /// The two marker bytes handed to the base parser. ParseActualData starts reading at offset
        /// 2, past them, and GetTotalPacketSize counts them as its leading 2 bytes.
        /// </summary>
        private readonly byte[] _cookie = { 0xAA, 0x01 };

        /// <summary>
        /// The options are kept for the whole life of the parser and are read again for every
        /// packet, both here and by the header parser that GetHeaderParser creates.
        /// </summary>
        public DataFrameCollectionParser(IParserHeaderOptions options)
            : base(ParserOptions.Default.Endian)
        {
            _options = options;

            

            Log = LogManager.GetLogger(GetType());
        }

        public override int Length
        {
            get { return 40; }
        }

        public override byte[] CookieBytes
        {
            get { return _cookie; }
        }

        /// <summary>
        /// Builds a new header parser on each call. Subclasses return a different parser to change
        /// the header layout.
        /// </summary>
        public virtual IParser<IObtarelPacketHeader> GetHeaderParser()
        {
            return new ObtarelPacketHeaderParser(_options);
        }

        /// <summary>
        /// The phasor setup depends on the header just parsed, so the factory takes it as an
        /// argument.
        /// </summary>
        public virtual IParser<IPhasorSetup> GetPhasorSetupParser(IObtarelPacketHeader header)
        {
            return new ObtarelPacketPhasorSetupParser(header);
        }

        /// <summary>
        /// This format has no misc block, so the parser consumes zero bytes and returns a freshly
        /// constructed MiscHeaderProperties. Battery, temperature and frame events then come from
        /// that object.
        /// </summary>
        public virtual IParser<MiscHeaderProperties> GetMiscSetupParser()
        {
            return new DelegateParser<MiscHeaderProperties>(b => new ParserResult<MiscHeaderProperties>(new MiscHeaderProperties(), 0));
        }

        /// <summary>
        /// The source starts at the cookie. Any failing sub-parser turns into an InvalidSource
        /// result that carries its message and exception. A short buffer returns NotEnoughData, and
        /// a bad checksum returns CrcMismatch. No frame is built in any of these cases.
        /// </summary>
        public override IParserResult<IRawPacket> ParseActualData(IIndexable<byte> source)
        {
            var idx = 2;

            var headerResult = GetHeaderParser().Parse(source.Offset(idx));
            if (headerResult.Type != ParserResultType.Ok)
                return new ParserResult<IRawPacket>(ParserResultType.InvalidSource, null, "Error parsing header: " + headerResult.Message, 1, headerResult.Exception);

            var packetHeader = headerResult.Value;

            //Garmin GPS receivers does not have a real time clock (RTC), and do not deduct utc offset correctly
            // during GPS week rollover; so we do it here
            // Shifting the reported time forward if it lies more than 18 years before UTC now
            if (MagicConstants.Hardkodirano("GARMIN_GPS_FIX"))
            {
                // The shift applies only to these three device ids.
                if (packetHeader.DeviceId == 0x0055 || packetHeader.DeviceId == 0x0016 || packetHeader.DeviceId == 0x0065)
                {
                    var reportedUtc = packetHeader.Timestamp.ReportedTimeUtc;
                    var now = TimeProvider.UtcNow;
                
                    // Only the year is compared. If the current year is N, a reported year of N-19
                    // or earlier is shifted and N-18 is left alone.
                    if (reportedUtc.Date.Year < now.Year - 18)
                    {
                        // The header is cast to ObtarelPacketHeader to overwrite its GpsStatus and
                        // Timestamp, so the shifted time is the one later copied into the packet.
                        var fixedDate = reportedUtc + ELIA_DATE_DIFF;
                        (packetHeader as ObtarelPacketHeader).GpsStatus = GpsStatus.NotSynchronized_GarminFix;
                        (packetHeader as ObtarelPacketHeader).Timestamp = packetHeader.Timestamp.SetReportedTicks(fixedDate.Ticks);
                    }
                }
            }
            

            idx += headerResult.NextOffset;

            // The full length is checked before the CRC is read, because the CRC sits in the last
            // two bytes of that length.
            var totalPacketSize = GetTotalPacketSize(headerResult);
            if (source.Length < totalPacketSize) return ParserResult<IRawPacket>.NotEnoughData;

            var dataWithoutCrc = totalPacketSize - 2;
            // The CRC covers everything from the cookie up to the trailer and is compared with the
            // little-endian UInt16 that follows it.
            var crc = CrcCCITT.Calculate(source, 0, dataWithoutCrc);
            var readCrc = LittleEndian.ToUInt16(source, dataWithoutCrc);

            if (crc != readCrc)
                return new ParserResult<IRawPacket>(ParserResultType.CrcMismatch, string.Format("CRC mismatch (Expected 0x{0:x4}, got 0x{1:x4})", crc, readCrc));

            var frames = new List<IRawFrame>();

            var phasorSetupResult = GetPhasorSetupParser(packetHeader).Parse(source.Offset(idx));
            if (phasorSetupResult.Type != ParserResultType.Ok)
                return new ParserResult<IRawPacket>(ParserResultType.InvalidSource, null, "Error parsing phasor config: " + phasorSetupResult.Message, 1, phasorSetupResult.Exception);

            var phasorSetup = phasorSetupResult.Value;
            idx += phasorSetupResult.NextOffset;

            var miscInfoResult = GetMiscSetupParser().Parse(source.Offset(idx));
            if (miscInfoResult.Type != ParserResultType.Ok)
                return new ParserResult<IRawPacket>(ParserResultType.InvalidSource, null, "Error parsing misc info (battery): " + miscInfoResult.Message, 1, miscInfoResult.Exception);

            var miscInfo = miscInfoResult.Value;

            // Battery level and charger status are moved into the upper 16 bits, so OR-ing them
            // with each frame's 16-bit native flags below keeps the two parts apart.
            var batteryInfo = (miscInfo.BatteryLevel | ((int)miscInfo.ChargerStatus)) << 16;

            idx += miscInfoResult.NextOffset;

            PacketStatus dflags = 0;

            if (packetHeader.IsFrameSystem)
            {
                // Reads the byte at the current index, which is where the first frame's flags
                // start, and does not advance idx.
                var systemFrameFlags = GetSystemFrameFlags(source, idx);
                new Entities.PmuLog((int)packetHeader.DeviceId, Log).Warn(
                    $"System frame: \"{systemFrameFlags}\" (native flags 0x{LittleEndian.ToUInt16(source, idx):X4})");

                dflags |= systemFrameFlags;
            }

            if (packetHeader.IsFrameFromSDCard)
            {
                // The SD-card and flash markers use bits 20 and 21. These sit above the 16–19
                // range that GetSystemFrameFlags produces.
                dflags |= (PacketStatus)0x00100000;
            }

            if (packetHeader.IsFrameFromFlash)
            {
                dflags |= (PacketStatus)0x00200000;
            }

            // Each frame is laid out as 2 flag bytes, 4 bytes per phasor and 2 frequency bytes.
            // This layout must match the per-frame size in GetTotalPacketSize.
            for (var f = 0; f < packetHeader.NumberOfFrames; f++)
            {
                var dflagsFromFrame = LittleEndian.ToInt16(source, idx);
                idx += 2;

                // TicksOffset spreads the frames evenly over one second. With 50 frames, frame 10
                // gets 10 × 10,000,000 / 50 = 2,000,000 ticks, which is 0.2 s. Casting the flags
                // to ushort keeps a negative short from sign-extending into the battery bits.
                var frame = new RawFrame
                {
                    PmuId = (int)packetHeader.DeviceId,
                    ConfigFrame = ConfigFrame.Empty,
                    TicksOffset = (int)(f * TimeSpan.TicksPerSecond / packetHeader.NumberOfFrames),
                    GridFrequency = packetHeader.GridFrequency,
                    NativeFlags = (batteryInfo | (ushort)dflagsFromFrame),
                };

                // ParseVector takes the phase number from the shared setup object, so it has to be
                // set right before each call. The setup is left holding whatever phase was set
                // last.
                phasorSetup.VoltageSetup.PhaseNumber = 1;
                var vector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.VoltageSetup);
                frame.Vectors.Add(vector);
                idx += 4;

                phasorSetup.VoltageSetup.PhaseNumber = 2;
                vector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.VoltageSetup);
                frame.Vectors.Add(vector);
                idx += 4;

                phasorSetup.VoltageSetup.PhaseNumber = 3;
                vector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.VoltageSetup);
                frame.Vectors.Add(vector);
                idx += 4;


                // When neutrals are absent, a zero voltage vector is added without consuming any
                // bytes, so every frame still has four voltage vectors.
                if (!phasorSetup.NeutralsIncluded)
                {
                    frame.Vectors.Add(new VectorValue(QuantityType.Voltage, 0, 0, 0));
                }
                else
                {
                    phasorSetup.VoltageSetup.PhaseNumber = 0; // neutral.
                    vector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.VoltageSetup);
                    frame.Vectors.Add(vector);
                    idx += 4;
                }

                // Currents follow the same pattern of three phases plus a neutral, which is either
                // read or a zero placeholder. When currents are not included, the frame carries no
                // current vectors at all.
                if (phasorSetup.CurrentsIncluded)
                {
                    phasorSetup.CurrentSetup.PhaseNumber = 1;
                    var cvector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.CurrentSetup);
                    frame.Vectors.Add(cvector);
                    idx += 4;

                    phasorSetup.CurrentSetup.PhaseNumber = 2;
                    cvector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.CurrentSetup);
                    frame.Vectors.Add(cvector);
                    idx += 4;

                    phasorSetup.CurrentSetup.PhaseNumber = 3;
                    cvector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.CurrentSetup);
                    frame.Vectors.Add(cvector);
                    idx += 4;


                    if (!phasorSetup.NeutralsIncluded)
                    {
                        frame.Vectors.Add(new VectorValue(QuantityType.Current, 0, 0, 0));
                    }
                    else
                    {
                        phasorSetup.CurrentSetup.PhaseNumber = 0; //neutral.
                        cvector = PhasorParser.ParseVector(source.Offset(idx), phasorSetup.CurrentSetup);
                        frame.Vectors.Add(cvector);
                        idx += 4;
                    }
                }

                var positiveSequence = false;

                var frequency = LittleEndian.ToInt16(source, idx);
                // The raw value 0x8000 is a marker. It records a frequency of 0 and sets the
                // positive-sequence flag in the extended info.
                if ((ushort)frequency == 0x8000)
                {
                    frame.Scalars.Add(new ScalarValue(QuantityType.Frequency, 0, 0));
                    positiveSequence = true;
                }
                else
                {
                    // The raw value is an offset in millihertz from the nominal grid frequency.
                    // For example, a raw value of -25 on a 50 Hz grid gives 49.975 Hz.
                    frame.Scalars.Add(new ScalarValue(QuantityType.Frequency, 0, frequency / 1000.0 + frame.GridFrequency));
                }

                // Records whether this is a system frame, whether GPS time is unreliable, and the
                // positive-sequence marker.
                frame.ExtendedInfo = new ExtendedPhasorInfo(
                    packetHeader.IsFrameSystem,
                    !packetHeader.GpsStatus.IsReliable(),
                    null,
                    positiveSequence);

                // Steps past the frequency bytes. Subclasses can then read extra per-frame data
                // and return the new index.
                idx += 2;
                idx = ParseExtendedData(source, idx, phasorSetup, frame);

                frames.Add(frame);
            }

            // Skip Crc.
            idx += 2;

            // Packs the temperature into the low 16 bits and the waveform sample count into bits
            // 16 and up. For example, 256 samples become 0x01000000. The result is stored as the
            // timestamp's quality info.
            ulong qualityFlags = 0;

            if (_options.DeviceReportsTemperature)
            {
                qualityFlags |= (uint)(miscInfo.Temperature & ushort.MaxValue);
            }

            if (_options.DeviceSupportsWaveforms)
            {
                qualityFlags |= (((uint)packetHeader.NumberOfWaveformSamples) << 16);
            }

            var timestamp = packetHeader.Timestamp.SetQualityInfo((long)qualityFlags);

            var packet = new RawPacket(
                (int)packetHeader.DeviceId,
                timestamp,
                dflags,
                miscInfo.FrameEvents,
                phasorSetup,
                packetHeader.GridFrequency,
                frames.AsIndexable());

            // With fixed-length packets, the consumed length is the full padded size instead of
            // the index after the frames actually read.
            if (_options.PacketIsAlways60FramesLong)
            {
                idx = GetTotalPacketSize(headerResult);
            }

            return new ParserResult<IRawPacket>(ParserResultType.Ok, packet, idx);
        }

        /// <summary>
        /// Hook for formats with extra data after each frame's frequency. The default reads nothing
        /// and returns idx unchanged.
        /// </summary>
        protected virtual int ParseExtendedData(IIndexable<byte> source, int idx, IPhasorSetup phasorSetup, RawFrame frame)
        {
            return idx;
        }

        /// <summary>
        /// Only the low nibble of the byte is used. A zero nibble maps to InfrastructureError. Any
        /// other value is shifted into bits 16–19, so 0x3 becomes 0x30000.
        /// </summary>
        protected virtual PacketStatus GetSystemFrameFlags(IIndexable<byte> source, int idx)
        {
            var sysFrameTypeFlags = source[idx];
            sysFrameTypeFlags &= 0xf;

            if (sysFrameTypeFlags == 0) // Validation of data frame failed on infra.
            {
                return PacketStatus.InfrastructureError;
            }

            return (PacketStatus)(sysFrameTypeFlags << 16);
        }



        /// <summary>
        /// Size is cookie (2) + header + frames × (4 + 4 × phasors) + CRC (2). With a 16-byte
        /// header, 50 frames and 4 phasors, that is 2 + 16 + 50 × 20 + 2 = 1020. With 60-frame
        /// packets the frame count is fixed at 60.
        /// </summary>
        protected virtual int GetTotalPacketSize(IParserResult<IObtarelPacketHeader> headerResult)
        {
            var idx = headerResult.NextOffset;
            //phasor setup.
            var header = headerResult.Value;
            //misc info.
            var frames = header.NumberOfFrames;
            if (_options.PacketIsAlways60FramesLong)
            {
                frames = 60;
            }
            var phasors = 4 + header.NumberOfPhasors * 4;
            return 2 + idx + (frames * phasors) + 2;
        }

        /// <summary>
        /// Pairs each listed native bit with a PacketStatus value and always ORs in status bit 0x8.
        /// </summary>
        public static PacketStatus GetErrorStatusFromNativeFlags(ushort flags)
        {
            return (PacketStatus)0x8 | flags.ToEnum(
                flags.To(0x0001, PacketStatus.SchmittWaveError),
                flags.To(0x0002, PacketStatus.CurrentOutOfRange),
                flags.To(0x0004, PacketStatus.NegativeTimeDrift),
                flags.To(0x0008, PacketStatus.IncompatibleFrequency),
                flags.To(0x0010, PacketStatus.PositiveTimeDrift),
                flags.To(0x0020, PacketStatus.TemperaturePdcThresholdExceeded)
                );
        }

    }
}
