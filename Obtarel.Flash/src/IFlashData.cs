/*
 * A flash image contract that pairs a version with its byte regions.
 */
using System.Collections.Generic;

namespace Obtarel.Flash
{
    public interface IFlashData
    {
        System.Version Version { get; }
        IList<FlashRegion> Regions { get; }
    }
}
