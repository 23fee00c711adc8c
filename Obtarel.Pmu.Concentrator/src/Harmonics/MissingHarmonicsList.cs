/*
 * Tracks communication status for harmonic-list data in 600-second slots, each held in a RangeMap
 * of HarmListCommStatus that starts empty or from a given list of status ranges. The two classes
 * hold their maps in the same way, but the extension methods work only on the legacy interface.
 * Those methods turn UTC ticks, a DateTime or Unix seconds into a slot index by integer division
 * by 600, then read, change or clear statuses through the map. Callers share and change the same
 * map instance that MissingHarmonicRanges returns.
 */
using System;
using System.Collections.Generic;
using Obtarel.Collections;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Concentrator.Harmonics
{
    class MissingHarmonicsList : IMissingHarmonicsListInternal
    {
        /// <summary>
        /// The property hands out this map itself, so status changes made through the extensions
        /// land here.
        /// </summary>
        private readonly RangeMap<HarmListCommStatus> _list;

        public RangeMap<HarmListCommStatus> MissingHarmonicRanges
        {
            get { return _list; }
        }

        /// <summary>
        /// Starts with an empty range list, so no slot has a status set yet.
        /// </summary>
        public MissingHarmonicsList()
            : this(new List<IStatusRange<HarmListCommStatus>>())
        {

        }

        public MissingHarmonicsList(List<IStatusRange<HarmListCommStatus>> list)
        {
            _list = new RangeMap<HarmListCommStatus>(list);
        }
    }

    /// <summary>
    /// Has the same storage as MissingHarmonicsList but implements the legacy interface, which is
    /// the one the extension methods below target.
    /// </summary>
    class MissingHarmonicsLegacyList : IMissingHarmonicsLegacyListInternal
    {
        private readonly RangeMap<HarmListCommStatus> _list;

        public RangeMap<HarmListCommStatus> MissingHarmonicRanges
        {
            get { return _list; }
        }

        public MissingHarmonicsLegacyList()
            : this(new List<IStatusRange<HarmListCommStatus>>())
        {

        }

        public MissingHarmonicsLegacyList(List<IStatusRange<HarmListCommStatus>> list)
        {
            _list = new RangeMap<HarmListCommStatus>(list);
        }
    }

    static class IMissingHarmonicsListInternalExtensions
    {
        public static HarmListCommStatus GetStatusForTimestamp(this IMissingHarmonicsLegacyListInternal @this, long utcTicks)
        {
            // Ticks are first turned into whole Unix seconds, then into a slot index; e.g. Unix
            // time 1,200,599 gives 1,200,599 / 600 = slot 2000.
            var idx = UnixTimeToMapIndex(UnixTimeTag.DateTimeUTCToUnixTimeNoMs(utcTicks));
            return @this.MissingHarmonicRanges.GetStatus(idx).Status;
        }

        public static void ChangeStatusForTimestamp(this IMissingHarmonicsLegacyListInternal @this, long utcTicks, HarmListCommStatus status)
        {
            var idx = UnixTimeToMapIndex(UnixTimeTag.DateTimeUTCToUnixTimeNoMs(utcTicks));
            // A one-slot range idx..idx, so only the slot holding this timestamp changes.
            @this.MissingHarmonicRanges.ChangeStatus(Range.Create(idx, idx), status);
        }

        public static void ChangeStatusForTimeRange(this IMissingHarmonicsLegacyListInternal @this, Range<long> ticksRange, HarmListCommStatus status)
        {
            // Each tick bound goes through the same seconds-to-slot conversion, so the status
            // changes in whole 600-second slots, not in exact ticks.
            var idxRange = ticksRange.Project(t => UnixTimeToMapIndex(UnixTimeTag.DateTimeUTCToUnixTimeNoMs(t)));
            @this.MissingHarmonicRanges.ChangeStatus(idxRange, status);
        }

        public static void ChangeStatusForIndexRange(this IMissingHarmonicsLegacyListInternal @this, Range<uint> idxRange, HarmListCommStatus status)
        {
            // Takes slot indices directly, with no time conversion.
            @this.MissingHarmonicRanges.ChangeStatus(idxRange, status);
        }

        public static void TrimItemsOlderThanIndex(this IMissingHarmonicsLegacyListInternal @this, uint index)
        {
            // Clears slots 0 through index - 1 and keeps slot index itself and everything after
            // it.
            @this.MissingHarmonicRanges.ClearPartial(Range.Create(0U, index - 1u));
        }

        public static uint DateTimeToMapIndex(this IMissingHarmonicsLegacyListInternal @this, DateTime time)
        {
            return UnixTimeToMapIndex(UnixTimeTag.DateTimeUTCToUnixTimeNoMs(time));
        }

        public static uint UnixTimeToMapIndex(this IMissingHarmonicsLegacyListInternal @this, UInt32 time)
        {
            return UnixTimeToMapIndex(time);
        }

        private static uint UnixTimeToMapIndex(UInt32 time)
        {
            // Integer division rounds down, so seconds 600 to 1199 all land in slot 1.
            return time/600;
        }

        public static uint MapIndexToUnixTime(this IMissingHarmonicsLegacyListInternal @this, UInt32 idx)
        {
            return MapIndexToUnixTime(idx);
        }

        private static uint MapIndexToUnixTime(UInt32 idx)
        {
            // Gives the first second of the slot, so the round trip is lossy: 1199 maps to slot 1,
            // which maps back to 600.
            return idx*600;
        }
    }
}
