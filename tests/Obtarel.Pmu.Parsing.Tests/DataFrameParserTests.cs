/*
 * Checks data frame parsing. CreatePacket builds a checksummed version 2 packet from fixed
 * phasors, frequency deviations and header words. The tests parse it through
 * DataFrameCollectionParserFactory for several firmware builds, or through the D2 parser directly.
 * They check the timestamp, phasor scaling and phase order, and the conversion to a
 * MeasurementPacket. They also check the waveform sample count in the quality word, refusal on a
 * bad CRC and the mapping of system frame flags to PacketStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using Xunit;

namespace Obtarel.Pmu.Parsing.Tests
{
    public class DataFrameParserTests
    {
        private const ushort PmuId = 7;
        private const uint Counter = 1000;
        /// <summary>
        /// 1600000000 s after the epoch is 2020-09-13 12:26:40 UTC, the time the parse test
        /// expects.
        /// </summary>
        private const uint UnixTime = 1600000000;
        /// <summary>
        /// Each row is one frame of four phasors as real and imaginary pairs; frame 0 starts with
        /// 23000, then -100.
        /// </summary>
        private static readonly short[][] Phasors = { new short[] { 23000, -100, 0, 23010, -23020, 5, 12, 0 }, new short[] { 22990, -90, 3, 23000, -23010, 8, 10, 1 } };
        /// <summary>
        /// Per-frame frequency deviations: 250 gives 50.25 Hz and -30 gives 49.97 Hz.
        /// </summary>
        private static readonly short[] FreqDeviations = { 250, -30 };

        /// <summary>
        /// A version 2 data packet of two frames with four voltage phasors (V1, V2, V3, Vn), 50 Hz,
        /// voltage scaling 1 * 10^0 / 100, little-endian, CRC-CCITT at the end. A D2 packet (cookie
        /// CC 03) adds a digital word and a scaling word to each frame.
        /// </summary>
        private static byte[] CreatePacket(ushort headerFlags = 0, ushort frameFlags = 0, byte cookie = 0x01, uint quality = 0)
        {
            var data = new List<byte> { 0xCC, cookie };
            LittleEndian.AppendBytes(PmuId, data);
            // With no extra flags the word is 0x0702; a system frame flag of 0x8000 makes it
            // 0x8702.
            LittleEndian.AppendBytes((ushort)(headerFlags | 0x0700 | Phasors.Length), data);
            LittleEndian.AppendBytes(Counter, data);
            // Zero by default; the waveform test puts a sample count in its high half.
            LittleEndian.AppendBytes(quality, data);
            LittleEndian.AppendBytes(UnixTime, data);
            LittleEndian.AppendBytes((ushort)4, data);
            data.AddRange(new byte[] { 1, 0, 0, 0, 1, 0, 0, 0 });
            data.AddRange(new byte[] { 0x10, 0x00, 0x00, 0x30, 0x02, 0x00, 0x00, 0x00 });
            for (var f = 0; f < Phasors.Length; f++)
            {
                // The flag word of each frame; the system frame tests put their status bits here.
                LittleEndian.AppendBytes(frameFlags, data);
                foreach (var value in Phasors[f])
                    LittleEndian.AppendBytes(value, data);
                LittleEndian.AppendBytes(FreqDeviations[f], data);
                // Each D2 frame is 6 zero bytes longer.
                if (cookie == 0x03)
                    data.AddRange(new byte[6]);
            }
            var bytes = data.ToArray();
            // The CRC covers all preceding bytes and is appended little-endian.
            LittleEndian.AppendBytes(CrcCCITT.Calculate(bytes, 0, bytes.Length), data);
            return data.ToArray();
        }

        private static IRawPacket Parse(int fw, ushort headerFlags = 0, ushort frameFlags = 0)
        {
            var bytes = CreatePacket(headerFlags, frameFlags);
            // The firmware build is supplied as a callback, and the factory picks the parser for
            // it.
            var result = DataFrameCollectionParserFactory.Create(() => fw, new ParserHeaderOptions()).Parse(bytes.AsIndexable());
            Assert.Equal(ParserResultType.Success, result.Type);
            // NextOffset equal to the length shows that the whole packet, CRC included, was
            // consumed.
            Assert.Equal(bytes.Length, result.NextOffset);
            return result.Value;
        }

        [Theory]
        [InlineData(300)]
        [InlineData(387)]
        [InlineData(627)]
        [InlineData(695)]
        public void DataFrameOfEachFirmwareParsesIntoPhasorsAndTimestamp(int fw)
        {
            var packet = Parse(fw);

            Assert.Equal(PmuId, packet.PmuId);
            Assert.Equal(Counter, (uint)packet.Timestamp.MessageCounter);
            // The header time 1600000000 expressed as .NET ticks.
            Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40, DateTimeKind.Utc).Ticks, packet.Timestamp.ReportedTicks);
            Assert.Equal(2, packet.DataFrames.Length);
            for (var f = 0; f < Phasors.Length; f++)
            {
                var frame = packet.DataFrames[f];
                // Frames are half a second apart, so frame 1 is at 5,000,000 ticks.
                Assert.Equal(f * TimeSpan.TicksPerSecond / 2, frame.TicksOffset);
                // Vn comes out as phase 0, after the three phases.
                Assert.Equal(new byte[] { 1, 2, 3, 0 }, frame.Vectors.Select(v => v.PhaseNumber));
                Assert.All(frame.Vectors, v => Assert.Equal(QuantityType.Voltage, v.Quantity));
                // Even positions are real parts, scaled by 0.01, so 23000 reads as 230.0.
                Assert.Equal(Phasors[f].Where((v, i) => i % 2 == 0).Select(v => (float)(v * 0.01)), frame.Vectors.Select(v => v.Real));
                Assert.Equal(Phasors[f].Where((v, i) => i % 2 == 1).Select(v => (float)(v * 0.01)), frame.Vectors.Select(v => v.Imag));
                // For frame 0 this is 50 + 250 / 1000 = 50.25, compared to six decimal places.
                Assert.Equal(50 + FreqDeviations[f] / 1000.0, frame.Scalars.Single().Value, 6);
            }
        }

        [Fact]
        public void MeasurementPacketCreatorKeepsParsedValues()
        {
            var packet = Parse(695);

            var measurement = MeasurementPacketCreator.Convert(packet);

            Assert.Equal(PmuId, measurement.PmuId);
            Assert.Equal(Counter, measurement.MessageCounter);
            Assert.Equal(packet.Timestamp.ReportedTicks, measurement.ReportedTicks);
            Assert.Equal(packet.DataFrames.Length, measurement.Measurements.Count);
            for (var f = 0; f < packet.DataFrames.Length; f++)
            {
                var frame = packet.DataFrames[f];
                var stored = measurement.Measurements[f];
                // Stored frames carry absolute ticks: the packet time plus the frame offset.
                Assert.Equal(packet.Timestamp.ReportedTicks + frame.TicksOffset, stored.ReportedTicks);
                // Stored voltages come back sorted by phase number, with Vn (0) first, so the
                // parsed order 1, 2, 3, 0 is sorted before comparing.
                Assert.Equal(frame.Vectors.OrderBy(v => v.PhaseNumber), stored.GetVectors(QuantityType.Voltage));
                // The frequency is kept as a float.
                Assert.Equal((float)frame.Scalars.Single().Value, stored.Freq);
            }
        }

        [Fact]
        public void D2PacketOfFourPhasorsParses()
        {
            var bytes = CreatePacket(cookie: 0x03);

            // The D2 parser is called directly, with no firmware callback.
            var result = new DataFrameV4CollectionParser().Parse(bytes.AsIndexable());

            Assert.Equal(ParserResultType.Success, result.Type);
            Assert.Equal(bytes.Length, result.NextOffset);
        }

        /// <summary>
        /// From firmware 695 the header's quality word holds the frame count in its low half and the
        /// waveform sample count in its high half.
        /// </summary>
        [Fact]
        public void WaveformSampleCountComesFromHighHalfOfQualityWord()
        {
            // The quality word is 0x01000002: 256 waveform samples in the high half and 2 frames
            // in the low half.
            var bytes = CreatePacket(quality: (256u << 16) | 2);
            var options = new ParserHeaderOptions { DeviceSupportsWaveforms = true };

            var packet = DataFrameCollectionParserFactory.Create(() => 695, options).Parse(bytes.AsIndexable()).Value;

            Assert.Equal(256, packet.Timestamp.NumberOfWaveformSamples);
        }

        [Fact]
        public void PacketWithBadCrcIsRefused()
        {
            var bytes = CreatePacket();
            // Flipping the last byte changes the CRC's high byte, so the CRC no longer matches the
            // body.
            bytes[bytes.Length - 1] ^= 0xFF;

            var result = DataFrameCollectionParserFactory.Create(() => 695, new ParserHeaderOptions()).Parse(bytes.AsIndexable());

            Assert.Equal(ParserResultType.CrcMismatch, result.Type);
        }

        /// <summary>
        /// A system frame (header bit 0x8000) carries its status in the first frame's flag word:
        /// before firmware 627 the low nibble is an event number, from 627 on each bit maps to a
        /// device status. Header bit 0x4000 marks a frame read from the SD card.
        /// </summary>
        [Theory]
        [InlineData(300, 0x8000, 0x0001, PacketStatus.SysFrameDevicePoweredOn)]
        [InlineData(300, 0x8000, 0x0000, PacketStatus.InfrastructureError)]
        [InlineData(627, 0xC000, 0x1005, PacketStatus.PowerSupplyWarning | PacketStatus.HardwareError | PacketStatus.WaveformSoftwareTrigger | PacketStatus.FrameReceivedFromSdCard)]
        public void SystemFrameStatusReachesMeasurementPacket(int fw, int headerFlags, int frameFlags, PacketStatus expected)
        {
            // At firmware 300, frame flags 0x0001 and 0x0000 give two different statuses. At 627,
            // header 0xC000 is the system bit plus the SD bit, and the three bits set in 0x1005
            // give three statuses besides the SD one.
            var packet = Parse(fw, (ushort)headerFlags, (ushort)frameFlags);

            Assert.Equal(expected, packet.Status);
            // Conversion keeps the status unchanged.
            Assert.Equal(expected, MeasurementPacketCreator.Convert(packet).Status);
        }
    }
}
