/*
 * Small checks across helpers: argument parsing, a first-order filter with and without its own
 * time tracking, single-instance naming, remoting errors, Unix time, formatting, collections and
 * kerned text width. Each test uses fixed inputs with worked expected results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Obtarel.CommandLine;
using Obtarel.Drawing;
using Obtarel.Extensions;
using Obtarel.MathExt.Filters;
using Obtarel.Native;
using Xunit;

namespace Obtarel.Tests
{
  public class MiscTests
  {
    [Fact]
    public void ArgumentsParserReadsNameValuePairs()
    {
      // Names match without regard to case, and only the first '=' splits, so the file value keeps
      // its own '='. A bare name gives "", and an absent one gives null.
      var parser = new ArgumentsParser(new[] { "mode=Quiet", "file=C:\\fw=1.hex", "flag" });
      Assert.Equal("Quiet", parser["MODE"]);
      Assert.Equal("C:\\fw=1.hex", parser["file"]);
      Assert.Equal("", parser["flag"]);
      Assert.Null(parser["missing"]);
    }

    [Fact]
    public void PT1FilterConvergesWithTimeConstant()
    {
      var filter = new PT1Filter(2.0, 0);
      // A step of one time constant (2 s of 2 s) moves the output from 0 toward 1 by 1 - e^-1,
      // about 0.632. An enormous step reaches the input.
      Assert.Equal(1 - Math.Exp(-1), filter.Process(1, 2.0), 9);
      Assert.Equal(1, filter.Process(1, 1e10), 9);
      var unset = new PT1Filter(5);
      // Built without a start value, the filter returns the first sample as it is.
      Assert.Equal(7, unset.Process(7, 0.1));
    }

    [Fact]
    public void FilterHelperTakesFirstSampleThenTickSteps()
    {
      var helper = new PT1Filter(1.0, 0).UseInternalTimeTracking();
      Assert.Equal(4, helper.Process(4, 1000));
      // The first sample passes straight through. The time arguments are ticks, so the second call
      // is one second later, and with a 1 s time constant the output moves from 4 toward 8 by (8 -
      // 4)(1 - e^-1).
      Assert.Equal(4 + 4 * (1 - Math.Exp(-1)), helper.Process(8, 1000 + TimeSpan.TicksPerSecond), 9);
    }

    [Fact]
    public void SecondInstanceOfSameNameIsRefusedUntilFirstEnds()
    {
      // A new Guid per run gives a name that no other process holds.
      var name = "Obtarel.Tests." + Guid.NewGuid().ToString("N");
      using (var first = new SingleAppInstance(name))
      {
        Assert.True(first.NoOtherInstanceRunning);
        using (var second = new SingleAppInstance(name))
        {
          Assert.False(second.NoOtherInstanceRunning);
        }
      }
      using (var again = new SingleAppInstance(name))
      {
        Assert.True(again.NoOtherInstanceRunning);
      }
    }

    [Fact]
    public void RemoteInstanceOfUnregisteredTypeReportsWhy()
    {
      var ex = Assert.Throws<System.Runtime.Remoting.RemotingException>(() => Obtarel.Remoting.RemotingHelper.Server<IDisposable>.Instance);
      Assert.Contains("IDisposable", ex.Message);
    }

    [Fact]
    public void UnixTimeTagConvertsBothWays()
    {
      Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 10, 250, DateTimeKind.Utc), UnixTimeTag.UnixTimeToDateTimeUTC(10, 250));
      // One day after the epoch is 86400 s; the 900 ms are dropped.
      Assert.Equal(86400u, UnixTimeTag.DateTimeUTCToUnixTimeNoMs(new DateTime(1970, 1, 2, 0, 0, 0, 900)));
    }

    [Fact]
    public void FormattingHelpers()
    {
      Assert.Equal("a1.5b", "a{0:0.0}b".FormatInvariant(1.5));
      Assert.Equal("x", ((string)null).Coalesce("x"));
      Assert.Equal("1.02:03:04.005", new TimeSpan(1, 2, 3, 4, 5).ToDurationString(true));
      Assert.Same(Units.Kilo, Units.GetPrefixFor(2500));
      Assert.Same(Units.None, Units.GetPrefixFor(0.002));
      Assert.Same(Units.Milli, Units.GetPrefixFor(-0.002, true));
    }

    [Fact]
    public void CollectionHelpers()
    {
      Assert.Equal(new[] { 3, 3, 1 }, Enumerable.Range(0, 7).Partition(3).Select(p => p.Count));
      var list = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(2, "a"), new KeyValuePair<int, string>(1, "b"), new KeyValuePair<int, string>(2, "c") };
      list.InsertionSort(p => p.Key);
      // Sorting on the keys 2, 1, 2 gives b, a, c: the two entries with key 2 keep their order.
      Assert.Equal("bac", string.Concat(list.Select(p => p.Value)));
      Assert.Equal(5, 9.LimitTo(0, 5));
      var cache = new Dictionary<int, object>();
      Assert.Same(cache.GetOrAddSafe(cache, 1, () => new object()), cache.GetOrAddSafe(cache, 1, () => new object()));
    }

    [Fact]
    public void KerningIsAddedBetweenCharactersOnly()
    {
      var renderer = new TextRendererExtended();
      using (var font = new Font(FontFamily.GenericSansSerif, 10))
      {
        // Three characters have two gaps, so a kerning of 2 adds 4 to the width.
        Assert.Equal(renderer.MeasureStringWithoutPadding("abc", font).Width + 4, renderer.MeasureStringWithKerning("abc", font, TextFormatFlags.Default, 2).Width);
        Assert.Equal(0, renderer.MeasureStringWithKerning("", font, TextFormatFlags.Default, 2).Width);
        Assert.Equal(Size.Empty, renderer.MeasureStringWithKerning(null, font, TextFormatFlags.Default, 2));
      }
    }
  }
}
