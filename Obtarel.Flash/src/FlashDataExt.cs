using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obtarel.Flash
{
    public static class FlashDataExt
    {
        /// <summary>
        /// This methods creates new instance of FlashData class with another version -
        /// All regions are preserved.
        /// </summary>
        /// <param name="this"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static IFlashData ChangeVersion(this IFlashData @this, Version version)
        {
            return new FlashData(version, @this.Regions);
        }

        /// <summary>
        /// This methods returns a new FlashData object that has
        /// all its regions merged into a single region.
        /// </summary>
        /// <param name="this"></param>
        /// <returns></returns>
        public static IFlashData MergeIntoSingleRegion(this IFlashData @this)
        {
            return new FlashData(@this.Version, @this.GetSingleRegion());
        }

        /// <summary>
        /// This returns a new FlashData object with all regions relocated to a new starting address.
        /// </summary>
        /// <param name="this"></param>
        /// <param name="targetStartAddress"></param>
        /// <returns></returns>
        public static IFlashData Relocate(this IFlashData @this, uint targetStartAddress)
        {
            // no regions - nothing to relocate
            if (@this.Regions.Count < 1)
            {
                return @this;
            }

            // sort the list just in case
            var regions = new List<FlashRegion>(@this.Regions);
            regions.Sort(FlashData.RegionComparer);

            var resultFlashData = new FlashData(@this.Version);

            // calculate offset from the first region start address
            uint offset = targetStartAddress - regions[0].StartAddress;

            // change the regions' start addresses
            foreach (var region in regions)
            {
                resultFlashData.Regions.Add(new FlashRegion(region.StartAddress + offset, region.Data));
            }

            return resultFlashData;
        }

        /// <summary>
        /// In case there is no data, empty FlashRegion is returned.
        /// Otherwise new instance of FlashRegion is created, with flash data merged into it.
        /// The merged flash region will contain all flash regions from input flash data.
        /// </summary>
        /// <param name="this"></param>
        /// <returns></returns>
        public static IFlashRegion GetSingleRegion(this IFlashData @this)
        {
            var intersectedRegions = new IntersectedRegions<FlashRegion>(@this.Regions);

            return intersectedRegions.GetSingleMergedRegion();
        }

        private class IntersectedRegions<T> : List<T> where T : IFlashRegion
        {
            public IntersectedRegions()
            {
            }

            public IntersectedRegions(IEnumerable<T> regions) : base(regions)
            {
            }

            public IFlashRegion GetSingleMergedRegion()
            {
                if (Count == 0)
                {
                    return FlashRegion.Empty;
                }
                Sort(FlashData.RegionComparer);

                uint fpStartAddress = this[0].StartAddress;
                var fp = new byte[this.Max(r => r.EndAddress) - fpStartAddress + 1];
                foreach (IFlashRegion region in this)
                {
                    Array.Copy(region.Data, 0, fp, region.StartAddress - fpStartAddress, region.Data.Length);
                }
                return new FlashRegion(fpStartAddress, fp);
            }
        }

        public static IFlashData SplitIntoRegions(this IFlashData @this, int size)
        {
            // an attempt to split nothing results in nothing
            if (@this.Regions.Count == 0)
            {
                return @this;
            }

            var lst = new List<FlashRegion>(@this.Regions);
            lst.Sort(FlashData.RegionComparer);

            uint baseStartAddress = lst[0].StartAddress;
            var result = new FlashData(@this.Version);
            var currentFlashRegion = new FlashRegion(baseStartAddress, new byte[size]);
            result.Regions.Add(currentFlashRegion);
            foreach (var region in lst)
            {
                int n = 0;
                while (region.StartAddress + n < region.EndAddress + 1)
                {
                    if (region.StartAddress + n >= (currentFlashRegion.EndAddress + 1))
                    {
                        currentFlashRegion = new FlashRegion(baseStartAddress + ((region.StartAddress - baseStartAddress + (uint)n)/((uint)size)*((uint)size)), new byte[size]);
                        result.Regions.Add(currentFlashRegion);
                    }
                    int topos = (int)(region.StartAddress + n - currentFlashRegion.StartAddress);
                    int lengthtocopy = region.Data.Length - n;
                    if (lengthtocopy > (size-topos)) lengthtocopy = size - topos;
                    Array.Copy(region.Data, n, currentFlashRegion.Data, topos, lengthtocopy);
                    n += lengthtocopy;
                    topos += lengthtocopy;
                }
            }
            return result;


        }

        public static IFlashData FilterByAddress(this IFlashData @this, uint startAddress, uint endAddress)
        {
            var resultFlashData = new FlashData(@this.Version);

            foreach (var flashRegion in @this.Regions)
            {
                if (flashRegion.StartsBetween(startAddress, endAddress))
                {
                    resultFlashData.Regions.Add(flashRegion);
                }
            }

            return resultFlashData;
        }

        /// <summary>
        /// Returns a new FlashData object that does not contain any gaps (larger than tolerance) between regions.
        /// Regions with a smaller gap between them are merged into a single region.
        /// </summary>
        /// <param name="this"></param>
        /// <param name="driftToleranceInBytes"></param>
        /// <returns></returns>
        public static IFlashData MergeAdjacentRegions(this IFlashData @this, int driftToleranceInBytes)
        {
            // single region data should not be merged, multiple regions present will be merged (if necessary)
            if (@this.Regions.Count < 2)
            {
                return @this;
            }

            // sort regions in a list
            var sortedRegions = new List<FlashRegion>(@this.Regions);
            sortedRegions.Sort(FlashData.RegionComparer);
            // used for grouping regions
            var intersectedRegions = new List<IntersectedRegions<IFlashRegion>>();

            // grouper of all regions at the head of the queue - in this case of one (first one)
            var bunch = new IntersectedRegions<IFlashRegion> {sortedRegions[0]};
            intersectedRegions.Add(bunch);

            // group all other region by adding them into the first one - or creating a new one
            for (var i = 1; i < sortedRegions.Count; i++)
            {
                // add the new bunch if gap is greater than tolerance
                if (sortedRegions[i].StartAddress > sortedRegions[i - 1].EndAddress + 1 + driftToleranceInBytes)
                {
                    bunch = new IntersectedRegions<IFlashRegion>();
                    intersectedRegions.Add(bunch);
                }

                // this is the default path - sorted regions will be enqueued into the last IntersectedRegions instance
                bunch.Add(sortedRegions[i]);
            }

            // Merge all regions in singled-out groups into a single new FlashRegion object, then order them
            var resultRegions = new List<IFlashRegion>();
            foreach (var intersectedRegionSet in intersectedRegions)
            {
                resultRegions.Add(intersectedRegionSet.GetSingleMergedRegion());
            }

            return new FlashData(@this.Version, resultRegions);
        }

        public static IFlashData MergeAdjacentRegions(this IFlashData @this)
        {
            return @this.MergeAdjacentRegions(1);
        }

        public static string GetRegionsInfo(this IFlashData @this)
        {
            if (@this.Regions.Count == 0)
            {
                return "FlashData: 0 regions";
            }
            int totalBytes = 0;
            foreach (var region in @this.Regions)
            {
                totalBytes += region.Data.Length;
            }
            var output = new StringBuilder();
            output.Append("FlashData: ");
            if (@this.Version != null)
            {
                output.Append("v");
                output.Append(@this.Version.ToString());
                output.Append(", ");
            }
            output.Append(@this.Regions.Count);
            output.Append(" regions, first address: ");
            output.Append(@this.Regions[0].StartAddress);
            output.Append(", last address: ");
            output.Append(@this.Regions[@this.Regions.Count - 1].EndAddress);
            output.Append(", total bytes: ");
            output.Append(totalBytes);
            if (@this.Regions.Count < 10)
            {
                output.AppendLine();
                foreach (var region in @this.Regions)
                {
                    output.Append("  ");
                    output.AppendLine(region.ToString());
                }
            }
            return output.ToString();
        }
    }
}
