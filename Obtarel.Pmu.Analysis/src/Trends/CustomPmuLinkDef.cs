/*
 * Packs a left and a right 16-bit identifier into one long Id and unpacks an Id back into the
 * pair.
 */
namespace Obtarel.Pmu.Analysis.Trends
{
    public class CustomPmuLinkDef
    {
        public CustomPmuLinkDef(long id)
        {
            Id = id;
        }

        public CustomPmuLinkDef(int leftId, int rightId)
        {
            LeftId = (ushort)leftId;
            RightId = (ushort)rightId;
        }

        public long Id
        {
            // The left part sits in the upper 16 bits, so LeftId 3 and RightId 5 give 3 * 65536 +
            // 5 = 196613.
            get { return ((long)LeftId << 16) + RightId; }
            set
            {
                LeftId = (ushort) ((value >> 16) & 0xFFFF);
                RightId = (ushort) ((value) & 0xFFFF);
            }
        }

        public ushort LeftId { get; set; }
        public ushort RightId { get; set; }
    }
}
