/*
 * Shows an enum value by the string its resource manager holds under the enum type's name followed
 * by the member's name (ChannelType.AC looks up "ChannelTypeAC"), or by the member's name when the
 * resources hold none.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Obtarel.TypeConverters
{
  public class LocalizedEnumConverter : EnumConverter
  {
    private readonly ResourceManager _resourceManager;

    public LocalizedEnumConverter(Type type, ResourceManager resourceManager)
      : base(type)
    {
      _resourceManager = resourceManager;
    }

    public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
    {
      if (destinationType == typeof(string) && value is Enum)
      {
        return _resourceManager.LocalizeEnumValue((Enum)value, culture);
      }
      return base.ConvertTo(context, culture, value, destinationType);
    }
  }

  public static partial class ResourceManagerExt
  {
    /// <summary>
    /// Members that share one value (aliases) are all looked up, so the text does
    /// not depend on which of them the value's ToString gives.
    /// </summary>
    public static string LocalizeEnumValue(this ResourceManager resourceManager, Enum value, CultureInfo culture = null)
    {
      var type = value.GetType();
      foreach (var name in Enum.GetNames(type))
      {
        if (Equals(Enum.Parse(type, name), value))
        {
          var localized = resourceManager.GetString(type.Name + name, culture);
          if (localized != null)
          {
            return localized;
          }
        }
      }
      return value.ToString();
    }
  }
}
