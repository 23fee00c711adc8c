/*
 * Extension methods that cut and clean text: lines, the left part, diacritics.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Obtarel.Extensions
{
  public static partial class StringExt
  {
    /// <summary>
    /// Splits at CR LF, LF or CR.
    /// </summary>
    public static string[] SplitIntoLines(this string value) => value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

    /// <summary>
    /// The first length characters, or the whole text when it is shorter, as LimitLength gives.
    /// </summary>
    public static string Left(this string value, int length) => value.LimitLength(length);

    /// <summary>
    /// Letters without their accents: "Příliš" gives "Prilis".
    /// </summary>
    public static string RemoveDiacritics(this string value) =>
      new string(value.Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
        .ToArray())
        .Normalize(NormalizationForm.FormC);
  }
}
