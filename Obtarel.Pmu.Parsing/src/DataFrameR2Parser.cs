/*
 * Decodes one fixed-layout little-endian data packet carrying 1 to 60 measurement frames. A
 * 36-byte header holds the device id, frame count, GPS status, flags, two timestamp words, a
 * configuration counter and status words. The header is followed by 74-byte frames of eight float
 * phasor pairs, frequency, rate of change and a 16-bit digital word. The phasor setup is cached on
 * the instance across calls and rebuilt only when the configuration counter changes. Invalid or
 * missing float readings are zeroed or replaced and flagged in each frame's extended info.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Obtarel.Pmu.Parsing.ObtarelPacketStructs;
using log4net;

namespace Obtarel.Pmu.Parsing
{
    /// <summary>
    /// A parser for <see cref="RawPacket" />
    /// </summary>
    [CLSCompliant(false)]
    public class DataFrameR2Parser : IParser<IRawPacket>
    {
        private static readonly ILog Log = Logger.Get<DataFrameR2Parser>();
        private PhasorSetup _phasorSetup;

        public IParserResult<IRawPacket> Parse(IIndexable<byte> source)
        {
            // A packet with one frame is exactly 110 bytes, so anything shorter cannot hold a
            // valid frame.
            if (source.Length < 110 || source.Length > 0x1184)
                return ParserResult<IRawPacket>.UnsupportedData;

            if (source[0] != 0xFE || source[1] != 0x01)
                return ParserResult<IRawPacket>.UnsupportedData;

            var idx = 2;
            var pmuId = Endian.Little.ToUInt16(source, idx); idx += sizeof(ushort);
            if (pmuId < 1)
                return new ParserResult<IRawPacket>(ParserResultType.NotSupported, $"Invalid PMU ID: {pmuId}");

            var numberOfFrames = source[idx++];
            if (numberOfFrames < 1 || numberOfFrames > 60)
                return new ParserResult<IRawPacket>(ParserResultType.NotSupported, $"Invalid number of frames: {numberOfFrames}");

            // The header is 0x24 = 36 bytes and each frame is 0x4A = 74 bytes (8 vectors × 8 +
            // frequency 4 + dF/dt 4 + digitals 2). One frame gives 110 bytes and 60 frames give
            // 4476 bytes.
            int expectedLength = 0x24 + numberOfFrames * 0x4A;
            var actualLength = source.Length;
            if (source.Length != expectedLength)
                return new ParserResult<IRawPacket>(ParserResultType.NotSupported, $"Invalid frame length for {numberOfFrames} fps, expected {expectedLength} but got {actualLength}");

            var gpsStatus = (GpsStatus) source[idx++];
            var flags = Endian.Little.ToUInt16(source, idx); idx += sizeof(ushort);
            int gridFrequency;
            // Bit 0 of flags selects the nominal frequency: clear gives 50 Hz, set gives 60 Hz.
            // Bit 1 marks the packet as local.
            if ((flags & 0x1) != 1)
                gridFrequency = MagicConstants.GridFrequency50hz;
            else
                gridFrequency = MagicConstants.GridFrequency60hz;
            var isLocal = (flags & 0x2) == 2;
            
            var timestampLarge = Endian.Little.ToUInt32(source, idx); idx += sizeof(uint);
            var timestampSmall = Endian.Little.ToUInt32(source, idx); idx += sizeof(uint);
            var cfgChangeCounter = Endian.Little.ToUInt16(source, idx); idx += sizeof(ushort);

            var packetStatus = isLocal
                ? PacketStatus.IsLocal
                : PacketStatus.None;

            // The setup object is shared by all packets that this instance parses with the same
            // counter. A changed counter replaces it, so earlier packets keep the old object.
            if (_phasorSetup == null || _phasorSetup.ConfigChangeCounter != cfgChangeCounter)
                _phasorSetup = CreatePhasorSetup(cfgChangeCounter);

            var vp = Endian.Little.ToUInt16(source, idx); idx += sizeof(ushort);
            var vpSts = Endian.Little.ToUInt32(source, idx); idx += sizeof(uint);
            var vmp = Endian.Little.ToUInt16(source, idx); idx += sizeof(ushort);
            var vmSts = Endian.Little.ToUInt16(source, idx); idx += sizeof(ushort);
            var evntExt = Endian.Little.ToUInt16(source, idx); idx += sizeof(ushort);

            // For devices 200 and 201 the word read as vmSts actually carries events. It is moved
            // into evntExt and zeroed so it adds nothing to NativeFlags.
            if (MagicConstants.Hardkodirano("PMU#200/201 ima evente na mjestu baterije"))
            {
                if (pmuId == 200 || pmuId == 201)
                {
                    evntExt = vmSts;
                    vmSts = 0;
                }
            }

            // Skips six header bytes, which brings idx to 36, the 0x24 header size that the length
            // check assumes.
            idx += sizeof(ushort);
            idx += sizeof(uint);


            // vpSts fills the high 32 bits and the 16-bit vmp the low bits. For example, vpSts = 1
            // and vmp = 2 give 0x100000002.
            var tsTag = (((ulong) vpSts) << 32) | vmp;

            var ts = new Timestamp(
                    timestampLarge,
                    UnixTimeTag.UnixTimeToDateTimeUTC(timestampSmall, 0).Ticks,
                    (long)tsTag, gpsStatus);

            var frameList = new List<IRawFrame>(numberOfFrames);
            for (var i = 0; i < numberOfFrames; i++)
            {
                // TicksOffset spreads the frames evenly over one second. With 50 frames, frame i
                // sits at i × 200000 ticks, which is 20 ms apart.
                var frame = new RawFrame
                {
                    PmuId = pmuId,
                    ConfigFrame = ConfigFrame.Empty,
                    TicksOffset = (int)(i * TimeSpan.TicksPerSecond / numberOfFrames),
                    GridFrequency = gridFrequency
                };

                // Vectors are read as real then imaginary floats, voltages for phases 1, 2, 3, 0
                // and then currents in the same order. Later code relies on this fixed order of
                // eight positions.
                frame.Vectors.Add(ParseVector(source, QuantityType.U, 1, ref idx));
                frame.Vectors.Add(ParseVector(source, QuantityType.U, 2, ref idx));
                frame.Vectors.Add(ParseVector(source, QuantityType.U, 3, ref idx));
                frame.Vectors.Add(ParseVector(source, QuantityType.U, 0, ref idx));
                frame.Vectors.Add(ParseVector(source, QuantityType.I, 1, ref idx));
                frame.Vectors.Add(ParseVector(source, QuantityType.I, 2, ref idx));
                frame.Vectors.Add(ParseVector(source, QuantityType.I, 3, ref idx));
                frame.Vectors.Add(ParseVector(source, QuantityType.I, 0, ref idx));

                var frf = ParseScalar(source, QuantityType.Frequency, ref idx);
                // Flags restart for every frame, beginning with Unsynced when the GPS status is
                // not reliable.
                var extendedInfo = !gpsStatus.IsReliable()
                    ? (long) ExtendedPhasorInfoBits.Unsynced
                    : 0;

                for (var v = 0; v < frame.Vectors.Count; v++)
                {
                    var vector = frame.Vectors[v];
                    // Any non-finite amplitude zeroes that vector and raises one shared
                    // MissingMeasurement flag. The flag does not record which vector failed.
                    if (vector.Amplitude.IsNaNOrInfinite())
                    {
                        extendedInfo |= (long)ExtendedPhasorInfoBits.MissingMeasurement;
                        frame.Vectors[v] = new VectorValue(vector.Quantity, vector.PhaseNumber, 0f, 0f);
                    }
                }
                // A missing frequency is replaced by the nominal 50 or 60 Hz chosen from the flags
                // and is flagged as MissingFrequency.
                if (frf.Value.IsNaNOrInfinite())
                {
                    extendedInfo |= (long)ExtendedPhasorInfoBits.MissingFrequency;
                    frf = new ScalarValue(QuantityType.Frequency, 0, gridFrequency);
                }

                frame.Scalars.Add(frf);

                var dfo = ParseScalar(source, QuantityType.DfDt, ref idx);

                if (dfo.Value.IsNaNOrInfinite())
                {
                    dfo = new ScalarValue(QuantityType.DfDt, 0, 0);
                }


                // Since & binds tighter than |, this is ((vmSts & 0x7FFF) << 16) | (vp & 0xFFFF).
                // For example, vmSts 0x8001 and vp 0x0003 give 0x00010003. Every frame in the
                // packet gets the same value.
                frame.NativeFlags = ((vmSts & 0x7FFF) << 16) | 0xFFFF & vp;
                frame.ExtendedInfo = ExtendedPhasorInfo.FromExtendedFlags(extendedInfo);

                // The digital word is little-endian: an LSB of 0x34 followed by an MSB of 0x12
                // gives 0x1234.
                var digitalLsb = source[idx++];
                var digitalMsb = source[idx++];
                frame.Digitals.Add(new DigitalChannel64x((digitalMsb<<8) | digitalLsb));

                frameList.Add(frame);
            }

            // Because the length was already checked exactly, a mismatch here only logs a warning;
            // the packet is still returned.
            if (source.Length != idx)
            {
                Log.Warn($"Parsed {idx}, but frame body length was {source.Length}");
            }

            var localTriggerFlags = (LocalTriggerType) evntExt;
            return ParserResult.Success(
                new RawPacket(pmuId, ts, packetStatus, localTriggerFlags, _phasorSetup, gridFrequency, frameList.AsIndexable()),
                source.Length);
        }

        private PhasorSetup CreatePhasorSetup(ushort cfgChangeCounter)
        {
            return new PhasorSetup()
            {
                DeviceType = PmuProperties.PMU,
                ConfigChangeCounter = cfgChangeCounter,
                CurrentsIncluded = true,
                NeutralsIncluded = true,
                VoltagesIncluded = true,
                VoltageSetup = {ConversionFactor = 1d},
                CurrentSetup = { ConversionFactor = 1d }
            };
        }

        private static VectorValue ParseVector(IIndexable<byte> source, QuantityType q, byte phaseNo, ref int offset)
        {
            var re = Endian.Little.ToSingle(source, offset); offset += sizeof (float);
            var im = Endian.Little.ToSingle(source, offset); offset += sizeof (float);

            return new VectorValue(q, phaseNo, re, im);
        }

        private static ScalarValue ParseScalar(IIndexable<byte> source, QuantityType q, ref int offset)
        {
            var value = Endian.Little.ToSingle(source, offset); offset += sizeof(float);
            return new ScalarValue(q, 0, value);
        }
    }

}
