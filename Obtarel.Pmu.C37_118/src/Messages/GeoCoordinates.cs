/*
 * Holds optional latitude, longitude and elevation values. Two instances are equal when latitude
 * and longitude are each either missing on both sides or differ by less than 0.001; Elevation is
 * not compared.
 */
using System;
using Obtarel.Pmu.C37_118.Serializers;
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
	[ProtoContract( ImplicitFields = ImplicitFields.AllFields )]
	public class GeoCoordinates : IEquatable< GeoCoordinates >
	{
		public decimal? Latitude { get; set; }

		public decimal? Longitude { get; set; }

		public decimal? Elevation { get; set; }

		#region IEquatable<GeoCoordinates> Members

		public bool Equals( GeoCoordinates other )
		{
			if ( other == null )
				return false;

			if ( this == other )
				return true;

			// Use a trivial epsilon comparison always for coordinates (3 decimal places)
			return( Latitude.HasValue ? ( other.Latitude.HasValue && Math.Abs( Latitude.Value - other.Latitude.Value ) < 0.001M ) : other.Latitude == null ) &&
				( Longitude.HasValue ? ( other.Longitude.HasValue && Math.Abs( Longitude.Value - other.Longitude.Value ) < 0.001M ) : other.Longitude == null );
		}

		public override bool Equals( object obj )
		{
			return Equals( obj as GeoCoordinates );
		}

		public override int GetHashCode()
		{
			int h = 37;
			// The hash depends only on which values are present, so values equal within the
			// tolerance always hash alike; both present gives 794819, and both missing gives 629.
			if ( Latitude.HasValue ) h = ( h * 13 + 1 );
			h *= 17;
			if ( Longitude.HasValue ) h = ( h * 97 + 1 );
			return h;
		}

		#endregion
	}
}
