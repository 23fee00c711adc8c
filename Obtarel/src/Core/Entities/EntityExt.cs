/*
 * Copies of entities.
 */
namespace Obtarel.Core.Entities
{
  public static class EntityExt
  {
    /// <summary>
    /// A member-by-member copy; referenced objects are shared, not copied.
    /// </summary>
    public static T ShallowCopy<T>(this T entity) where T : class
    {
      return (T)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(entity, null);
    }
  }
}
