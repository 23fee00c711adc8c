using System;

namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Time of one PMU packet: the device's message counter, the reported UTC ticks, the device's
    /// quality word, the GPS status and the UTC ticks at which the packet was received here. Each
    /// instance gets its own Id, so only the same instance matches by Id.
    /// </summary>
    public partial class Timestamp
    {
        public Timestamp(long messageCounter, long reportedTicks, long qualityInfo, GpsStatus gpsStatus)
            : this(TimeProvider.UtcNow.Ticks, messageCounter, reportedTicks, qualityInfo, gpsStatus)
        {
        }

        public Timestamp(long timeReceived, long messageCounter, long reportedTicks, long qualityInfo, GpsStatus gpsStatus)
        {
            TimeReceived = timeReceived;
            MessageCounter = messageCounter;
            ReportedTicks = reportedTicks;
            QualityInfo = qualityInfo;
            GpsStatus = gpsStatus;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public long TimeReceived { get; }
        public long MessageCounter { get; }
        public long ReportedTicks { get; }
        public long QualityInfo { get; }
        public GpsStatus GpsStatus { get; }
        public DateTime ReportedTimeUtc => new DateTime(ReportedTicks, DateTimeKind.Utc);

        public Timestamp SetReportedTicks(long reportedTicks) => new Timestamp(TimeReceived, MessageCounter, reportedTicks, QualityInfo, GpsStatus);

        public Timestamp SetQualityInfo(long qualityInfo) => new Timestamp(TimeReceived, MessageCounter, ReportedTicks, qualityInfo, GpsStatus);

        public Timestamp SetGpsStatus(GpsStatus gpsStatus) => new Timestamp(TimeReceived, MessageCounter, ReportedTicks, QualityInfo, gpsStatus);

        public override string ToString()
        {
            return $"[Counter:{MessageCounter}, Time:{ReportedTimeUtc:yyyy-MM-dd HH:mm:ss.fff}, GPS:{GpsStatus}]";
        }
    }
}
