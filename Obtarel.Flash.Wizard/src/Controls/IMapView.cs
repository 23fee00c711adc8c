/*
 * The set of calls through which flash-writing progress reaches a map: a message, the address
 * range and block size, and regions drawn as processed or dirty.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Flash.Wizard.Controls
{
    public interface IMapView
    {
        void SetMessage(string message);
        void SetMapBounds(uint startAddress, uint endAddress, int blockSize);
        void DrawRegionAsProcessed(IFlashRegion region);
        void DrawRegionsAsDirty(IEnumerable<FlashRegion> collection);
    }
}
