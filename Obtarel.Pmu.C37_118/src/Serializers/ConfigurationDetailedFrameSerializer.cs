/*
 * Reads and writes the detailed configuration frame by adding extra frame and per-cell fields to
 * the base configuration pipeline. The constructor splices paired append and parse steps into the
 * base step lists, so each added field is written and read at the same position. Strings switch to
 * a one-byte length prefix followed by UTF-8 text, and channel scaling blocks are replaced with
 * wider per-channel records. Absent coordinates travel as infinity, and window length and group
 * delay travel as whole microseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{
    /// <summary>
    /// Serializes and deserializes a detailed configuration frame (CFG-3) as defined in IEEE C37.118.2 (2011)
    /// </summary>
    public class ConfigurationDetailedFrameSerializer : ConfigurationFrameSerializer
    {
        /// <summary>
        /// Component codes occupy the low three bits of a phasor's type byte; codes 3 and 7 have no
        /// entry.
        /// </summary>
        private readonly List<FMap<PhasorComponentType>> _componentTypeMappings
            = new List<FMap<PhasorComponentType>>
            {
                FMap.Create(0, PhasorComponentType.ZeroSequence),
                FMap.Create(1, PhasorComponentType.PositiveSequence),
                FMap.Create(2, PhasorComponentType.NegativeSequence),

                FMap.Create(4, PhasorComponentType.PhaseA),
                FMap.Create(5, PhasorComponentType.PhaseB),
                FMap.Create(6, PhasorComponentType.PhaseC)
            };

        /// <summary>
        /// The serialization and deserialization lists receive matching insertions at matching
        /// anchors; changing one side without the other shifts every later field.
        /// </summary>
        public ConfigurationDetailedFrameSerializer(SerializationOptions options = null) : base(options)
        {
            DeserializationSteps.InsertBefore(ParseTimebase, ParseContinuationIndex);
            CellDeserializationSteps.InsertAfter(ParseCellId, ParseCellGUID);
            // The three steps are given in the order they follow the channel scalings:
            // coordinates, then service class, then window and group delay.
            CellDeserializationSteps.InsertAfter(ParseChannelScalings, ParseGeoCoordinates, ParseServiceClass, ParseWindowAndGroupDelay);

            SerializationSteps.InsertBefore(AppendTimebase, AppendContinuationIndex);
            CellSerializationSteps.InsertAfter(AppendCellId, AppendCellGUID);
            CellSerializationSteps.InsertAfter(AppendChannelScalings, AppendGeoCoordinates, AppendServiceClass, AppendWindowAndGroupDelay);
        }

        public override bool CanSerialize(VersionedFrameType type)
        {
            return type.Type == FrameType.CfgFrame3_TransmittedDataDetailed && type.Version == ProtocolVersion.V2_2011;
        }

        /// <summary>
        /// Writes a length byte followed by UTF-8 bytes, so "abc" becomes 0x03 'a' 'b' 'c'.
        /// </summary>
        protected override void AppendString(string value, List<byte> output)
        {
            if (value.Length > 255)
                value = value.Substring(0, 255);

            var encodedValue = Encoding.UTF8.GetBytes(value);
            // Cutting the string to 255 characters is not enough on its own, because one character
            // can encode to several bytes. The byte count is therefore capped again, so that it
            // fits the length byte and matches what is written.
            var encodedLength = Math.Min(encodedValue.Length, 255);

            output.Add((byte)encodedLength);
            output.AddRange(encodedValue.Take(encodedLength));
        }

        /// <summary>
        /// Writes the 16 bytes from Guid.ToByteArray; ParseCellGUID passes them back to the Guid
        /// byte-array constructor, which reads the same layout.
        /// </summary>
        private void AppendCellGUID(List<byte> output, ConfigurationFrameCell cfgCell)
        {
            output.AddRange(cfgCell.GlobalPmuId.ToByteArray());
        }

        private void AppendContinuationIndex(List<byte> output, ConfigurationFrame cfgFrame)
        {
            BigEndian.AppendBytes((ushort)cfgFrame.Continuation.Index, output);
        }

        protected virtual List<FMap<PhasorComponentType>> ComponentTypeMappings
        {
            get
            {
                return _componentTypeMappings;
            }
        }

        protected virtual int ComponentTypeMappingsMask => 0x07;


        /// <summary>
        /// Each phasor channel takes 12 bytes: 2 bytes of modification flags, a type byte, a zero
        /// reserved byte, then the scaling factor and angle correction as big-endian floats.
        /// </summary>
        protected override void AppendPhasorScaling(ConfigurationFrameCell cfgCell, List<byte> data)
        {
            foreach (var phasorInfo in cfgCell.PhasorChannels)
            {
                BigEndian.AppendBytes((ushort)phasorInfo.ModificationFlags, data);

                // Bit 3 marks a current phasor and the low three bits hold the component, so a
                // current on phase B gives 0x08 | 5 = 0x0D.
                BigEndian.AppendBytes(
                    (byte)(
                        ((phasorInfo.Quantity == PhasorQuantityType.Current) ? 0x08 : 0)
                        | (phasorInfo.Component.MapSingleExact(ComponentTypeMappings) & ComponentTypeMappingsMask)),
                    data);

                BigEndian.AppendBytes((byte)0, data);

                BigEndian.AppendBytes((float)phasorInfo.ScalingFactor, data);

                BigEndian.AppendBytes((float)phasorInfo.AngleCorrectionRad, data);
            }
        }

        /// <summary>
        /// Each analog channel takes 8 bytes: the scaling factor, then the DC offset, both as
        /// floats.
        /// </summary>
        protected override void AppendAnalogScaling(ConfigurationFrameCell cfgCell, List<byte> data)
        {
            foreach (var analogInfo in cfgCell.AnalogChannels)
            {
                BigEndian.AppendBytes((float)analogInfo.ScalingFactor, data);
                BigEndian.AppendBytes((float)analogInfo.DcOffset, data);
            }
        }

        private void AppendGeoCoordinates(List<byte> output, ConfigurationFrameCell cfgCell)
        {
            BigEndian.AppendBytes(ConvertToFloatOrInfinity(cfgCell.Coordinates.Latitude), output);
            BigEndian.AppendBytes(ConvertToFloatOrInfinity(cfgCell.Coordinates.Longitude), output);
            BigEndian.AppendBytes(ConvertToFloatOrInfinity(cfgCell.Coordinates.Elevation), output);
        }

        /// <summary>
        /// Null coordinates become positive infinity; ParseFromFloatOrInfinity turns any infinity
        /// or NaN back into null.
        /// </summary>
        private float ConvertToFloatOrInfinity(decimal? value)
        {
            if (value.HasValue)
                return (float)value.Value;

            return float.PositiveInfinity;
        }

        /// <summary>
        /// Only Class_P writes 'P'; every other service class is written as 'M'.
        /// </summary>
        private void AppendServiceClass(List<byte> output, ConfigurationFrameCell cfgCell)
        {
            if (cfgCell.ServiceClass == ServiceClass.Class_P)
            {
                output.Add((byte)'P');
                return;
            }

            output.Add((byte)'M');
        }

        private void AppendWindowAndGroupDelay(List<byte> output, ConfigurationFrameCell cfgCell)
        {
            // TotalMilliseconds times 1e3 gives microseconds, so a 20.0005 ms window becomes
            // 20000.5 and is rounded to 20001.
            BigEndian.AppendBytes(LimitAndConvertToUInt32(cfgCell.TotalPhasorWindowLength.TotalMilliseconds * 1e3), output);
            BigEndian.AppendBytes(LimitAndConvertToUInt32(cfgCell.TotalPhasorGroupDelay.TotalMilliseconds * 1e3), output);
        }

        /// <summary>
        /// Rounds half away from zero, then bounds the result with LimitTo between UInt32.MinValue
        /// and UInt32.MaxValue before the cast.
        /// </summary>
        private UInt32 LimitAndConvertToUInt32(double value)
        {
            value = Math.Round(value, 0, MidpointRounding.AwayFromZero);
            value = value.LimitTo(UInt32.MinValue, UInt32.MaxValue);
            return (UInt32)value;
        }

        /// <summary>
        /// Reads the length byte, then that many bytes as UTF-8. It reports the length plus one as
        /// consumed, so an empty string consumes only its length byte.
        /// </summary>
        protected override ParserResultLite<string> ParseString(IIndexable<byte> data)
        {
            byte encodedLength = data[0];
            byte[] encodedValue = data.Offset(1, encodedLength).ToArray();

            return ParserResultLite.Success(Encoding.UTF8.GetString(encodedValue, 0, encodedLength), encodedLength + 1);
        }

        /// <summary>
        /// Mirrors AppendPhasorScaling, advancing idx by 12 bytes per phasor channel in the cell's
        /// existing channel order.
        /// </summary>
        protected override void ParsePhasorScalings(IIndexable<byte> data, ConfigurationFrameCell cfgCell, ref int idx)
        {
            foreach (var phasorInfo in cfgCell.PhasorChannels)
            {
                var modificationFlags = (PhasorDataModification)BigEndian.ToUInt16(data, idx);
                idx += 2;
                phasorInfo.ModificationFlags = modificationFlags;

                byte channelType = data[idx];
                idx += 1;

                // Any type byte with bit 3 set is a current phasor; bits 4 to 7 affect neither the
                // quantity nor the component.
                bool isCurrentPhasor = (channelType & 0x08) == 0x08;

                PhasorComponentType componentType = (channelType & ComponentTypeMappingsMask).MapSingleExact(ComponentTypeMappings);

                phasorInfo.Quantity = isCurrentPhasor ? PhasorQuantityType.Current : PhasorQuantityType.Voltage;
                phasorInfo.Component = componentType;
                idx += 1; // Skip 'reserved' byte

                phasorInfo.ScalingFactor = (decimal)BigEndian.ToSingle(data, idx);
                idx += 4;

                phasorInfo.AngleCorrectionRad = (decimal)BigEndian.ToSingle(data, idx);
                idx += 4;
            }
        }

        /// <summary>
        /// Reads the 8-byte analog records written by AppendAnalogScaling, in channel order.
        /// </summary>
        protected override void ParseAnalogScalings(IIndexable<byte> data, ConfigurationFrameCell cfgCell, ref int idx)
        {
            foreach (var analogInfo in cfgCell.AnalogChannels)
            {
                analogInfo.ScalingFactor = (decimal)BigEndian.ToSingle(data, idx);
                idx += 4;

                analogInfo.DcOffset = (decimal)BigEndian.ToSingle(data, idx);
                idx += 4;
            }
        }

        protected ParserResultLite<ConfigurationFrameCell> ParseCellGUID(IIndexable<byte> input, ConfigurationFrameCell cfgCell)
        {
            var guidBuffer = input.Take(16).ToArray();
            cfgCell.GlobalPmuId = new Guid(guidBuffer);

            return ParserResultLite.Success(cfgCell, 16);
        }

        /// <summary>
        /// Reads the 2-byte word written by AppendContinuationIndex and leaves its meaning to
        /// FrameContinuationInfo.From.
        /// </summary>
        protected ParserResultLite<ConfigurationFrame> ParseContinuationIndex(IIndexable<byte> input, ConfigurationFrame cfgFrame, ConfigurationFrameDeserializationContext ctx)
        {
            ushort continuationFlags = BigEndian.ToUInt16(input, 0);

            cfgFrame.Continuation = FrameContinuationInfo.From(continuationFlags);

            return ParserResultLite.Success(cfgFrame, 2);
        }

        /// <summary>
        /// Consumes 12 bytes: latitude, longitude and elevation as floats.
        /// </summary>
        private ParserResultLite<ConfigurationFrameCell> ParseGeoCoordinates(IIndexable<byte> input, ConfigurationFrameCell cfgCell)
        {
            int idx = 0;

            cfgCell.Coordinates.Latitude = ParseFromFloatOrInfinity(input, idx);
            idx += 4;

            cfgCell.Coordinates.Longitude = ParseFromFloatOrInfinity(input, idx);
            idx += 4;

            cfgCell.Coordinates.Elevation = ParseFromFloatOrInfinity(input, idx);
            idx += 4;

            return ParserResultLite.Success(cfgCell, idx);
        }

        private decimal? ParseFromFloatOrInfinity(IIndexable<byte> input, int idx)
        {
            float value = BigEndian.ToSingle(input, idx);

            if (float.IsNaN(value) || float.IsInfinity(value))
                return null;

            return (decimal)value;
        }

        /// <summary>
        /// Only the byte 'P' gives Class_P; any other byte, not just 'M', is read as Class_M.
        /// </summary>
        private ParserResultLite<ConfigurationFrameCell> ParseServiceClass(IIndexable<byte> input, ConfigurationFrameCell cfgCell)
        {
            cfgCell.ServiceClass = input[0] == (byte)'P' ? ServiceClass.Class_P : ServiceClass.Class_M;
            return ParserResultLite.Success(cfgCell, 1);
        }

        private ParserResultLite<ConfigurationFrameCell> ParseWindowAndGroupDelay(IIndexable<byte> input, ConfigurationFrameCell cfgCell)
        {
            int idx = 0;

            // Converts the stored microseconds back to milliseconds, so 20001 becomes 20.001 ms.
            cfgCell.TotalPhasorWindowLength = TimeSpan.FromMilliseconds(BigEndian.ToUInt32(input, idx) / 1e3);
            idx += 4;

            cfgCell.TotalPhasorGroupDelay = TimeSpan.FromMilliseconds(BigEndian.ToUInt32(input, idx) / 1e3);
            idx += 4;

            return ParserResultLite.Success(cfgCell, idx);
        }
    }
}
