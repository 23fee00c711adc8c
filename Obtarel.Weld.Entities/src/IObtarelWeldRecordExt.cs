/*
 * Builds a record's display description from its header through a Localization instance, created
 * anew on each call.
 */
namespace Obtarel.Weld.Entities
{
  public static class IObtarelWeldRecordExt
  {
    public static string GetDescription(this IObtarelWeldRecord @this)
    {
      var header = @this.Header;
      var localization = new Localization();
      return localization.GetRecordDescription( header );
    }
  }
}
