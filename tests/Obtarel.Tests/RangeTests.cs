/*
 * Checks inclusive Range arithmetic and the structures built on it. RangeMap assigns a status to
 * ranges of numbers. Range lists lose or merge parts. Missing ranges are found between given
 * items. Each expected result is a hand-traced list of bounds.
 */
using System.Collections.Generic;
using System.Linq;
using Obtarel.Collections;
using Xunit;

namespace Obtarel.Tests
{
  public class RangeTests
  {
    [Fact]
    public void ContainsIncludesBothBounds()
    {
      var range = new Range<uint>(5, 9);
      Assert.True(range.Contains(5));
      Assert.True(range.Contains(9));
      Assert.False(range.Contains(4));
      Assert.False(range.Contains(10));
    }

    [Fact]
    public void IntersectWithClipsOrGivesNull()
    {
      var range = Range.Create(10L, 20L);
      Assert.Equal(Range.Create(15L, 20L), range.IntersectWith(Range.Create(15L, 30L)));
      Assert.Equal(Range.Create(10L, 12L), range.IntersectWith(0L, 12L));
      Assert.Null(range.IntersectWith(Range.Create(21L, 30L)));
    }

    [Fact]
    public void MoveAndProjectMakeNewRanges()
    {
      var range = new Range<uint>(1, 3);
      Assert.Equal(new Range<uint>(0, 3), range.MoveStart(0));
      Assert.Equal(new Range<uint>(1, 8), range.MoveEnd(8));
      Assert.Equal(new Range<uint>(1, 3), range);
      // Project maps both ends, 1/2 and 3/2. Duration of [0, 25] with 10 gives 25 / 10 = 2.5.
      Assert.Equal(new Range<double>(0.5, 1.5), range.Project(v => v / 2.0));
      Assert.Equal(2.5, Range.Create(0L, 25L).Duration(10));
    }

    [Fact]
    public void RangeMapSplitsOverwrittenRangesAndJoinsEqualNeighbours()
    {
      var map = new RangeMap<int>();
      map.ChangeStatus(new Range<uint>(1, 10), 1);
      map.ChangeStatus(new Range<uint>(4, 6), 2);
      // [4 - 6] splits [1 - 10]. Then [11 - 12] touches [7 - 10] and has the same status, so the
      // two join into [7 - 12].
      map.ChangeStatus(new Range<uint>(11, 12), 1);
      Assert.Equal(new[] { "[1 - 3]: 1", "[4 - 6]: 2", "[7 - 12]: 1" }, map.GetRangesImage().Select(r => r.ToString()));
      Assert.Equal(2, map.GetStatus(5).Status);

      // Only status-1 ranges inside [3, 8] are cleared. Number 3 leaves [1 - 3] and 7 to 8 leave
      // [7 - 12], while [4 - 6] with status 2 stays.
      map.ClearPartial(new Range<uint>(3, 8), r => r.Status == 1);
      Assert.Equal(new[] { "[1 - 2]: 1", "[4 - 6]: 2", "[9 - 12]: 1" }, map.GetRangesImage().Select(r => r.ToString()));
      Assert.Null(map.GetStatus(8));
    }

    [Fact]
    public void RangeListsLoseRemovedPartsAndMergeOverlaps()
    {
      var list = new List<Range<uint>> { new Range<uint>(1, 10) };
      list.RemovePartial(new Range<uint>(4, 6));
      Assert.Equal(new[] { new Range<uint>(1, 3), new Range<uint>(7, 10) }, list);

      var ticks = new List<Range<long>> { Range.Create(10L, 20L), Range.Create(30L, 40L) };
      // [0, 12] overlaps [10, 20], so the two become [0, 20]; [30, 40] is untouched.
      ticks.Merge(Range.Create(0L, 12L));
      Assert.Equal(new[] { Range.Create(0L, 20L), Range.Create(30L, 40L) }, ticks);
    }

    [Fact]
    public void MissingRangesAreTheGapsBetweenItems()
    {
      var gaps = MissingRangesList.GetMissingRanges(new Range<uint>(1, 10), new uint[] { 2, 3, 7 });
      Assert.Equal(new[] { new Range<uint>(1, 1), new Range<uint>(4, 6), new Range<uint>(8, 10) }, gaps);
    }
  }
}
