using System;

namespace Obtarel.Pmu.Entities
{
    public static class PmuModeExt
    {
        /// <summary>
        /// Live-streaming modes include flash upload; only the two Obtarel packet modes count as
        /// Obtarel-online.
        /// </summary>
        public static bool IsOnline(this PmuMode @this)
            => @this == PmuMode.ObtarelPacket
                || @this == PmuMode.ObtarelPacket_R2
                || @this == PmuMode.C37118
                || @this == PmuMode.FlashUpload;

        public static bool IsOnlineObtarelPmu(this PmuMode @this)
            => @this == PmuMode.ObtarelPacket
                || @this == PmuMode.ObtarelPacket_R2;

        public static bool IsUploadMode(this PmuMode @this)
            => @this == PmuMode.FlashUpload;

        /// <summary>
        /// Only the R2 rack type uses the R2 packet mode; every other property value falls back to
        /// the base packet mode.
        /// </summary>
        public static PmuMode GetObtarelPacketMode(this PmuProperties @this)
            => (@this & PmuProperties.ObtarelRackPMU_R2) == PmuProperties.ObtarelRackPMU_R2 ? PmuMode.ObtarelPacket_R2 : PmuMode.ObtarelPacket;
    }

    public static class PmuPropertiesExt
    {
        public static bool CommunicatesOverC37118(this PmuProperties @this)
            => (@this & PmuProperties.Transmits_over_C37118) != PmuProperties.None;

        /// <summary>
        /// Returns TRUE if device is OBTAREL PMU R0 or newer, false for ALL other devices.
        /// This is C37.118 compatibility property, not OBTAREL's PMU compatibility.
        /// </summary>
        /// <param name="this"></param>
        /// <returns>Is OBTAREL R0 or not.</returns>
        public static bool IsAnyObtarelDevice(this PmuProperties @this)
            => (@this & PmuProperties.OBTARELPmuSubtypeMask) != PmuProperties.None;
        
        /// <summary>
        /// Keeps only the C37 device-type bits of target and always adds the C37.118 transport
        /// flag.
        /// </summary>
        public static PmuProperties ApplyC37118Type(this PmuProperties @this, PmuProperties target)
        {
            target &= PmuProperties.C37DeviceTypeMask;
            // Target must carry a C37 device-type bit before the transport flag is added.
            if (target == Entities.PmuProperties.None)
            {
                throw new InvalidOperationException("Must set C37.118 type, but target type is " + target);
            }
            target |= PmuProperties.Transmits_over_C37118;
            // Isvar: 110101
            // Apply: 000101
            if ((target & PmuProperties.C37_OBTAREL_PMU) == PmuProperties.C37_OBTAREL_PMU)
            {
                // Isvar is PMU R0/R1, applying invariable PMU R0 format.
                // Clear R1 bit
                @this &= ~PmuProperties.C37_PMU_R1;
                @this |= target;
                return @this;
            }
            // Applying incompatible formats, these devices are supposedly same with previous bit format.
            @this = target;
            return @this;
        }
    }
}
