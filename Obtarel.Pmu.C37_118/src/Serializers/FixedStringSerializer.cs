using System;
using System.Text;
using Obtarel.Collections;
using Obtarel.Text;

namespace Obtarel.Pmu.C37_118.Serializers
{
	public class FixedStringSerializer
	{
		public static IIndexable< byte > Serialize( string value , int targetLength = 16 )
		{
			value = value ?? "";

			// Make sure it only contains the proper chars
			value = value.EnsureAsciiOnly();

			// Make sure the string is exactly targetLength characters long
			if ( value.Length > targetLength )
			{
				// Trim to max
				value = value.Substring( 0 , targetLength );
			}
			if ( value.Length < targetLength )
			{
				value += new string( ' ' , targetLength - value.Length );
			}

			// Convert to ASCII array
			return value.ToAsciiArray().AsIndexable();
		}

		public static string Deserialize( IIndexable< byte > input , int targetLength = 16 )
		{
			var  sb = new StringBuilder( 16 );

			// Terminate at the first 0, skip lower-code chars
			foreach ( var e in input.Take( targetLength ) )
			{
				if ( e == 0 )
				{
					break;
				}

				if ( e >= 0x20 && e <= 0x7e )
				{
					sb.Append( ( char ) e );
				}
				else
				{
					sb.Append( '?' );
				}
			}
			return sb.ToString();
		}
	}
}
