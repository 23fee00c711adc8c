/*
 * Round-trips C37.118 configuration, data and command frames through FrameSerializer and its body
 * serializers. CreateConfig builds a one-cell configuration for PMU 7 with two phasors, one analog
 * and one 16-bit digital word. It adds the detailed CFG-3 fields only for the 2011 protocol
 * version. RoundTrip serializes a frame and parses it back against that configuration, and checks
 * that parsing succeeded, used every byte and kept the source id and timestamp. The tests then
 * compare the fields each frame type carries, including NaN markers in 16-bit fields, and check
 * that a corrupted checksum is refused.
 */
using System;
using System.Linq;
using Obtarel.Collections;
using Obtarel.MathExt;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;
using Obtarel.Pmu.C37_118.Serializers;
using Xunit;

namespace Obtarel.Pmu.C37_118.Tests
{
    public class FrameSerializerTests
    {
        /// <summary>
        /// A single fixed timestamp for every frame, so RoundTrip can compare the parsed time with
        /// the one sent.
        /// </summary>
        private static readonly Timestamp Time = new Timestamp(1600000000, 20000000);

        private static ConfigurationFrame CreateConfig(FrameType type, ProtocolVersion version)
        {
            // Source id 7 is used by the frames, by the cell and by each test. DataRate is 50
            // frames per second.
            var cfg = new ConfigurationFrame(new VersionedFrameType(type, version), 7, Time) { DataRate = 50 };
            var cell = new ConfigurationFrameCell
            {
                SourceId = 7,
                StationName = "SUBSTATION NORTH",
                GlobalPmuId = Guid.NewGuid(),
                PhasorDataFormat = ValueDataFormat.Float32, PhasorCoordinatesFormat = CoordinateFormat.Rectangular,
                AnalogsDataFormat = ValueDataFormat.Float32, FreqDataFormat = ValueDataFormat.Float32,
                NominalFrequency = GridFrequency.Hz50,
                ConfigurationChangeCounter = 3,
            };
            // Service class, window length, group delay and coordinates belong to the 2011
            // detailed configuration, so the 2005 configurations leave them unset.
            if (version == ProtocolVersion.V2_2011)
            {
                cell.ServiceClass = ServiceClass.Class_P;
                cell.TotalPhasorWindowLength = TimeSpan.FromMilliseconds(40);
                cell.TotalPhasorGroupDelay = TimeSpan.FromMilliseconds(20);
                cell.Coordinates = new GeoCoordinates { Latitude = 45.5m, Longitude = 16.25m, Elevation = 120m };
            }
            cell.PhasorChannels.Add(new PhasorChannelInfo { Name = "V1", Quantity = PhasorQuantityType.Voltage, Component = PhasorComponentType.PhaseA });
            cell.PhasorChannels.Add(new PhasorChannelInfo { Name = "I1", Quantity = PhasorQuantityType.Current, Component = PhasorComponentType.PhaseA });
            cell.AnalogChannels.Add(new AnalogChannelInfo { Name = "TEMPERATURE", Type = AnalogChannelType.Rms, ScalingFactor = 1 });
            // Sixteen channel names, D0 to D15, with every bit marked as used by the 0xFFFF mask.
            cell.DigitalChannels.Add(new DigitalChannelInfo(Enumerable.Range(0, 16).Select(i => "D" + i), 0xFFFF, 0));
            cfg.ConfigurationCells.Add(cell);
            return cfg;
        }

        private static T RoundTrip<T>(IFrameBodySerializer<T> bodySerializer, T frame, ConfigurationFrame cfg) where T : FrameBase
        {
            var serializer = new FrameSerializer<T>(bodySerializer);
            var bytes = serializer.Serialize(frame, cfg);
            // Parses with the same configuration used for writing. Data frames need it to know
            // field formats and channel counts.
            var result = serializer.Deserialize(bytes, cfg);
            Assert.Equal(ParserResultType.Success, result.Type);
            // NextOffset equal to the length shows the parser used the whole frame and left no
            // bytes over.
            Assert.Equal(bytes.Length, result.NextOffset);
            Assert.Equal(frame.SourceId, result.Value.SourceId);
            // Timestamps are compared as DateTime values, not as Timestamp objects.
            Assert.Equal(frame.Timestamp.ToDateTime(), result.Value.Timestamp.ToDateTime());
            return result.Value;
        }

        [Fact]
        public void ConfigurationFrame2SerializesAndParsesBack()
        {
            var cfg = CreateConfig(FrameType.CfgFrame2_TransmittedData, ProtocolVersion.V1_2005);
            var parsed = RoundTrip(new ConfigurationFrameSerializer(), cfg, cfg);

            Assert.True(parsed.ConfigurationSameAs(cfg));
            var cell = parsed.ConfigurationCells.Single();
            // TrimEnd drops any padding that the fixed-length name fields bring back.
            Assert.Equal(new[] { "V1", "I1" }, cell.PhasorChannels.Select(p => p.Name.TrimEnd()));
            Assert.Equal(PhasorQuantityType.Current, cell.PhasorChannels[1].Quantity);
            Assert.Equal(PhasorComponentType.PhaseA, cell.PhasorChannels[1].Component);
            Assert.Equal(AnalogChannelType.Rms, cell.AnalogChannels[0].Type);
            Assert.Equal("D15", cell.DigitalChannels[0].ChannelNames[15].TrimEnd());
            Assert.Equal(0xFFFF, cell.DigitalChannels[0].UsedChannelBits);
        }

        [Fact]
        public void ConfigurationFrame3SerializesAndParsesBack()
        {
            var cfg = CreateConfig(FrameType.CfgFrame3_TransmittedDataDetailed, ProtocolVersion.V2_2011);
            // Frame type 3 needs the detailed serializer, which also carries the global PMU id and
            // the coordinates.
            var parsed = RoundTrip(new ConfigurationDetailedFrameSerializer(), cfg, cfg);

            Assert.True(parsed.ConfigurationSameAs(cfg));
            var cell = parsed.ConfigurationCells.Single();
            var expected = cfg.ConfigurationCells[0];
            Assert.Equal(ServiceClass.Class_P, cell.ServiceClass);
            Assert.Equal(expected.GlobalPmuId, cell.GlobalPmuId);
            Assert.Equal(expected.Coordinates, cell.Coordinates);
            Assert.Equal(PhasorQuantityType.Current, cell.PhasorChannels[1].Quantity);
        }

        [Fact]
        public void DataFrameSerializesAndParsesBack()
        {
            var cfg = CreateConfig(FrameType.CfgFrame2_TransmittedData, ProtocolVersion.V1_2005);
            var cfgCell = cfg.ConfigurationCells[0];
            // Switches this copy of the configuration to 16-bit polar phasors. Magnitudes then go
            // through the per-channel scaling factors set next.
            cfgCell.PhasorDataFormat = ValueDataFormat.Int16; cfgCell.PhasorCoordinatesFormat = CoordinateFormat.Polar;
            cfgCell.PhasorChannels[0].ScalingFactor = 0.01m;
            cfgCell.PhasorChannels[1].ScalingFactor = 0.001m;
            var cell = new DataFrameCell
            {
                GeneralStatus = DataFrameGeneralStatus.PmuTriggerDetected,
                TriggerReason = DataFrameTriggerReason.TriggerFreqHighLow,
                SyncStatus = DataFrameSyncStatus.TimeSyncUnlockedOver100s,
                Freq = new Scalar("f", 50.25),
                DFreq = new Scalar("df", -0.5),
            };
            cell.Phasors.Add(Vector.CreateFromMagAngle(400, -0.5, "V1"));
            cell.Phasors.Add(Vector.CreateFromMagAngle(10, 2.5, "I1"));
            cell.Analogs.Add(new AnalogValue("TEMPERATURE", 21.5));
            cell.Digitals.Add(new DigitalField(0x00A5, null));

            var parsed = RoundTrip(new DataFrameSerializer(), new DataFrame(7, Time, new[] { cell }), cfg).DataCells.Single();

            Assert.Equal(cell.GeneralStatus, parsed.GeneralStatus);
            Assert.Equal(cell.TriggerReason, parsed.TriggerReason);
            Assert.Equal(cell.SyncStatus, parsed.SyncStatus);
            // Magnitude and angle of both phasors must come back within 6 decimals after passing
            // through the 16-bit fields.
            for (var i = 0; i < 2; i++)
            {
                Assert.Equal(cell.Phasors[i].Abs, parsed.Phasors[i].Abs, 6);
                Assert.Equal(cell.Phasors[i].Angle, parsed.Phasors[i].Angle, 6);
            }
            // Frequency and analog values stay in Float32. 50.25, −0.5 and 21.5 are exactly
            // representable in binary floating point, so they are compared exactly.
            Assert.Equal(50.25, parsed.Freq.Value);
            Assert.Equal(-0.5, parsed.DFreq.Value);
            Assert.Equal(21.5, parsed.Analogs.Single().Value);
            Assert.Equal(0x00A5, parsed.Digitals.Single().Value);
        }

        /// <summary>
        /// A missing (NaN) value goes into a 16-bit field as the absent marker 0x8000 and comes back
        /// as NaN.
        /// </summary>
        [Theory]
        [InlineData(CoordinateFormat.Rectangular)]
        [InlineData(CoordinateFormat.Polar)]
        public void MissingValuesInInt16FieldsParseBackAsNaN(CoordinateFormat coordinates)
        {
            var cfg = CreateConfig(FrameType.CfgFrame2_TransmittedData, ProtocolVersion.V1_2005);
            var cfgCell = cfg.ConfigurationCells[0];
            // Every value field is switched to 16 bits, so the NaN marker is tested for phasors,
            // frequency, frequency change and the analog.
            cfgCell.PhasorDataFormat = ValueDataFormat.Int16; cfgCell.PhasorCoordinatesFormat = coordinates;
            cfgCell.AnalogsDataFormat = ValueDataFormat.Int16; cfgCell.FreqDataFormat = ValueDataFormat.Int16;
            cfgCell.PhasorChannels[0].ScalingFactor = cfgCell.PhasorChannels[1].ScalingFactor = 0.01m;
            var cell = new DataFrameCell { Freq = new Scalar("f", double.NaN), DFreq = new Scalar("df", double.NaN) };
            cell.Phasors.Add(new Vector(double.NaN, double.NaN, "V1"));
            cell.Phasors.Add(new Vector(double.NaN, double.NaN, "I1"));
            cell.Analogs.Add(new AnalogValue("TEMPERATURE", double.NaN));
            cell.Digitals.Add(new DigitalField(0, null));

            var parsed = RoundTrip(new DataFrameSerializer(), new DataFrame(7, Time, new[] { cell }), cfg).DataCells.Single();

            // Both parts of each phasor must be NaN, in rectangular as well as in polar form.
            Assert.All(parsed.Phasors, p => Assert.True(double.IsNaN(p.Real) && double.IsNaN(p.Imag)));
            Assert.True(double.IsNaN(parsed.Freq.Value));
            Assert.True(double.IsNaN(parsed.DFreq.Value));
            Assert.True(double.IsNaN(parsed.Analogs.Single().Value));
        }

        [Fact]
        public void CommandFrameSerializesAndParsesBack()
        {
            var cfg = CreateConfig(FrameType.CfgFrame2_TransmittedData, ProtocolVersion.V1_2005);
            var command = new CommandFrame(7, Time, CommandType.SendConfigurationFrameType2);

            var parsed = RoundTrip(new CommandFrameSerializer(), command, cfg);

            Assert.Equal(CommandType.SendConfigurationFrameType2, parsed.CommandType);
            // A standard command type comes back with no custom code.
            Assert.Null(parsed.CustomTypeCode);
        }

        [Fact]
        public void FrameWithBadCrcIsRefused()
        {
            var cfg = CreateConfig(FrameType.CfgFrame2_TransmittedData, ProtocolVersion.V1_2005);
            var serializer = new FrameSerializer<CommandFrame>(new CommandFrameSerializer());
            var bytes = serializer.Serialize(new CommandFrame(7, Time, CommandType.EnableDataFrameTransmission), cfg).ToArray();
            // Flips the lowest bit of the final byte, which holds the frame's trailing CRC, so the
            // checksum no longer matches.
            bytes[bytes.Length - 1] ^= 0x01;

            // Parsing must report failure and not return a frame.
            Assert.False(serializer.Deserialize(bytes.AsIndexable(), cfg).IsSuccess);
        }
    }
}
