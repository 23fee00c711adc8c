/*
 * Converts between calendar date-times and Unix time. It builds a time tag whose base offset is
 * the tick count of 1970-01-01, then reads it back either as a seconds value or as a DateTime of a
 * chosen kind.
 */
using System;
using System.Runtime.Serialization;
using Obtarel.Systems;

namespace Obtarel
{
	[Serializable]
	[CLSCompliant( false )]
	public class UnixTimeTag : TimeTagBase
	{
		public static readonly DateTime MinUnixDateTime = new DateTime( 1970, 1, 1, 00, 00, 00 );
		public static readonly long UnixDateOffsetTicks = MinUnixDateTime.Ticks;

		public static DateTime UnixTimeToDateTimeUTC(
			uint unixTime,
			uint ms = 0 )
		{
			var unixDateTag = new UnixTimeTag( seconds: unixTime, ms: ms );
			return unixDateTag.ToDateTime( DateTimeKind.Utc );
		}

		public static uint DateTimeUTCToUnixTimeNoMs( DateTime datetime )
		{
			var unixTimeTag = new UnixTimeTag( datetime );
			// The uint cast keeps no fractional seconds.
			return ( uint )unixTimeTag.Value;
		}

		public static uint DateTimeUTCToUnixTimeNoMs( long ticks )
		{
			var unixTimeTag = new UnixTimeTag( ticks.ToDateTimeUtc() );
			return ( uint )unixTimeTag.Value;
		}

		public UnixTimeTag( DateTime dateTime )
			: this( new Ticks( dateTime ) ) { }

		public UnixTimeTag( double seconds )
			: base( UnixDateOffsetTicks, seconds ) { }

		[CLSCompliant( false )]
		public UnixTimeTag( uint seconds )
			: base( UnixDateOffsetTicks, ( double )seconds ) { }

		[CLSCompliant( false )]
		public UnixTimeTag( uint seconds, uint ms )
			: base( UnixDateOffsetTicks, seconds + ( ms / 1000d ) ) { }

		public UnixTimeTag( Ticks timestamp )
			: base( UnixDateOffsetTicks, timestamp ) { }

		protected UnixTimeTag( SerializationInfo info, StreamingContext context )
			: base( info, context ) { }
	}
}
