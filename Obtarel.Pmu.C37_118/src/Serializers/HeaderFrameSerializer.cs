/*
 * Writes and reads the body of V1_2005 header frames as raw text, one byte per character;
 * FrameSerializer<T> adds the header, length and checksum around it.
 */
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{
	public class HeaderFrameSerializer : IFrameBodySerializer< HeaderFrame >, IFrameBodySerializer
	{
		#region interface IFrameBodySerializer

		public bool CanSerialize( VersionedFrameType type )
		{
			return type.Type == FrameType.HeaderFrame && type.Version == ProtocolVersion.V1_2005;
		}

		public void SerializeFrameBody( List< byte > data , HeaderFrame instance , FrameSerializerContext ctx )
		{
			// We write ascii bytes, not UTF8

			for ( int i = 0 ; i < instance.HumanReadableData.Length ; i++ )
			{
				// Casting each char to a byte relies on the text having passed through
				// EnsureAsciiOnly in the HeaderFrame constructor.
				data.Add( ( byte ) instance.HumanReadableData[ i ] );
			}
		}

		public ParserResultLite< HeaderFrame > DeserializeFrameBody( IIndexable< byte > data , FrameSerializerContext ctx )
		{
			var bytes = data.ToArray();
			var res = new HeaderFrame( ctx.PmuId , ctx.Timestamp , bytes );
		
			// The whole body is text, so the full length is reported as consumed, which matches
			// the body length check in FrameSerializer<T>.
			return ParserResultLite< HeaderFrame >.Success( res , data.Length );
		}

		#endregion /interface IFrameBodySerializer
	}
}
