/*
 * Outcome of an address lookup for a location, with Working as the zero value.
 */
namespace Obtarel.Pmu.Concentrator.GpsLocationTracking
{
    public enum GeocoderResultType
    {
        Working = 0,
        UnknownError = 1,
        ServiceUnavailable = 2,
        InvalidLocation = 3,
        UnknownAddress = 4,
        AddressFound = 5
    }
}
