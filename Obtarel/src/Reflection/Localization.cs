/*
 * Display names of enum values: the text of a member's [Description] attribute, or else the
 * member's name.
 */
using System.ComponentModel;

namespace Obtarel.Reflection
{
  public static class Localization
  {
    public static string GetLocalizedName<T>(T value) where T : struct
    {
      var name = value.ToString();
      var field = typeof(T).GetField(name);
      if (field == null) return name;
      var description = (DescriptionAttribute)System.Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
      return description?.Description ?? name;
    }
  }
}
