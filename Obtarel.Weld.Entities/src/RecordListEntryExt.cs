/*
 * Extension helpers for record headers and firmware info: duration and stop-time checks, splitting
 * the raw firmware build word, a one-based record number and flag tests.
 */
using System;
using Obtarel;

namespace Obtarel.Weld.Entities
{
  public static class RecordListEntryExt
  {
    public static TimeSpan Duration(this IRecordListEntry @this)
    {
      if (!@this.IsStopTimeValid())
      {
        // An invalid stop time gives TimeSpan.MaxValue instead of a negative or meaningless span.
        return TimeSpan.MaxValue;
      }
      return @this.StopTime-@this.StartTime;
    }

    public static bool IsStopTimeValid(this IRecordListEntry @this)
    {
      // Valid only when the stop time is none of the three sentinel values and is not earlier than
      // the start time.
      return @this.StopTime != UnixTimeTag.MinUnixDateTime &&
             @this.StopTime != DateTime.MinValue &&
             @this.StopTime != DateTime.MaxValue &&
             @this.StopTime >= @this.StartTime;
    }

    public static int GetFwBuildOnly( this IDeviceFirmwareInfo @this )
    {
        // The low 15 bits hold the build number and bit 15 marks an unofficial build. For 0x8123
        // the build is 291, and the full string is "291.UNOFFICIAL".
        return @this.FWBuildRaw & 0x7FFF;
    }

    public static bool IsFwBuildUnofficial( this IDeviceFirmwareInfo @this )
    {
        return ( @this.FWBuildRaw & 0x8000 ) == 0x8000;
    }
    
    public static string GetFullVersionString( this IDeviceFirmwareInfo @this )
    {
        var baseVersion = @this.GetFwBuildOnly().ToString();

        if ( @this.IsFwBuildUnofficial() )
        {
            baseVersion += ".UNOFFICIAL";
        }

        return baseVersion;
    }

    public static int GetFriendlyRecordNumber(this IRecordListEntry @this)
    {
      // Native numbers count from zero, so native 0 is shown as record 1.
      return @this.RecordNumberNative + 1;
    }

    public static bool IsUnfinished(this IRecordListEntry @this)
    {
      return (@this.RecordFlags & RecordFlags.Unfinished) != 0;
    }

    public static bool IsRecovered(this IRecordListEntry @this)
    {
      return (@this.RecordFlags & RecordFlags.Recovered) != 0;
    }
  }
}
