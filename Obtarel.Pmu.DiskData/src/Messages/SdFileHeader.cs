/*
 * Holds the values that FileHeaderParser reads from an SD file's header block. ToString lists all
 * of them except BlocksPerFrame.
 */
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.DiskData.Messages
{
    public class SdFileHeader
    {
        public int PmuID { get; set; }
        public uint FwBuild { get; set; }
        public uint FirstSavedFrameCounter { get; set; }
        public uint LastSavedFrameCounter { get; set; }
        public uint TotalCapacityInFrames { get; set; }
        /// <summary>
        /// Count of blocks per stored frame; it is 5 for firmware builds below 540.
        /// </summary>
        public byte BlocksPerFrame { get; set; }
        public override string ToString()
        {
            return "SdFile: pmu={0}, fw={1}, first counter={2}, last counter={3}, capacity={4}".FormatWith(PmuID, FwBuild, FirstSavedFrameCounter, LastSavedFrameCounter, TotalCapacityInFrames);
        }
    }
}
