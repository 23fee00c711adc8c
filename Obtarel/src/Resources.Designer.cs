/*
 * Strongly typed access to the strings of Resources.resx.
 */
namespace Obtarel
{
  internal class Resources
  {
    private static global::System.Resources.ResourceManager resourceMan;

    internal static global::System.Resources.ResourceManager ResourceManager =>
      resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("Obtarel.Resources", typeof(Resources).Assembly));

    internal static global::System.Globalization.CultureInfo Culture { get; set; }

    internal static string CalculatingTimeRemaining => ResourceManager.GetString("CalculatingTimeRemaining", Culture);

    internal static string LessThanASecond => ResourceManager.GetString("LessThanASecond", Culture);

    internal static string ParserNotEnoughData => ResourceManager.GetString("ParserNotEnoughData", Culture);

    internal static string RedoMenuText => ResourceManager.GetString("RedoMenuText", Culture);

    internal static string UndoMenuText => ResourceManager.GetString("UndoMenuText", Culture);
  }
}
