/*
 * Identifies frame kinds and moves between them. VersionedFrameType is an immutable pair of frame
 * type and protocol version with value equality, so it can serve as a dictionary key or be matched
 * against a serializer's CanSerialize. The extension methods decide whether a frame is a
 * configuration frame and map the three configuration frame kinds to ConfigurationFrameType and
 * back.
 */
using System;
using ProtoBuf;
using Obtarel.Collections;
using Obtarel.Extensions;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// Represents a versioned frame type.
    /// </summary>
    public struct VersionedFrameType : IEquatable<VersionedFrameType>
    {
        private readonly FrameType _type;
        private readonly ProtocolVersion _version;

        public FrameType Type { get { return _type; } }
        public ProtocolVersion Version { get { return _version; } }

        public VersionedFrameType(FrameType type, ProtocolVersion version)
        {
            _type = type;
            _version = version;
        }

        public bool Equals(VersionedFrameType other)
        {
            return other._type == _type && other._version == _version;
        }

        public override bool Equals(object other)
        {
            return other is VersionedFrameType && Equals((VersionedFrameType) other);
        }

        public override int GetHashCode()
        {
            // A type of 4 with a version of value 1 hashes to 404 + 47 = 451, and equal pairs
            // always hash alike.
            return 101 * (int)_type + 47 * (int)_version;
        }

        public static bool operator ==(VersionedFrameType left, VersionedFrameType right)
        {
            return left._type == right._type && left._version == right._version;
        }

        public static bool operator !=(VersionedFrameType left, VersionedFrameType right)
        {
            return left._type != right._type || left._version != right._version;
        }

        public override string ToString()
        {
            // Packs the type into the high nibble and the low three bits of the version into the
            // low nibble. For type 3 and a version of value 1, this gives (3 << 4) | 1 = 0x31,
            // shown as "(0x31)".
            var typeAndVersion = (byte)(((int) _type << 4) | ((int) _version & 0x7));
            return "[{0}/{1} (0x{2:X2})]".FormatWith(_type, _version, typeAndVersion);
        }
    }

    /// <summary>
    /// Common synchrophasor message frame types.
    /// </summary>
    public enum FrameType
    {
        DataFrame = 0x0,
        HeaderFrame = 0x1,
        CfgFrame1_SupportedData = 0x2,
        CfgFrame2_TransmittedData = 0x3,
        CommandFrame = 0x4,
        CfgFrame3_TransmittedDataDetailed = 0x5,

        // Names that callers use
        Command = CommandFrame,
        ConfigurationFrame1 = CfgFrame1_SupportedData,
        ConfigurationFrame2 = CfgFrame2_TransmittedData,
        ConfigurationFrame2Extended = CfgFrame3_TransmittedDataDetailed,
        /// <summary>
        /// Alias names share the values above, so ConfigurationFrame2Extended and
        /// ConfigurationFrame3 are both 5, and printing such a value may show any name that has it.
        /// </summary>
        ConfigurationFrame3 = CfgFrame3_TransmittedDataDetailed,
    }

    /// <summary>
    /// Extension methods for configuration frames and related types.
    /// </summary>
    public static class ConfigurationFrameTypeExt
    {
        /// <summary>
        /// True only for values 2, 3 and 5, which also covers their alias names.
        /// </summary>
        public static bool IsConfigurationFrame(this FrameType @this)
        {
            return @this == FrameType.CfgFrame1_SupportedData
                || @this == FrameType.CfgFrame2_TransmittedData
                || @this == FrameType.CfgFrame3_TransmittedDataDetailed;
        }

        /// <summary>
        /// Reads the type from the frame's VersionedFrameType, so a null frame throws.
        /// </summary>
        public static bool IsConfigurationFrame(this FrameBase @this)
        {
            return IsConfigurationFrame(@this.VersionedFrameType.Type);
        }

        /// <summary>
        /// The inverse of ToConfigurationFrameType. Any ConfigurationFrameType other than these
        /// three throws NotImplementedException.
        /// </summary>
        public static FrameType ToBaseFrameType(this ConfigurationFrameType @this)
        {
            switch (@this)
            {
                case ConfigurationFrameType.AllSupportedData:
                    return FrameType.CfgFrame1_SupportedData;
                case ConfigurationFrameType.CurrentlyTransmittedData:
                    return FrameType.CfgFrame2_TransmittedData;
                case ConfigurationFrameType.CurrentlyTransmittedDataDetailed:
                    return FrameType.CfgFrame3_TransmittedDataDetailed;
                default:
                    throw new NotImplementedException(
                        "Conversion to FrameType from ConfigurationFrameType.{0} is not implemented"
                            .FormatWith(@this));
            }
        }

        /// <summary>
        /// FrameType.DataFrame, HeaderFrame and CommandFrame reach the default branch and throw, so
        /// call IsConfigurationFrame first when the type is not known.
        /// </summary>
        public static ConfigurationFrameType ToConfigurationFrameType(this FrameType @this)
        {
            switch (@this)
            {
                case FrameType.CfgFrame1_SupportedData:
                    return ConfigurationFrameType.AllSupportedData;
                case FrameType.CfgFrame2_TransmittedData:
                    return ConfigurationFrameType.CurrentlyTransmittedData;
                case FrameType.CfgFrame3_TransmittedDataDetailed:
                    return ConfigurationFrameType.CurrentlyTransmittedDataDetailed;
                default:
                    throw new NotImplementedException(
                        "Conversion to ConfigurationFrameType from FrameType.{0} is not implemented"
                            .FormatWith(@this));
            }
        }
    }
}
