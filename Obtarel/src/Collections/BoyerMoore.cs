/*
 * Boyer-Moore-Horspool search of a byte pattern: Match yields every index of the text at which
 * the pattern starts, in ascending order, overlapping matches included.
 */
using System.Collections.Generic;

namespace Obtarel.Collections
{
  public class BoyerMoore
  {
    private readonly IIndexable<byte> _pattern;
    private readonly int[] _shift = new int[256];

    public BoyerMoore(IIndexable<byte> pattern)
    {
      _pattern = pattern;
      int length = pattern.Length;
      for (int i = 0; i < _shift.Length; i++)
        _shift[i] = length;
      // each byte shifts the window so that its last place in the pattern lines up with it
      for (int i = 0; i < length - 1; i++)
        _shift[pattern[i]] = length - 1 - i;
    }

    public IEnumerable<int> Match(IIndexable<byte> text)
    {
      int length = _pattern.Length;
      if (length == 0)
        yield break;

      int position = 0;
      while (position <= text.Length - length)
      {
        int i = length - 1;
        while (i >= 0 && text[position + i] == _pattern[i])
          i--;
        if (i < 0)
          yield return position;
        position += _shift[text[position + length - 1]];
      }
    }
  }
}
