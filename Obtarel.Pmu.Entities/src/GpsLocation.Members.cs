using System;
using System.Globalization;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// The street address found for a location, the invalid location (0, 0 or not a number) that a
    /// device without a fix reports, and comparisons.
    /// </summary>
    public partial class GpsLocation
    {
        /// <summary>
        /// Degrees within which two locations count as the same place (about 10 m).
        /// </summary>
        public const double AlmostEqualToleranceDegrees = 0.0001;

        public virtual string Address { get; set; }

        /// <summary>
        /// A new invalid location on each read, so a caller that changes it changes no other.
        /// </summary>
        public static GpsLocation Invalid => new GpsLocation(null, 0.0, 0.0);

        public virtual GpsLocation Clone() => (GpsLocation)MemberwiseClone();
    }

    public static class GpsLocationExt
    {
        public static bool IsInvalid(this GpsLocation location)
            => location == null || double.IsNaN(location.Latitude) || double.IsNaN(location.Longitude)
               || (location.Latitude == 0.0 && location.Longitude == 0.0);

        public static bool IsAlmostEqualTo(this GpsLocation location, GpsLocation other)
        {
            if (location == null || other == null)
                return location == other;
            return Math.Abs(location.Latitude - other.Latitude) <= GpsLocation.AlmostEqualToleranceDegrees
                   && Math.Abs(location.Longitude - other.Longitude) <= GpsLocation.AlmostEqualToleranceDegrees;
        }

        public static string ToLatLngString(this GpsLocation location)
            => string.Format(CultureInfo.InvariantCulture, "{0:0.000000},{1:0.000000}", location.Latitude, location.Longitude);
    }
}
