/*
 * Converts the body of a command frame to and from bytes. The body is a 16-bit big-endian command
 * word followed by any extended data. Serialization writes either the mapped command type or a raw
 * custom code. Deserialization rebuilds the frame from those bytes plus the PMU id and timestamp
 * held in the context.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{

    public class CommandFrameSerializer : IFrameBodySerializer<CommandFrame>
    {
        /// <summary>
        /// Pairs each command type with its numeric code for both directions; codes 0 and 7 have no
        /// entry.
        /// </summary>
        private readonly List<FMap<CommandType>> _commandTypeFlagMapping
            = new List<FMap<CommandType>>
            {
                FMap.Create(1, CommandType.DisableDataFrameTransmission),
                FMap.Create(2, CommandType.EnableDataFrameTransmission),
                FMap.Create(3, CommandType.SendHeaderFrame),
                FMap.Create(4, CommandType.SendConfigurationFrameType1),
                FMap.Create(5, CommandType.SendConfigurationFrameType2),
                FMap.Create(6, CommandType.SendConfigurationFrameType3),
                FMap.Create(8, CommandType.CommandContainsExtendedFrame),
            };

        protected virtual List<FMap<CommandType>> CommandTypeFlagMapping
        {
            get
            {
                return _commandTypeFlagMapping;
            }
        }

        /// <summary>
        /// Derived serializers can narrow the bits kept from a mapped code; with 0xff, codes 1 to 8
        /// pass through unchanged.
        /// </summary>
        protected virtual int CommandTypeFlagsMask => 0xff;

        public void SerializeFrameBody(List<byte> data, CommandFrame instance, FrameSerializerContext ctx)
        {
            // A custom code, when set, replaces the mapped command type entirely in the written
            // word.
            if (!instance.CustomTypeCode.HasValue)
            {
                BigEndian.AppendBytes(
                    (ushort)(instance.CommandType.MapSingleExact(CommandTypeFlagMapping) & CommandTypeFlagsMask),
                    data);
            }
            else
            {
                BigEndian.AppendBytes(instance.CustomTypeCode.Value, data);
            }

            if (instance.ExtendedData.Length > 0)
            {
                data.AddRange(instance.ExtendedData);
            }
        }

        public ParserResultLite<CommandFrame> DeserializeFrameBody(IIndexable<byte> data, FrameSerializerContext ctx)
        {
            var flags = BigEndian.ToUInt16(data, 0);
            // Any bit above the low nibble marks the whole word as a custom code: 0x0102 keeps
            // customTypeCode 0x0102, while 0x0005 gives null.
            var customTypeCode = (flags & 0xfff0) == 0 ?  (ushort?)null : flags;
            // The command type still comes from the low nibble, so 0x0102 also yields
            // EnableDataFrameTransmission.
            var commandType = (flags & 0x000F & CommandTypeFlagsMask).MapSingleExact(CommandTypeFlagMapping);

            // Everything after the 2-byte command word is extended data, and the result reports
            // the whole input as consumed.
            var extendedData = data.Skip(2).ToArray();

            return ParserResultLite.Success(
                new CommandFrame(
                    ctx.PmuId,
                    ctx.Timestamp,
                    commandType,
                    extendedData.AsIndexable(),
                    customTypeCode),
                data.Length);
        }

        public bool CanSerialize(VersionedFrameType type)
        {
            return type.Type == FrameType.CommandFrame && type.Version == ProtocolVersion.V1_2005;
        }
    }
}
