using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Conversion;
using Obtarel.Extensions;
using Obtarel.Pmu.C37_118.Messages;

namespace Obtarel.Pmu.C37_118.Serializers
{
	public class TimestampSerializer
	{
		/*
		 *  SOC:     32-bit unsigned count of seconds since the Unix time base
		 *  FRACSEC: lower 24 bits hold the fraction of second in timebase units,
		 *           the upper 8 bits hold flags:
		 *             0x40: Leap second direction, add = "0", delete = "1"
		 *             0x20: Leap second occurred
		 *             0x10: Leap second pending
		 *             0x0F: Time quality code
		 */

		public static Timestamp Deserialize( uint unixSecondOfCentury, uint fracSecAndTimeQualityRaw, uint timebase , bool roundToNearestMs = true )
		{
			// Decompose the flags byte
			var flagsByte = ( byte ) ( ( fracSecAndTimeQualityRaw & 0xFF000000 ) >> 24 );
			
			// The raw fraction
			var secondFractionRaw = ( fracSecAndTimeQualityRaw & 0x00FFFFFF );

			double fraction = 1E9 / timebase;
			uint adjusted;

			if ( roundToNearestMs )
			{
				adjusted = RoundNsToNearesMs( secondFractionRaw * fraction );
			}
			else
			{
				adjusted = ( uint ) Math.Round( secondFractionRaw * fraction );
			}

			var leaps = ParseLeapSecondInfo( flagsByte );
			var quality = ParseTimeQualityInfo(flagsByte);
			
			return new Timestamp(unixSecondOfCentury , adjusted , leaps , quality);
		}

		static uint RoundNsToNearesMs( double nanoseconds )
		{
			return ( uint )Math.Round( nanoseconds / 1000000.0d ) * 1000000;
		}

		static TimeQualityInfo ParseTimeQualityInfo(byte timequalityRaw)
		{
			var qualityBits = timequalityRaw & 0x0F;//0000 1111

			var currentclockstatus = TimestampQuality.NormalOperationClockLocked;
			if ( qualityBits > 11 )
			{
				currentclockstatus = TimestampQuality.FaultTimeNotReliable;
			}
			else
			{
				currentclockstatus = (TimestampQuality)qualityBits;
			}

			return new TimeQualityInfo( currentclockstatus );
		}
		static LeapSecondInfo ParseLeapSecondInfo(byte timequalityRaw)
		{
			bool leapOccurred = timequalityRaw.AreBitsSet((Bits)0x20);
			bool leapPending = timequalityRaw.AreBitsSet((Bits)0x10);
			var leapDirection = LeapSecondDirection.None;
			if (leapOccurred || leapPending)
			{
				var direction_bit = timequalityRaw.AreBitsSet((Bits)0x040);
				leapDirection = direction_bit ? LeapSecondDirection.Delete : LeapSecondDirection.Add;
			}
			return new LeapSecondInfo(leapDirection,leapPending,leapOccurred);
		}

		public static Timestamp Deserialize( IIndexable< byte > data , uint timebase , bool roundToNearestMs = true )
		{
			if ( data.Length < 8 )
			{
				throw new ArgumentOutOfRangeException( "data must contain at least 8 bytes to deserialize a timestamp" );
			}

			var unixtime = BigEndian.ToUInt32( data , 0 );
			var fracSecAndTimeQualityRaw = BigEndian.ToUInt32( data , 4 );
			return TimestampSerializer.Deserialize(unixtime , fracSecAndTimeQualityRaw, timebase, roundToNearestMs );
		}

		public static void Serialize(IList<byte> output , Timestamp timestamp , uint timebase )
		{
			// Make sure we work with millsecond-rounded timestamps
			var time = timestamp.DateTimeRoundedUTC;
			// Convert fraction to integer value
			int raw = ( int ) ( Math.Round( timestamp.FractionOfSecond * timebase , 0, MidpointRounding.AwayFromZero ).LimitTo( 0 , 0xFFFFFF ) );
			
			var totalSeconds = UnixTimeTag.DateTimeUTCToUnixTimeNoMs(time);

			SetTimeQualityFlags(timestamp, ref raw);// time status code
			SetLeapSecondFlags(timestamp, ref raw);

			// Write bytes
			BigEndian.AppendBytes( totalSeconds , output );
			BigEndian.AppendBytes( ( uint ) raw , output );
		}

		private static void SetLeapSecondFlags(Timestamp timestamp, ref int secondFractionRaw)
		{

				// set leap second flags - upper 4 bits of the flags byte
				if (timestamp.LeapSecondInfo.Direction!=LeapSecondDirection.None)
				{
					int leapSecondFlags = 0;
						
					//leap second direction flags
					if (timestamp.LeapSecondInfo.Direction == LeapSecondDirection.Delete)
					{
						leapSecondFlags = leapSecondFlags.SetBits((Bits)0x40);
					}

					if (timestamp.LeapSecondInfo.Occurred)
					{
						leapSecondFlags = leapSecondFlags.SetBits((Bits)0x20);
					}

					if (timestamp.LeapSecondInfo.Pending)
					{
						leapSecondFlags = leapSecondFlags.SetBits((Bits)0x10);
					}

					secondFractionRaw = (secondFractionRaw | ((leapSecondFlags & 0xF0) << 24));
				}

		}

		private static void SetTimeQualityFlags(Timestamp timestamp, ref int secondFractionRaw)
		{
			// set time quality flags - lower 4 bits of the flags byte
			if (timestamp.TimeQualityInfo.ClockStatus != TimestampQuality.NormalOperationClockLocked)
			{
				int timequalitybits = ((int)timestamp.TimeQualityInfo.ClockStatus);
				secondFractionRaw = (secondFractionRaw | ((timequalitybits & 0x0f) << 24));
			}
		}
	}
}
