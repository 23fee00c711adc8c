using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// Describes a phasor channel: its quantity, its component, applied modifications and scaling.
    /// Channel data are encoded with floating point format or 16-bit integer format,
    /// either in rectangular format (real and imaginary) or in polar format (magnitude and angle),
    /// as given by <see cref="ConfigurationFrameCell.PhasorDataFormat"/> and
    /// <see cref="ConfigurationFrameCell.PhasorCoordinatesFormat"/>.
    /// Angle shall be in radians, represented either as floating point or scaled integer.
    /// </summary>
    /// <remarks>
    /// Otherrefs: https://www.ni.com/documentation/en/ni-phasor-measurement-unit-synchrophasor/17.6/c37/c37-channel-info/
    /// </remarks>
    [ProtoContract]
    public class PhasorChannelInfo : ChannelInfo
    {
        [ProtoMember(2)]
        public PhasorQuantityType Quantity { get; set; }

        [ProtoMember(3)]
        public PhasorComponentType Component { get; set; }

        [ProtoMember(4)]
        public PhasorDataModification ModificationFlags { get; set; }

        [ProtoMember(5)]
        public decimal ScalingFactor { get; set; }

        [ProtoMember(6)]
        public decimal AngleCorrectionRad { get; set; }

        public PhasorChannelInfo()
        {
            Quantity = PhasorQuantityType.Unknown;
            Component = PhasorComponentType.Unknown;
            ModificationFlags = PhasorDataModification.None;
            ScalingFactor = decimal.One;
            AngleCorrectionRad = decimal.Zero;
        }
    }
}
