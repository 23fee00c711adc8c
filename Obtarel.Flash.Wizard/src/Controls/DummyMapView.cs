/*
 * A no-op IMapView shared through one static instance: every method ignores its arguments and
 * returns at once, so calls made on it draw and store nothing.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obtarel.Flash.Wizard.Controls
{
    public class DummyMapView : IMapView
    {
        private static readonly DummyMapView _instance = new DummyMapView();

        public static DummyMapView Instance { get { return _instance; }}

        /// <summary>
        /// The private constructor leaves Instance as the only object of this type.
        /// </summary>
        private DummyMapView()
        {
        }

        public void SetMessage(string message)
        {
        }

        public void SetMapBounds(uint startAddress, uint endAddress, int blockSize)
        {
        }

        public void DrawRegionAsProcessed(IFlashRegion region)
        {
        }

        public void DrawRegionsAsDirty(IEnumerable<FlashRegion> collection)
        {
        }
    }
}
