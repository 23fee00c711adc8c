using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Obtarel.Checksums;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Parsing;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{
	public struct FrameSerializerContext
	{
		private readonly VersionedFrameType     _frameType;
		private readonly ushort                 _pmuId;
		private readonly ConfigurationFrame     _config;
		private readonly Timestamp _timestamp;

	    public VersionedFrameType FrameType
	    {
	        get { return _frameType; }
	    }

	    public ushort PmuId
	    {
	        get { return _pmuId; }
	    }

	    public ConfigurationFrame CurrentConfig
	    {
	        get { return _config; }
	    }

		public Timestamp Timestamp
	    {
	        get { return _timestamp; }
	    }


	    public FrameSerializerContext( ConfigurationFrame config , VersionedFrameType frameType , ushort pmuId , Timestamp timestamp )
	    {
	        _config = config;
	        _frameType = frameType;
	        _pmuId = pmuId;
	        _timestamp = timestamp;
	    }
	}

	public class FrameSerializer
	{
		public const int MinDataLength = 16;
		public const byte StartingCookie = 0xAA;
		public const int HeaderLength = 14;
		public const int CrcLength = 2;

		public static int GetDataLengthOnly( int totalLength )
		{
			return totalLength - FrameSerializer.HeaderLength - FrameSerializer.CrcLength;
		}
	}

	/// <summary>
	/// A serializer that uses an <see cref="IFrameBodySerializer{T}"/> to both serialize and
	/// deserialize whole frames in one go.
	/// </summary>
	public class FrameSerializer<T> where T : FrameBase
	{
		private readonly ILog Log;

		private readonly IFrameBodySerializer<T> _bodySerializer;
		
		#region creation

		public FrameSerializer( IFrameBodySerializer<T> bodySerializer )
		{
			_bodySerializer = bodySerializer;
			Log = LogManager.GetLogger( GetType() );
		}

		#endregion /creation

		public IIndexable< byte > Serialize( T instance , ConfigurationFrame config )
		{
			var output = new List< byte >( 32 );
			
			// 14 byte header //

			// Start characters
			output.Add( FrameSerializer.StartingCookie );

			// Frame type and protocol version of the message being serialized
			var cookie = ( byte ) ( ( int ) instance.VersionedFrameType.Type << 4 | ( int ) instance.VersionedFrameType.Version & 7 );
			output.Add( cookie );

			// Frame length
			output.Add( 0 );
			output.Add( 0 );
			
			// PMU ID code
			BigEndian.AppendBytes( instance.SourceId , output );

			// Write timestamp
			TimestampSerializer.Serialize( output , instance.Timestamp , config.Timebase );

			var ctx = new FrameSerializerContext( config , instance.VersionedFrameType , instance.SourceId , instance.Timestamp );

			// Now serialize the rest of the frame
			_bodySerializer.SerializeFrameBody( output , instance , ctx );
			
			// Update frame size
			var size = ( ushort ) ( output.Count + FrameSerializer.CrcLength );
			if ( output.Count > 0xFFFF )
			{
				throw new InvalidOperationException( "Frame {0} too large ({1} bytes)".FormatWith( instance.VersionedFrameType , output.Count ) );
			}
			BigEndian.CopyBytes( size , output , 2 );

			// Add in the checksum
			var crc = CrcCCITT.Calculate( output );
			BigEndian.AppendBytes( crc , output );

			// Done
			return output.AsIndexable();
		}

	    public ParserResultLite< T > Deserialize( IIndexable< byte > data , ConfigurationFrame config )
		{
			// Buffer too short?
			if ( data.Length < FrameSerializer.MinDataLength )
			{
				return ParserResultLite< T >.NotEnoughData;
			}
			
			// Oops...
			if ( data[ 0 ] != FrameSerializer.StartingCookie )
			{
				return ParserResultLite< T >.UnsupportedData;
			}

			// Check frame version
			var cookie = data[ 1 ];
			var type = ( FrameType ) ( ( cookie & 0xF0 ) >> 4 ); // More or less guaranteed to succeed
			var version = ( ProtocolVersion ) ( cookie & 0x0F );

			if ( version != ProtocolVersion.V1_2005 && version != ProtocolVersion.V2_2011 )
			{
				Log.Info( "Unsupported protocol version ({0})".FormatWith( version ) );
				return ParserResultLite< T >.UnsupportedData;
			}
			
			// Frame length
			var size = BigEndian.ToUInt16( data , 2 ); 

			// A frame can never be shorter than its header and checksum
			if ( size < FrameSerializer.MinDataLength )
			{
				return ParserResultLite< T >.UnsupportedData;
			}

			if ( data.Length < size )
			{
				// We don't have enough data yet
				return ParserResultLite< T >.NotEnoughData;
			}

			var ft = new VersionedFrameType( type , version );

			// Actually let's check what the body serializer allows
			if ( _bodySerializer.CanSerialize( ft ) == false )
			{
				return ParserResultLite< T >.UnsupportedData;
			}

			// Frame checksum/crc
			var length = size - FrameSerializer.CrcLength;
			var crc = CrcCCITT.Calculate( data , 0 , length );
			var expected = BigEndian.ToUInt16( data , length );

			if ( crc != expected )
			{
				return new ParserResultLite< T >( ParserResultType.UnsupportedData , default( T ) , 1 );
			}

			var timestamp = TimestampSerializer.Deserialize( data.Offset( 6 ) , config.Timebase );
			var ctx = new FrameSerializerContext( config , ft , BigEndian.ToUInt16( data , 4 ) , timestamp );
            var dataLength = FrameSerializer.GetDataLengthOnly(size);
			var body = data.Offset( FrameSerializer.HeaderLength , dataLength );

			var result = _bodySerializer.DeserializeFrameBody( body , ctx );

			// Make sure the body serializer returned a proper count
			if ( result.IsSuccess )
			{
				if ( result.NextOffset != dataLength )
				{
					Log.Warn( "Expected body length to be {0}, but body serializer {1} returned {2}".FormatWith( dataLength , _bodySerializer.GetType() , result.NextOffset ) );
					return ParserResultLite< T >.UnsupportedData;
				}

				// Add in the start of the frame
				var totalRead = FrameSerializer.MinDataLength + result.NextOffset;
				result = ParserResultLite< T >.Success( result.Value , totalRead );
			}
			
			return result;
		}
	}
}
