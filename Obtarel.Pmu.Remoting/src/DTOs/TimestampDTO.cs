/*
 * Protobuf inter-process message with id 43 holding a Timestamp's five fields; From copies them
 * from the entity, and ToString formats the counter, the ticks and the UTC time.
 */
using System;
using ProtoBuf;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.DTOs
{
	[Serializable]
	[ProtoContract]
	[ProtoInterProc( 43 )]
	public class TimestampDTO : IInterProcMessage
	{

		/// <summary>
		/// Fixed protobuf tags 1 to 5; changing one stops data encoded earlier from mapping onto
		/// its property.
		/// </summary>
		[ProtoMember( 1 )]
		public virtual long TimeReceived { get; set; }
		[ProtoMember( 2 )]
		public virtual long MessageCounter { get; set; }
		[ProtoMember( 3 )]
		public virtual long ReportedTicks { get; set; }
		[ProtoMember( 4 )]
		public virtual long QualityInfo { get; set; }
		[ProtoMember( 5 )]
		public virtual GpsStatus GpsStatus { get; set; }

		public TimestampDTO() {}

		public TimestampDTO( long timeReceived, long messageCounter, long reportedTicks, long qualityInfo, GpsStatus gpsStatus )
		{
			TimeReceived = timeReceived;
			MessageCounter = messageCounter;
			ReportedTicks = reportedTicks;
			QualityInfo = qualityInfo;
			GpsStatus = gpsStatus;
		}

		/// <summary>
		/// Copies each property by name; a null source throws NullReferenceException.
		/// </summary>
		public static TimestampDTO From ( Timestamp source )
		{
			return new TimestampDTO {
				MessageCounter = source.MessageCounter,
				QualityInfo = source.QualityInfo,
				ReportedTicks = source.ReportedTicks,
				TimeReceived = source.TimeReceived,
				GpsStatus = source.GpsStatus };
		}

		/// <summary>
		/// Shows ReportedTicks twice, raw and through ToDateTimeUtc, in the sortable s format with
		/// seconds and no zone.
		/// </summary>
		public override string ToString ()
		{
			return "[Counter:{0}, ReportedTicks:{1}, UTC time:{2:s}]".FormatWith( MessageCounter, ReportedTicks, ReportedTicks.ToDateTimeUtc() );
		}
	}
}
