/*
 * Turns record types, quantities and units into display text from this assembly's resources. A
 * unit is first mapped to a neutral English name, which is then looked up under the "Unit" prefix;
 * if no resource exists, the neutral name itself is returned.
 */
using Obtarel;
using Obtarel.TypeConverters;

namespace Obtarel.Weld.Entities
{
  public class Localization
  {
    public string GetOrNeutral( string prefix, string value )
    {
      // The key is the prefix joined to the value: "Unit" and "Volts" give "UnitVolts".
      var resKey = prefix + value;
      var localized = Resources.ResourceManager.GetString( resKey );
      
      if ( localized != null )
      {
        // Null is the signal that the key is missing, and the unlocalized value is returned
        // instead.
        return localized;
      }
      return value;
    }

    public string GetRecordDescription( IRecordListEntry entry )
    {
      var typeName = GetRecordType( entry.RecordType );
      // The template gets, in order, the one-based record number, the torch number, the localized
      // record type and the start time.
      return Resources.RecordDescriptionTemplate.FormatWith(
        entry.GetFriendlyRecordNumber(),
        entry.TorchNumber,
        typeName,
        entry.StartTime
        );
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public string GetQuantity( QuantityType quantity )
    {
      return Resources.ResourceManager.LocalizeEnumValue( quantity );
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public string GetRecordType( RecordType recordType )
    {
      return Resources.ResourceManager.LocalizeEnumValue( recordType );
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public string GetUnitForQuantity( QuantityType quantity )
    {
      var neutral = GetUnitForQuantityNeutral( quantity );
      return GetOrNeutral( "Unit", neutral );
    }

    public string GetUnitForQuantityNeutral( QuantityType quantity )
    {
      switch( quantity )
      {
      case QuantityType.Voltage:
        return "Volts";
      case QuantityType.Current:
        return "Amps";
      case QuantityType.Frequency:
        return "Hertz";
      // Any other quantity maps to "Unknown", which still goes through the "Unit" lookup in
      // GetUnitForQuantity.
      default:
        return "Unknown";
      }
    }
  }
}
