/*
 * Uncompress returns the same object for any format whose enum value is not above
 * Uncompressed_320x240, and throws NotImplementedException for any higher value.
 */
using System;

namespace Obtarel.Pmu.Concentrator.Remote.Messages
{
    public static class IScreenInfoExt
    {
        public static IRawScreenInfo Uncompress(this IRawScreenInfo @this)
        {
            if (@this.Format > ScreenDataFormat.Uncompressed_320x240)
            {
                throw new NotImplementedException("Screen compression not yet implemented");
            }
            return @this;
        }
    }
}
