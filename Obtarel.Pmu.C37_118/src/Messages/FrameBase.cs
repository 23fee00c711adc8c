using System;
using Obtarel.Extensions;
using ProtoBuf;

namespace Obtarel.Pmu.C37_118.Messages
{
	/// <summary>
	/// This is the common base type for all C37.118-2011 message types.
	/// </summary>
	[ProtoContract(ImplicitFirstTag = 50, ImplicitFields = ImplicitFields.AllFields)]
	[ProtoInclude( 1 , typeof ( ConfigurationFrame ) )]
	[ProtoInclude( 2 , typeof ( DataFrame ) )]
	[ProtoInclude( 3 , typeof ( HeaderFrame ) )]
	public class FrameBase
	{
		#region fields

		private readonly VersionedFrameType _frameType;
		private readonly ushort _sourceId;
		private readonly Timestamp _timestamp;
		private Timestamp _timeReceived;

		#endregion /fields

		#region Properties

		/// <summary>
		/// The <see cref="Messages.FrameType">frame type</see> and <see cref="ProtocolVersion"/>
		/// of this message.
		/// </summary>
		public VersionedFrameType VersionedFrameType
		{
			get { return _frameType; }
		}

		/// <summary>
		/// The valid (non-zero) PMU id associated with the <see cref="FrameType"/>, or
		/// the PDC id when used in conjunction with a PDC Configuration frame
		/// </summary>
		public ushort SourceId
		{
			get { return _sourceId; }
		}

		/// <summary>
		/// The timestamp as reported by PMU sensor, or in the case of data frame,
		/// is the timetag the data frame is intended for. For non-timetag data frames, nothing is recorded.
		/// </summary>
		public Timestamp Timestamp
		{
			get { return _timestamp; }
		}

		/// <summary>
		/// Recorded simply when a frame is received, this is the local receive time.
		/// </summary>
		public Timestamp TimeReceived
		{
			get { return _timeReceived; }
			set { _timeReceived = value; }
		}

		#endregion /Properties

		#region Creation

		/// <summary>
		/// To be used by derived classes directly.
		/// </summary>
		public FrameBase( VersionedFrameType type , ushort id , Timestamp timestamp )
		{
			this._frameType = type;
			this._sourceId = id;
			this._timestamp = timestamp;
			this._timeReceived = new Timestamp( TimeProvider.UtcNow ); 
		}

		#endregion /Creation

		
	}
}
