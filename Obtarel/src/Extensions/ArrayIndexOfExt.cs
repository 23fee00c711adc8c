/*
 * Position of an item in an array, or -1.
 */
namespace Obtarel.Extensions
{
  public static partial class ListExt
  {
    public static int IndexOf<T>(this T[] array, T item) => System.Array.IndexOf(array, item);
  }
}
