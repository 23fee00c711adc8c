/*
 * Core of GpsLocation: a name, an optional description and coordinates in degrees, with an Id that
 * only this type or a derived one can set.
 */
namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// A named place in degrees of latitude and longitude. Id 0 means not yet stored.
    /// </summary>
    public partial class GpsLocation
    {
        /// <summary>
        /// Leaves every property at its default, so derived types, or code that creates objects
        /// without arguments, can build an empty location.
        /// </summary>
        protected GpsLocation()
        {
        }

        /// <summary>
        /// Chains to the four-argument constructor with a null description.
        /// </summary>
        public GpsLocation(string name, double latitude, double longitude) : this(name, null, latitude, longitude)
        {
        }

        public GpsLocation(string name, string description, double latitude, double longitude)
        {
            Name = name;
            Description = description;
            Latitude = latitude;
            Longitude = longitude;
        }

        public virtual int Id { get; protected set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual double Latitude { get; set; }
        public virtual double Longitude { get; set; }

        public override string ToString() => $"{Name} ({Latitude:0.000000}, {Longitude:0.000000})";
    }
}
