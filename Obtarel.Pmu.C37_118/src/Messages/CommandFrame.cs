/*
 * Represents a command frame that is always tagged as protocol version V1_2005. It carries a
 * command type, an optional custom type code and the bytes of any extended data, which it exposes
 * as an indexable view. ToString previews up to 256 bytes of that data as sanitized ASCII.
 */
using System;
using Obtarel.Collections;
using ProtoBuf;
using Obtarel.Text;

namespace Obtarel.Pmu.C37_118.Messages
{
	[ProtoContract( ImplicitFields = ImplicitFields.AllFields )]
	public class CommandFrame : FrameBase
	{
		private readonly CommandType	_type;

		private readonly ushort? _customTypeCode;
		private readonly byte[] _extendedData;

		public ushort? CustomTypeCode { get { return _customTypeCode; } }
		public CommandType CommandType { get { return _type; } }
		public IIndexable< byte > ExtendedData { get {
			return _extendedData.AsIndexable();
		} }

		#region Creation

		public CommandFrame( ushort sourceId , Timestamp timestamp , CommandType type , IIndexable< byte > data = null, ushort? customTypeCode = null )
			: base( new VersionedFrameType( FrameType.CommandFrame, ProtocolVersion.V1_2005 ) , sourceId , timestamp )
		{
			_type = type;
			_customTypeCode = customTypeCode;
			// Null becomes an empty array, so ExtendedData and the Length check in ToString always
			// have an array to work on.
			_extendedData = data != null ? data.ToArray() : new byte[ 0 ];
		}

		#endregion /creation


		public override string ToString()
		{
			return "CommandFrame (Src:{0}, Type:{1}){2}".FormatWith( this.SourceId , this._type ,
				_extendedData.Length != 0 ? this.ExtendedData.Take( 256 ).ToAsciiSanitizedString() : "" );
		}
	}
}
