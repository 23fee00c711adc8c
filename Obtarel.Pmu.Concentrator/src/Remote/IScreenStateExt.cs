/*
 * Treats a screen state as synchronized only when stored screen data has a bitmap matching the
 * current screen number.
 */
namespace Obtarel.Pmu.Concentrator.Remote
{
  public static class IScreenStateExt
  {
    public static bool IsSynchronized(this IScreenState @this)
    {
      return @this.LastScreenData != null
             && @this.LastScreenData.Bitmap != null
             && @this.CurrentScreenNo == @this.LastScreenData.ScreenCode;
    }
  }
}
