/*
 * Holds a version and a list of FlashRegion objects, turning any other IFlashRegion implementation
 * into one through FlashRegion.From. Constructors that take a sequence sort it by start address
 * first. Add and the single-region constructor append as given, so the list stays ordered only if
 * callers add in order. Regions returns the live list, which lets the extension methods build with
 * a version alone and then add to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtarel.Flash
{
    public class FlashData : IFlashData
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private readonly Version _version;

        // ReSharper disable once UnassignedReadonlyField
        public virtual Version Version { get { return _version; } }

        // ReSharper disable once UnassignedReadonlyField
        public virtual IList<FlashRegion> Regions { get { return _regions; } }

        private readonly List<FlashRegion> _regions = new List<FlashRegion>();

        public FlashData()
        {
        }

        public FlashData(Version version)
        {
            _version = version;
        }

        public FlashData(Version version, IEnumerable<IFlashRegion> regions) : this(version)
        {
            var regionsList = new List<IFlashRegion>(regions);
            regionsList.Sort(RegionComparer);
            foreach (var flashRegion in regionsList)
            {
                _regions.Add(FlashRegion.From(flashRegion));
            }
        }

        public FlashData(Version version, IEnumerable<FlashRegion> regions) : this(version, regions.Cast<IFlashRegion>())
        {
        }

        public FlashData(Version version, IFlashRegion singleRegion) : this(version)
        {
            _regions.Add(FlashRegion.From(singleRegion));
        }

        public void Add(IFlashRegion region)
        {
            _regions.Add(FlashRegion.From(region));
        }

        // comparer for ordering regions by start address
        public static int RegionComparer<T>(T a, T b) where T : IFlashRegion
        {
            return a.StartAddress.CompareTo(b.StartAddress);
        }
    }
}
