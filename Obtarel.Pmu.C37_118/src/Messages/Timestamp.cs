using System;
using ProtoBuf;
using Obtarel.Extensions;

namespace Obtarel.Pmu.C37_118.Messages
{
    /// <summary>
    /// Specifies synchronization timequality indicator
    /// <seealso cref="Timestamp.TimeQualityInfo"/>.
    /// </summary>
    public enum TimestampQuality
    {
        NormalOperationClockLocked = 0b0000,
        /// <summary>
        /// Less or equal to 1 ns.
        /// </summary>
        ClockWithin1ns = 0b0001,
        /// <summary>
        /// Less or equal to 10 ns.
        /// </summary>
        ClockWithin10ns = 0b0010,
        /// <summary>
        /// Less or equal to 100 ns.
        /// </summary>
        ClockWithin100ns = 0b0011,
        /// <summary>
        /// Less or equal to 1 µs.
        /// </summary>
        ClockWithin1us = 0b0100,
        /// <summary>
        /// Less or equal to 10 µs.
        /// </summary>
        ClockWithin10us = 0b0101,
        /// <summary>
        /// Less or equal to 100 µs.
        /// </summary>
        ClockWithin100us = 0b0110,
        /// <summary>
        /// Less or equal to 1000 µs.
        /// </summary>
        ClockWithin1ms = 0b0111,
        /// <summary>
        /// Less or equal to 10000 µs.
        /// </summary>
        ClockWithin10ms = 0b1000,
        /// <summary>
        /// Less or equal to 100000 µs.
        /// </summary>
        ClockWithin100ms = 0b1001,
        /// <summary>
        /// Less or equal to 1000000 µs.
        /// </summary>
        ClockWithin1s = 0b1010,
        ClockWithin10s = 0b1011,
        FaultTimeNotReliable = 0b1111
    };

    /// <summary>
    /// Timestamp contains the absolute time of the data. This parameter shows Universal Time (UTC) since time January 1, 1970 00:00 UTC, not accounting for leap seconds, similar to unix time.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public struct Timestamp
    {
        private readonly uint _unixDateTime;
        private readonly uint _nanoseconds;
        private readonly LeapSecondInfo _leapSecondInfo;
        private readonly TimeQualityInfo _timeQualityInfo;

        /// <summary>
        /// This is equal to UNIX-style time: the number of seconds that 
        /// have elapsed from 00:00:00 on January 1, 1970.
        /// </summary>
        public uint UnixSecondOfCentury
        {
            get { return _unixDateTime; }
        }

        /// <summary>
        /// The fraction of this instance of time.
        /// </summary>
        public uint Nanoseconds
        {
            get { return _nanoseconds; }
        }

        public LeapSecondInfo LeapSecondInfo
        {
            get { return _leapSecondInfo; }
        }

        public TimeQualityInfo TimeQualityInfo
        {
            get { return _timeQualityInfo; }
        }

        public DateTime DateTimeRoundedUTC
        {
            get { return UnixTimeTag.UnixTimeToDateTimeUTC(_unixDateTime, 0); }
        }

        public DateTime ToDateTime()
        {
            return UnixTimeTag.UnixTimeToDateTimeUTC(_unixDateTime, 0)
                .AddTicks((long) Math.Round(Nanoseconds / 100.0));
        }


        public double FractionOfSecond
        {
            get { return _nanoseconds / (double) UnixTimeTag.NanosecondsPerSecond; }
        }

        public Timestamp(uint unixSecondOfCentury, uint nanoseconds, LeapSecondInfo? leapSecondInfo = null, TimeQualityInfo? timeQualityInfo = null)
        {
            _unixDateTime = unixSecondOfCentury;
            _nanoseconds = nanoseconds;
            _leapSecondInfo = leapSecondInfo ?? LeapSecondInfo.NoLeapSecond;
            _timeQualityInfo = timeQualityInfo ?? TimeQualityInfo.Synchronized;
        }

        public Timestamp(DateTime dateTimeUtc, LeapSecondInfo? leapSecondInfo = null, TimeQualityInfo? timeQualityInfo = null)
        {
            var unixSecondsTruncated = dateTimeUtc.FloorToSecond();
            double fractionalSeconds = (dateTimeUtc - unixSecondsTruncated).TotalSeconds;

            // NOTE: when storing sub-tick granularity, .NET users should be aware of up to 100ns rounding problems
            // NOTE: (100ns = 1 tick, 1ns = 0.01 ticks); due to floating point arithmetics.
            var nanoseconds = fractionalSeconds * UnixTimeTag.NanosecondsPerSecond;

            _unixDateTime = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(unixSecondsTruncated);
            _nanoseconds = (uint)nanoseconds;
            _leapSecondInfo = leapSecondInfo ?? LeapSecondInfo.NoLeapSecond;
            _timeQualityInfo = timeQualityInfo ?? TimeQualityInfo.Synchronized;
        }

        public static Timestamp UtcNow
        {
            get { return new Timestamp(TimeProvider.UtcNow); }
        }

        public override string ToString()
        {
            return "{0:yyyy-MM-dd HH:mm:ss}.{1:00000}".FormatWith(DateTimeRoundedUTC, FractionOfSecond * 100000d);
        }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public struct TimeQualityInfo
    {
        private readonly TimestampQuality _clockStatus;

        public static TimeQualityInfo Synchronized
        {
            get { return new TimeQualityInfo(TimestampQuality.NormalOperationClockLocked); }
        }

        public static TimeQualityInfo Unreliable
        {
            get { return new TimeQualityInfo(TimestampQuality.FaultTimeNotReliable); }
        }

        public TimestampQuality ClockStatus { get { return _clockStatus; } }

        public TimeQualityInfo(TimestampQuality status)
        {
            _clockStatus = status;
        }
    }

    public enum LeapSecondDirection
    {
        None = 0,
        Delete = 1,
        Add = 2
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllFields)]
    public struct LeapSecondInfo
    {
        private readonly LeapSecondDirection _direction;
        private readonly bool _pending;
        private readonly bool _occurred;

        public LeapSecondDirection Direction { get { return _direction; } }
        public bool Pending { get { return _pending; } }
        public bool Occurred { get { return _occurred; } }

        public LeapSecondInfo(
            LeapSecondDirection direction = LeapSecondDirection.None,
            bool pending = false,
            bool occurred = false)
        {
            _direction = direction;
            _pending = pending;
            _occurred = occurred;
        }

        public static LeapSecondInfo NoLeapSecond
        {
            get { return new LeapSecondInfo(); }
        }
    }
}
