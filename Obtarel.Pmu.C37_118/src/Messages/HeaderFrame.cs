/*
 * Represents a header frame of free text that is always tagged V1_2005, with the text reduced to
 * ASCII on construction. The byte constructor decodes the bytes as ASCII and passes the result
 * through the same filtering. CreateDefault builds a two-line text naming the build and the local
 * machine, stamped with the current time.
 */
using System;
using Obtarel.Collections;
using System.Text;
using Obtarel.Text;
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
	[ProtoContract( ImplicitFields = ImplicitFields.AllFields )]
	public class HeaderFrame : FrameBase
	{
		private readonly string _humanReadableData;

		public string HumanReadableData
		{
			get { return _humanReadableData; }
		}

		public HeaderFrame( ushort sourceId , Timestamp timestamp , string information )
			: base( new VersionedFrameType( FrameType.HeaderFrame, ProtocolVersion.V1_2005 ) , sourceId , timestamp )
		{
			// Eats all control chars
			this._humanReadableData = (information ?? "").EnsureAsciiOnly();
		}

		public HeaderFrame( ushort sourceId , Timestamp timestamp , byte[] inputData )
			: this( sourceId , timestamp , Encoding.ASCII.GetString( inputData ) )
		{
		}

		public static HeaderFrame CreateDefault( ushort pdcId )
		{
			using ( var l = StringBuilderPool.GetPooledObject1k( "CreateDefault" ) )
			{
				var sb = l.Object;
				sb.Append( "ALVEDEX PDC " );
				sb.Append( SvnInfo.FullVersion );
				sb.Append( "/" );
				sb.Append( Environment.MachineName );
				sb.AppendLine();
				sb.Append( "Visit www.alvedex.example for support information." );
				return new HeaderFrame( pdcId , Timestamp.UtcNow , sb.ToString() );
			}
		}
	}
}
