/*
 * Merges two link-info records into a new ObtarelLinkInfo without changing either input. Fields
 * start from @this and are overwritten only by values in other that are set: a non-zero PmuId,
 * non-null FwVersion and SerialNumber, and Mode and Functions other than INVALID.
 */
using Obtarel.Pmu.Entities;


namespace Obtarel.Pmu.Concentrator.PmuState.Messages
{
    public static class IObtarelLinkInfoExt
    {
        public static ObtarelLinkInfo Merge(this IObtarelLinkInfo @this, IObtarelLinkInfo other)
        {
            if (@this == null)
            {
                // With no base record, other is copied as is, unset fields included; with both
                // null an empty record is returned.
                if (other != null) return new ObtarelLinkInfo
                {
                    PmuId = other.PmuId,
                    FwVersion = other.FwVersion,
                    Mode = other.Mode,
                    SerialNumber = other.SerialNumber,
                    Functions = other.Functions
                };

                return new ObtarelLinkInfo();
            }

            var result = new ObtarelLinkInfo
            {
                PmuId = @this.PmuId, FwVersion = @this.FwVersion, Mode = @this.Mode, SerialNumber = @this.SerialNumber,
                Functions = @this.Functions
            };
            if (other != null)
            {
                if (other.PmuId != 0) result.PmuId = other.PmuId;
                if (other.FwVersion != null) result.FwVersion = other.FwVersion;
                if (other.Mode != PmuMode.INVALID) result.Mode = other.Mode;
                if (other.SerialNumber != null) result.SerialNumber = other.SerialNumber;
                if (other.Functions != ModemFunctions.INVALID) result.Functions = other.Functions;
            }

            return result;

        }

    }
}
