/*
 * Type converter that shows RecordType values localized through this assembly's resources.
 */
using Obtarel;

using Obtarel.TypeConverters;

namespace Obtarel.Weld.Entities
{
  public class RecordTypeTypeConverter : Obtarel.TypeConverters.LocalizedEnumConverter
  {
    public RecordTypeTypeConverter() : base( typeof(RecordType), Resources.ResourceManager )
    {}
  }
}
