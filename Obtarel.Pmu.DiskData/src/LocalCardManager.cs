/*
 * Serves PMU packets recorded on the local SD cards listed in the settings. A single
 * LocalCardManager, built once through its private constructor, loads the settings and keeps a
 * PmuLocalCardManager per PMU id. Each per-PMU manager filters the configured cards by target PMU
 * and sorts them by time. A time query first resolves to frame ranges from each overlapping card,
 * and then each range's counter span is read back through SdFile. Packets requested at 50 or 60
 * fps are returned whole, and other rates have their data frames thinned. A settings reload clears
 * the per-PMU card list through the SettingsReloaded event.
 */
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Threading;
using System;
using System.Text;
using Obtarel.Core;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Messages;
using log4net.Core;

namespace Obtarel.Pmu.DiskData
{
    /// <summary>
    /// Only one instance per user. It is allowed to access the SDs only with one application at the time.
    /// </summary>
    public class LocalCardManager : ILocalCardManager
    {
        private readonly object _lock = new object();
        private readonly ConcurrentDictionary<int, PmuLocalCardManager> _managers = new ConcurrentDictionary<int, PmuLocalCardManager>();
        public static LocalCardManager Instance { get { return _instance; } }
        private static LocalCardManager _instance = new LocalCardManager();
        private LocalCardManager()
        {
            // Loads the card list that the per-PMU managers later read through Settings.Current.
            SettingsHelper<Settings>.Load();
        }
        public IPmuLocalCardManager GetLocalCardSingletonForPmu(int pmuId)
        {
            // Managers are kept in _managers keyed by PMU id. The factory passed to GetOrAddSafe
            // builds one bound to this parent, and _lock is given alongside it.
            return _managers.GetOrAddSafe(_lock, pmuId, () => new PmuLocalCardManager(this, pmuId));
        }
        private class PmuLocalCardManager : IPmuLocalCardManager
        {
            private readonly LocalCardManager _parent;
            private readonly int _pmuId;
            private void LogPmuInfo(params string[] messages)
            {
                // Prefixes the message with the PMU id padded to two digits, so id 7 gives
                // "[Pmu07] ". The parts are then appended without separators.
                var sb = new StringBuilder("[Pmu{0:00}] ".FormatWith(_pmuId));
                foreach (var message in messages)
                    sb.Append(message);
                Log.Info(sb.ToString());
            }

            public int PmuId
            {
                get { return _pmuId; }
            }

            private readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PmuLocalCardManager));
            private readonly TimedLock _lock = new TimedLock(typeof(PmuLocalCardManager));

            public PmuLocalCardManager(LocalCardManager parent, int pmuId)
            {
                _parent = parent;
                _pmuId = pmuId;
                // Subscribes so that a settings reload drops the current card list.
                SettingsHelper<Settings>.SettingsReloaded += InvalidateList;
            }

            public void InvalidateList()
            {
                // After this, the next CardInfo read goes through RebuildList and sees the
                // reloaded cards.
                _cardFiles = null;
            }

            /// <summary>
            /// Marked volatile so that a null written by InvalidateList from the reload event is
            /// seen by threads reading CardInfo.
            /// </summary>
            private volatile FullCardInfo _cardFiles;

            private FullCardInfo CardInfo
            {
                get
                {
                    // Reads the field once into a local, so a concurrent InvalidateList cannot
                    // turn it null between the check and the return.
                    var info = _cardFiles;
                    if (info == null)
                        info = RebuildList();
                    return info;
                }
            }


            /// <summary>
            /// Bundles the sorted card list with an overall range spanning all of the cards.
            /// </summary>
            private class FullCardInfo
            {
                private readonly FrameRange _range;
                public FrameRange FullRange { get { return _range; } }
                private readonly IIndexable<LocalCardInfo> _cardFiles;
                public IIndexable<LocalCardInfo> CardFiles { get { return _cardFiles; } }

                public FullCardInfo(IIndexable<LocalCardInfo> cardFiles)
                {
                    _cardFiles = cardFiles;
                    if (cardFiles.Length > 0)
                    {
                        // The overall range takes the earliest start and the latest end separately
                        // for time and for counter. For example, cards with counters 100-200 and
                        // 150-400 give 100-400, and gaps between cards are not excluded.
                        var startT = _cardFiles.Min(c => c.TotalRange.Time.Start);
                        var endT = _cardFiles.Max(c => c.TotalRange.Time.End);
                        var startC = _cardFiles.Min(c => c.TotalRange.Counter.Start);
                        var endC = _cardFiles.Max(c => c.TotalRange.Counter.End);
                        _range = new FrameRange(new Range<uint>(startC, endC), new Range<DateTime>(startT, endT));
                    }
                    else
                        _range = new FrameRange();
                }
            }

            private FullCardInfo RebuildList()
            {
                // Builds under the TimedLock so that concurrent rebuilds run one at a time.
                using (_lock.Acquire())
                {
                    var files = Settings
                        .Current
                        .LocalCards
                        .Where(c => c.TargetPmuID == _pmuId)
                        .OrderBy(c => c.TotalRange.Time.Start)
                        .ThenBy(c => c.TotalRange.Time.End);

                    return new FullCardInfo(files.AsIndexable());
                }
            }

            public bool ContainsData { get { return CardInfo.CardFiles.Length > 0; } }

            public IEnumerable<IRawPacket> GetPacketsByTime(Range<DateTime> timeRange, Fps fps)
            {
                // Resolves the time window to counter ranges first, then reads each range by
                // counter. Packets follow the order of the cards and of their ranges.
                return GetAvailableRangesByTime(timeRange).SelectMany(c => GetPacketsByCounter(c.Counter, fps));
            }

            public IEnumerable<IRawPacket> GetPacketsByCounter(Range<uint> counterRange, Fps fps)
            {
                // 50 and 60 fps count as full rate and return the stored packets unchanged; any
                // other rate goes through the thinning overload.
                if (fps.Value == 50 || fps.Value == 60)
                { return GetFullPacketsByCounter(counterRange); }
                else
                { return GetFullPacketsByCounter(counterRange, fps); }
            }

            private IEnumerable<IRawPacket> GetFullPacketsByCounter(Range<uint> counterRange, Fps fps)
            {
                // The step is taken from the first packet only and reused for the rest. A 50 Hz
                // grid at 10 fps gives 5, and because integer division truncates, 50 Hz at 20 fps
                // gives 2.
                int skip = -1;
                foreach (var packet in GetFullPacketsByCounter(counterRange))
                {
                    if (skip < 0)
                    {
                        skip = packet.GridFrequency / fps.Value;
                    }

                    // Each packet is copied with all fields kept except its data frames, which
                    // PickEvery reduces using the computed step.
                    yield return new RawPacket(
                        packet.PmuId,
                        packet.Timestamp,
                        packet.Status,
                        packet.FrameEvents,
                        packet.PhasorSetup,
                        packet.GridFrequency,
                        packet.DataFrames.PickEvery(skip).AsIndexable());
                }
            }

            private IEnumerable<IRawPacket> GetFullPacketsByCounter(Range<uint> counterRange)
            {
                // Only cards with a range overlapping the counter window are opened. Each SdFile
                // is disposed once its packets have been enumerated or the enumeration is
                // abandoned.
                foreach (var file in GetFilesForCounterRange(counterRange))
                {
                    using (var sdFile = new SdFile(file))
                    {
                        foreach (var packet in sdFile.GetPackets(counterRange))
                            if (packet != null)
                                yield return packet;
                    }
                }
            }

            public IEnumerable<FrameRange> GetAvailableRangesByTime(Range<DateTime> timeRange)
            {
                // Logs the query, each matching file and each range it yields, all at info level.
                LogPmuInfo("Getting ranges for range: ", timeRange.ToString());
                foreach (var file in GetFilesForTimeRange(timeRange))
                {
                    LogPmuInfo("  File: ", file.Path);
                    foreach (var range in file.GetFrameRangesForTimeRange(timeRange))
                    {
                        LogPmuInfo("  Contains: ", range.ToString());
                        yield return range;
                    }
                }
            }
            private IEnumerable<LocalCardInfo> GetFilesForTimeRange(Range<DateTime> timeRange)
            {
                // A card qualifies if any of its registered ranges overlaps the time window;
                // GetFrameRangesForTimeRange then picks that card's matching ranges.
                return CardInfo
                    .CardFiles
                    .Where(file =>
                        file.Ranges.Any(r =>
                            r.Time.IsOverlappingWith(timeRange)
                            ));
            }
            private IEnumerable<LocalCardInfo> GetFilesForCounterRange(Range<uint> range)
            {
                return CardInfo
                    .CardFiles
                    .Where(file =>
                        file.Ranges.Any(r =>
                            r.Counter.IsOverlappingWith(range)));
            }

            public FrameRange FullTimeRange { get { return CardInfo.FullRange; } }

            /// <summary>
            /// ToList returns a snapshot of all the ranges of this PMU's cards, in card order.
            /// </summary>
            public IEnumerable<FrameRange> RegisteredRanges { get { return CardInfo.CardFiles.SelectMany(c => c.Ranges).ToList(); } }
        }


    }
}
