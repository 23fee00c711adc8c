/*
 * Writes lists of integers as comma-separated text and reads them back, optionally folding runs of
 * consecutive numbers into "first-last" (1,2,3,7 gives "1-3,7").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obtarel.Parsing
{
  public class CommaSeparatedIntListSerializer
  {
    public static readonly CommaSeparatedIntListSerializer WithDashes = new CommaSeparatedIntListSerializer(true);

    private readonly bool _useDashes;

    public CommaSeparatedIntListSerializer(bool useDashes)
    {
      _useDashes = useDashes;
    }

    public string Serialize(IEnumerable<int> values)
    {
      var parts = new List<string>();
      // With dashes, duplicates are dropped and the values sorted so that runs can be found.
      // Without dashes, the values keep their given order and duplicates.
      var sorted = _useDashes ? values.Distinct().OrderBy(v => v).ToList() : values.ToList();
      for (int i = 0; i < sorted.Count; i++)
      {
        int start = sorted[i];
        int end = start;
        // The run grows while the next value is exactly one more than its end. Advancing i here
        // means values taken into the run are not written again.
        while (_useDashes && i + 1 < sorted.Count && sorted[i + 1] == end + 1)
          end = sorted[++i];
        // Only runs of three or more values become "first-last". A run of two is written as two
        // numbers, so 4,5 gives "4,5" while 4,5,6 gives "4-6".
        parts.Add(end - start >= 2
          ? start.ToString(CultureInfo.InvariantCulture) + "-" + end.ToString(CultureInfo.InvariantCulture)
          : start.ToString(CultureInfo.InvariantCulture) + (end != start ? "," + end.ToString(CultureInfo.InvariantCulture) : ""));
      }
      return string.Join(",", parts);
    }

    /// <summary>
    /// Every comma of the joined text becomes the separator, and dashes stay as they are, so
    /// 1,2,3,7 with "; " gives "1-3; 7".
    /// </summary>
    public string Serialize(IEnumerable<int> values, string separator) => Serialize(values).Replace(",", separator);

    /// <summary>
    /// Accepts "first-last" runs whatever the setting; an empty or null text gives no numbers.
    /// </summary>
    public IEnumerable<int> Deserialize(string text)
    {
      if (string.IsNullOrWhiteSpace(text))
        yield break;
      // The method is an iterator, so nothing is parsed until the result is enumerated, and a bad
      // number throws only then.
      foreach (var part in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
      {
        var item = part.Trim();
        // The search starts at index 1 so that a leading minus is not read as a range. "-5" is one
        // number, and "-5--2" gives -5 to -2.
        int dash = item.IndexOf('-', 1);
        if (dash > 0)
        {
          int start = int.Parse(item.Substring(0, dash), CultureInfo.InvariantCulture);
          int end = int.Parse(item.Substring(dash + 1), CultureInfo.InvariantCulture);
          // A range whose end is below its start yields no numbers.
          for (int v = start; v <= end; v++)
            yield return v;
        }
        else
        {
          yield return int.Parse(item, CultureInfo.InvariantCulture);
        }
      }
    }
  }
}
