using System;
using System.Collections.Generic;
using System.Linq;
using Obtarel.Pmu.Entities;
using Obtarel.Collections;
using Obtarel.Extensions;
using log4net;

namespace Obtarel.Pmu.Analysis.Prony
{
	/// <summary>
	/// Tuning values for ModeTracker. A null MaxTrackers means three times the maximum number of
	/// input modes.
	/// </summary>
	public class ModeTrackerOptions
	{
		/// <summary>Max number of trackers. Note that this should allow for some "lost" modes to still keep track, so the bigger number the better.
		/// Defaults to 3x number of modes you have.</summary>
		public int? MaxTrackers { get; set; }
		/// <summary>If mode isn't visible in a time frame (window) for this long, it is considered "lost" - or "inactive". If it's still not found after this much time then
		/// a new mode is spawned in this place</summary>
		public int InactiveStepsThreshold { get; set; }
		/// <summary>Tracked mode is considered "active" only if it's present in at least this many time frames (windows)</summary>
		public int ActiveStepsThreshold { get; set; }
		/// <summary>Whenever we finally find estimation for a mode, we fill the queue with it</summary>
		public int ModeQueueLength { get; set; }
		/// <summary>Once a tracked mode is discovered (active) after it was not visible (inactive) for some number of time frames (windows), the mode gets filled up all of those
		/// not detected time frames (windows) with their (pseudo) estimation. This value represent number of cycles of given tracked mode that will be filled in on each such change.</summary>
		public double CyclesToHide { get; set; }
		/// <summary>Probability thresholds for modes tracking.</summary>
		public ProbabilityThresholds Thresholds { get; set; }
		/// <summary>
		/// Defaults: 30 skipped steps before a tracker goes inactive, 10 steps to count as active,
		/// a queue of 10, and 2 cycles hidden.
		/// </summary>
		public ModeTrackerOptions()
		{
			MaxTrackers = null;
			InactiveStepsThreshold = 30;
			ActiveStepsThreshold = 10;
			ModeQueueLength = 10;
			CyclesToHide = 2;
		}
	}

	/// <summary>
	/// This class is responsible for storing probability thresholds for modes tracking.
	/// </summary>
	public class ProbabilityThresholds
	{
		/// <summary>
		/// The PMU data stream rate (frames per second).
		/// </summary>
		public readonly int Fps;
		/// <summary>
		/// The max frequency that the Prony analysis predicts.
		/// </summary>
		public readonly double MaxFreq;
		/// <summary>
		/// The max magnitude that the Prony analysis predicts.
		/// </summary>
		public readonly double MaxMag;
		/// <summary>
		/// The magnitude factor to be considered during probability calculation.
		/// </summary>
		public readonly double MagFactor;
		/// <summary>
		/// The max sigma that the Prony analysis predicts.
		/// </summary>
		public readonly double MaxSigma;
		/// <summary>
		/// The sigma factor to be considered during probability calculation.
		/// </summary>
		public readonly double SigmaFactor;
		/// <summary>
		/// Default thresholds for a 10 fps dataset.
		/// </summary>
		public static readonly ProbabilityThresholds Default10FPS = new ProbabilityThresholds(10);

		public ProbabilityThresholds(int fps, double maxfreq, double maxmag, double maxsigma, double magFactor, double sigmaFactor)
		{
			this.Fps = fps;
			this.MaxFreq = maxfreq;
			this.MaxMag = maxmag;
			this.MaxSigma = maxsigma;
			this.MagFactor = magFactor;
			this.SigmaFactor = sigmaFactor;
		}

		/// <summary>
		/// Defaults: max frequency 0.06, max magnitude 0.7, max sigma 2, magnitude factor 0.1 and
		/// sigma factor 0.01. The frame rate is supplied by the caller.
		/// </summary>
		public ProbabilityThresholds(int fps)
			: this(fps, 0.06, 0.7, 2e0, 0.1, 0.01)
		{
		}
	}


	public class ModeTracker
	{
		/// <summary>
		/// Frequency bands (lower, upper) for each mode index. Neighbouring bands overlap, so a
		/// frequency can fall in more than one band.
		/// </summary>
		private static readonly Tuple<double, double>[] _modeWindows =
		{
			Tuple.Create(0.05, 0.15),
			Tuple.Create(0.1, 0.3),
			Tuple.Create(0.22, 0.38),
			Tuple.Create(0.36, 1.04),
			Tuple.Create(0.60, 1.40),
			Tuple.Create(0.70, 1.60),
			Tuple.Create(1.07, 1.93),
			Tuple.Create(1.60, 2.5)
		};
		public static Tuple<double, double>[] ModeWindows => _modeWindows;

		public static int NumberOfModes => _modeWindows.Length;

		/// <summary>
		/// Picks the band whose midpoint is closest to freq, not the band that contains it. For
		/// example, 0.3 is 0.1 from the midpoint 0.2 of (0.1, 0.3) and 0.02 from the midpoint 0.3
		/// of (0.22, 0.38), so it maps to index 2.
		/// </summary>
		public static int GetModeIndexForFreq( double freq )
		{
			return _modeWindows.IndexOfMin( w => Math.Abs( ( w.First + w.Second ) / 2.0 - freq ) );
		}

		public static double MaxFreq = 2.5;

		private static readonly ILog InfoLog = LogManager.GetLogger( "Obtarel.Pmu.Analysis.Prony.ModeTrackerInfo" );

		private static readonly ILog Log = Logger.Get<ModeTracker>();

		private static readonly ModeTrackerOptions DefaultOptions = new ModeTrackerOptions();

		private int _trackerId;
		private long _timestamp;

		private readonly int _maxInputModes;
		private readonly int _maxTrackers;

		private readonly ModeTrackerOptions _options;
		private int InactiveThreshold => _options.InactiveStepsThreshold;

		private readonly List<ModeDistances> _modesPool;
		private readonly List<ModeDistances> _allModes;
		private readonly List<ModeDistances> _remainingModes;
		private readonly List<ModeDistances> _searchModes;

		private readonly Queue<int>  _freeSlots = new Queue<int>();
		private readonly List<SingleModeTracker> _activeTrackers = new List<SingleModeTracker>();
		private readonly List<SingleModeTracker> _inactiveTrackers = new List<SingleModeTracker>();

		private readonly List<PronyMode> _modes;
		private readonly List<TrackedMode> _emptyList = new List<TrackedMode>();

		// Used for permutation calculation
		private readonly int[] _bestModeForTracker;
		private readonly int[] _modePerm;
		private readonly int[] _tempModeIndices;
		private readonly int[] _tempSlotIndices;
		private readonly double[] _bestProbForMode;
		private List<SingleModeTracker> _pTrackers;
		private List<ModeDistances> _pModes;

		/// <summary>
		/// All buffers are sized here from maxInputModes and the tracker cap, so no later step
		/// allocates per mode. Each step reads at most maxInputModes modes.
		/// </summary>
		public ModeTracker( int windowSize, int maxInputModes, ModeTrackerOptions options = null )
		{
			// The shared DefaultOptions instance may have its ModeQueueLength changed below, and
			// that change is seen by every tracker created without options.
			options = options ?? DefaultOptions;
			_options = options;
			if ( options.ModeQueueLength < 1 )
			{
				options.ModeQueueLength = 1;
			}

			_maxInputModes = maxInputModes;
			// The cap sizes the distance arrays, so the active and inactive lists must never hold
			// more trackers than this.
			_maxTrackers = _options.MaxTrackers ?? maxInputModes * 3;

			// initialize a pool of reusable ModeDistances
			_modesPool = new List<ModeDistances>( _maxInputModes );
			for ( var i = 0; i < _maxInputModes; i++ )
			{
				_modesPool.Add( new ModeDistances( _maxTrackers ) );
			}

			_bestModeForTracker = new int[_maxTrackers];
			_modePerm = new int[_maxInputModes];
			_tempModeIndices = new int[_maxInputModes];
			_tempSlotIndices = new int[_maxTrackers];

			_bestProbForMode = new double[_maxInputModes];
			_modes = new List<PronyMode>( _maxInputModes );
			_allModes = new List<ModeDistances>( _maxInputModes );
			_remainingModes = new List<ModeDistances>( _maxInputModes );
			_searchModes = new List<ModeDistances>( _maxInputModes );
			_activeTrackers = new List<SingleModeTracker>( _maxTrackers );
			_inactiveTrackers = new List<SingleModeTracker>( _maxTrackers );
		}

		/// <summary>
		/// Creates the distances from all the new modes to all the existing trackers (active and inactive).
		/// If a mode get to close to any tracker, it update the tracker accordingly, otherwise a new tracker is created.
		/// </summary>
		public List<TrackedMode> ApplyTracking( long timestamp, IEnumerable<PronyMode> pronyResults )
		{
			_timestamp = timestamp;
			// Retirement has to run before SkipStep, so that SkippedSteps reflects the previous
			// steps.
			RetireInactiveTrackers();

			for(var i = _activeTrackers.Count - 1; i >= 0; i--)
			{
				_activeTrackers[i].SkipStep();
			}
			for(var i = _inactiveTrackers.Count - 1; i >= 0; i--)
			{
				_inactiveTrackers[i].SkipStep();
			}

			_modes.Clear();
			_modes.AddRange( pronyResults.Take( _maxInputModes ) );

			if ( Log.IsDebugEnabled )
			{
				Log.Debug( "******" );
				Log.Debug( "               Processing timestamp " + timestamp.ToDateTimeUtc().ToSortableUTCString( true ) );
				Log.Debug();
				Log.Debug( "Modes: " );
				foreach ( var m in _modes )
				{
					Log.Debug( "  M: " + m.ToString() );
				}
				Log.Debug();
				Log.Debug( "Active trackers:" );
				foreach ( var t in _activeTrackers )
				{
					Log.Debug( "  T: " + t.ToString() );
				}
				Log.Debug();
				Log.Debug( "Inactive trackers:" );
				foreach ( var t in _inactiveTrackers )
				{
					Log.Debug( "  T: " + t.ToString() );
				}
				Log.Debug();
				Log.Debug( "******" );
			}

			if ( _modes.Count == 0 )
			{
				// Returns a shared empty list. When no modes arrive, callers get no per-Id
				// placeholders for this step.
				return _emptyList;
			}

			var result = new List<TrackedMode>( _modes.Count );

			Log.Debug($"TrackModes: _activeTrackers.Count == {_activeTrackers.Count}, _modes.Count = {_modes.Count}");

			// This call fills _searchModes and _remainingModes. The loops below read them, and the
			// second TrackModes call overwrites them.
			TrackModes( _activeTrackers, _modes, false, "_activeTrackers" );

			if (Log.IsDebugEnabled) {
				Log.Debug("_searchModes:");
				foreach (var m in _searchModes) {
					Log.Debug(" - " + m);
				}
			}
			foreach ( var r in _searchModes )
			{
				// attach the new mode to a previously found tracker
				var tracker = _activeTrackers[r.TrackerIdx];
				tracker.Update( timestamp, r.Mode );
				result.Add( new TrackedMode( tracker.Id, tracker.CurrentMode, tracker.IsVisible ) );
			}

			if ( _remainingModes.Count > 0 )
			{
				Log.Debug($"Remaining modes TrackModes: _inactiveTrackers.Count == {_inactiveTrackers.Count}, _remainingModes.Count = {_remainingModes.Count}");

				// those new modes were previously lost, try to find them in the inactive trackers list
				TrackModes( _inactiveTrackers, _remainingModes.Select( m => m.Mode ).ToList(), true, "_inactiveTrackers" );

				Log.Debug($"Found {_searchModes.Count} modes in inactive tracker");

				foreach ( var r in _searchModes )
				{
					// those modes were found in the list of inactive trackers, re-initialize those trackers and move them to the active list
					var tracker = _inactiveTrackers[r.TrackerIdx];
					tracker.ReInit( timestamp, r.Mode );
					_activeTrackers.Add( tracker );
					result.Add( new TrackedMode( tracker.Id, tracker.CurrentMode, tracker.IsVisible ) );
				}

				// remove remapped inactive trackers (in reversed order to prevent problems with removing)
				foreach (var r in _searchModes.OrderByDescending(p => p.TrackerIdx))
				{
					_inactiveTrackers.RemoveAt( r.TrackerIdx );
				}
			}

			if ( _remainingModes.Count > 0 )
			{
				Log.Debug($"Creating {_remainingModes.Count} new trackers");

				// the rest of the new modes are treated as entirely new trackers in the active list
				foreach ( var m in _remainingModes )
				{
					var tracker = CreateNewTracker( m.Mode );
					_activeTrackers.Add( tracker );
					result.Add( new TrackedMode( tracker.Id, tracker.CurrentMode, tracker.IsVisible ) );
				}
			}

			// _trackerId is the count of slots ever issued. Reused slots keep outList sized to the
			// highest Id plus one.
			var outList = new List<TrackedMode>( _trackerId );
			while ( outList.Count < _trackerId )
			{
				outList.Add( new TrackedMode( outList.Count, PronyMode.NaN, false ) );
			}

			foreach ( var t in result )
			{
				// Only active modes overwrite their slot. Visible but not yet active trackers stay
				// as NaN placeholders.
				if ( t.IsActive )
				{
					outList[t.Id] = t;
				}
			}

			if ( InfoLog.IsDebugEnabled )
			{
				InfoLog.Debug( $"TrackedList.Count={outList.Count}, Active.Count={_activeTrackers.Count}, Inactive.Count={_inactiveTrackers.Count}" );
			}
			
			if ( Log.IsDebugEnabled )
			{
				Log.Debug( "Tracked:" );
				foreach ( var t in outList )
				{
					if ( t.IsActive )
					{
						Log.Debug( " > " + t.ToString() );
					}
				}
			}

			return outList;
		}

		/// <summary>
		/// Sorts modes into matched (_searchModes) and unmatched (_remainingModes). If two modes
		/// claim the same tracker, it reassigns greedily so each tracker keeps at most one mode.
		/// </summary>
		private void TrackModes( List<SingleModeTracker> trackers, IEnumerable<PronyMode> modes, bool relax, string what )
		{
			Log.Debug($"TrackModes for {what}");

			CalculateDistances( trackers, modes, relax, what );
			_remainingModes.Clear();
			_searchModes.Clear();

			Log.Debug( $"TrackModes: _searchModes.Count == {_searchModes.Count}" );

			// go over the mode list and find "fitting" tracker for each of them
			for ( var i = 0; i < _allModes.Count; i++ )
			{
				var idx = GetIndexOfBestTracker( _allModes[i], trackers );
				_allModes[i].TrackerIdx = idx;

				if ( Log.IsDebugEnabled )
					Log.Debug( $"  _allModes[{i}].TrackerIdx = {idx};" );

				if ( idx < 0 )
				{
					//then there is no tracker for the mode: it's a new one
					_remainingModes.Add( _allModes[i] );
				}
				else
				{
					//there is one --> search in those modes with the additional previous test.
					_searchModes.Add( _allModes[i] );
				}
			}

			var mustCheckPermutations = false;
			for ( var j = 0; j < trackers.Count; j++ )
			{
				_bestModeForTracker[j] = -1;
			}

			// Detects a tracker claimed twice. Without a duplicate, the nearest-tracker choice
			// stands unchanged.
			for ( var j = 0; j < _searchModes.Count; j++ )
			{
				var tr = _searchModes[j].TrackerIdx;
				if ( _bestModeForTracker[tr] >= 0 )
				{
					mustCheckPermutations = true;
					break;
				}
				_bestModeForTracker[tr] = j;
			}
			if ( !mustCheckPermutations )
			{
				return;
			}

			Log.Debug("mustCheckPermutations");

			_pTrackers = trackers;
			_pModes = _searchModes;

			FindMostLikelyOrdering();

			// Modes left with no free tracker after reassignment are moved to the unmatched list,
			// walking backwards so that RemoveAt keeps indices valid.
			for ( var i = _searchModes.Count - 1; i >= 0; i-- )
			{
				if ( _searchModes[i].TrackerIdx < 0 )
				{
					_remainingModes.Add( _searchModes[i] );
					_searchModes.RemoveAt( i );
				}
			}
		}

		/// <summary>
		/// Reuses freed Ids first, so the output list length grows only when no slot is free.
		/// </summary>
		private SingleModeTracker CreateNewTracker( PronyMode m )
		{
			int slotIdx;
			if ( _freeSlots.Count > 0 )
			{
				slotIdx = _freeSlots.Dequeue();
			}
			else
			{
				slotIdx = _trackerId++;
			}
			return new SingleModeTracker( _options, slotIdx, m );
		}

		/// <summary>
		/// Drops inactive trackers whose frequency is near another inactive one and frees their
		/// Ids. It runs only when at least half the cap is inactive.
		/// </summary>
		private void MergeSimilarTrackers()
		{
			// clean the inactiveTrackers
			var listCount = _inactiveTrackers.Count;
			if ( listCount < 5 && listCount < _maxTrackers - 1 )
			{
				return;
			}

			// The frequency tolerance widens as the inactive list fills: 0.01 below half the cap,
			// 0.1 below three quarters, and 0.2 otherwise.
			var probFreqTh = listCount < 0.5*_maxTrackers ? 0.01 : (listCount < 0.75*_maxTrackers ? 0.1 : 0.2);

			if ( listCount < _maxTrackers / 2 )
			{
				return;
			}

			// After sorting by ActiveSteps, the outer loop removes the later tracker of each close
			// pair and keeps the earlier one.
			_inactiveTrackers.Sort( t => t.ActiveSteps );

			for ( var i = _inactiveTrackers.Count - 1; i >= 0; i-- )
			{
				var t = _inactiveTrackers[i];
				for ( var j = i - 1; j >= 0; j-- )
				{
					var t2 = _inactiveTrackers[j];
					if ( Math.Abs( t.Frequency - t2.Frequency ) < probFreqTh )
					{
						_inactiveTrackers.RemoveAt( i );
						_freeSlots.Enqueue( t.Id );
						break;
					}
				}
			}
			if ( listCount != _inactiveTrackers.Count )
			{
				Log.Debug( $"_inactiveTrackers merged: {listCount} -> {_inactiveTrackers.Count}" );
			}

			// Trims the list to below maxTrackers minus 1 by dropping from the end, which holds
			// the highest ActiveSteps.
			while ( _inactiveTrackers.Count > 0 && _inactiveTrackers.Count >= _maxTrackers - 1 )
			{
				var last = _inactiveTrackers.RemoveLast();
				_freeSlots.Enqueue( last.Id );
			}

			Log.Debug( $"MergeSimilarTrackers _inactiveTrackers.Count = {_inactiveTrackers.Count}" );
		}

		private void CalculateDistances( List<SingleModeTracker> trackers, IEnumerable<PronyMode> modes, bool relaxed, string what )
		{
			var i = 0; // modes index
			try
			{
				_allModes.Clear();
				foreach ( var m in modes )
				{
					var mode = _modesPool[i++];
					mode.Mode = m;
					mode.TrackerIdx = -1; // no tracker associated
					for (var j = 0; j < trackers.Count; j++)
					{
						// Bins is indexed by tracker position in the list passed in. It is valid
						// only for that list and is rebuilt on every call.
						mode.Bins[j] = trackers[j].GetModeDistance( _timestamp, m.Freq, m.Magnitude, m.Sigma, relaxed );
					}
					_allModes.Add( mode );
				}

			}
			catch (Exception e)
			{
				Log.Error( $"Failed at i={i}, trackers.Count={trackers.Count}, modes.Count={modes.Count()}, _modesPool.Count = {_modesPool.Count}", e );
				throw;
			}

			if ( Log.IsDebugEnabled )
			{
				using ( var pooledBuilder = StringBuilderPool.GetPooledObject( "CalculateDistances" ) )
				{
					var sb = pooledBuilder.Object;
					Log.Debug( $"CalculateDistances for {what}:" );
					foreach ( var m in _allModes )
					{
						sb.Append( $"M(f={m.Mode.Freq:0.00}) " );
						for (var t = 0; t < trackers.Count; t++)
						{
							var tr = trackers[t];
							// Distances above 100000 mean no match is possible. They are left out
							// of the log.
							if ( m.Bins[t] > 100000 ) // infinity
								continue;

							sb.Append( $" T{tr.Id} (f={tr.LastMode.Freq:0.00},ff={tr.Frequency:0.00}):{m.Bins[t]:0.0} ;  " );
						}
						Log.Debug( sb.ToString() );
						sb.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Returns the position of the nearest tracker, or -1 when the list is empty or every
		/// distance is 100000 or more.
		/// </summary>
		private static int GetIndexOfBestTracker( ModeDistances mode, List<SingleModeTracker> trackers )
		{
			if ( trackers.Count < 1 )
			{
				return -1;
			}
			var bins = mode.Bins;
			var minDistance = bins[0];
			var minDistanceIndex = 0;
			for (var i = 1; i < trackers.Count; i++)
			{
				if ( bins[i] < minDistance )
				{
					minDistance = bins[i];
					minDistanceIndex = i;
				}
			}
			return minDistance < 100000.0 ? minDistanceIndex : -1;
		}

		/// <summary>
		/// Same as the nearest-tracker search, but skips trackers already given to another mode
		/// (slotIndices not -1).
		/// </summary>
		private int GetIndexOfBestFreePermTracker( ModeDistances mode, int[] slotIndices )
		{
			var bins = mode.Bins;
			var minDistance = 999999.0;
			var minIdx = -1;
			for (var i = 0; i < _pTrackers.Count; i++)
			{
				if ( slotIndices[i] >= 0 )
					continue;

				if ( bins[i] < minDistance )
				{
					minIdx = i;
					minDistance = bins[i];
				}
			}
			return minDistance < 100000.0 ? minIdx : -1;
		}

		/// <summary>
		/// Moves trackers skipped more than the threshold to the inactive list. It then evicts the
		/// most-skipped ones until the active count is below the cap. With one tracker or none it
		/// returns at once.
		/// </summary>
		private void RetireInactiveTrackers()
		{
			if ( _activeTrackers.Count <= 1 )
			{
				return;
			}

			var retiredAny = false;
			for ( var i = _activeTrackers.Count - 1; i >= 0; i-- )
			{
				var t = _activeTrackers[i];
				if ( t.SkippedSteps > InactiveThreshold )
				{
					_activeTrackers.RemoveAt( i );
					_inactiveTrackers.Add( t );
					retiredAny = true;
				}
			}

			// All trackers tied at the maximum skip count are removed together, so one pass may go
			// well below the cap.
			while ( _activeTrackers.Count >= _maxTrackers )
			{
				var maxInactive = _activeTrackers.Max( t => t.SkippedSteps );
				for ( var i = _activeTrackers.Count - 1; i >= 0; i-- )
				{
					var t = _activeTrackers[i];
					if ( t.SkippedSteps == maxInactive )
					{
						_activeTrackers.RemoveAt( i );
						_inactiveTrackers.Add( t );
						retiredAny = true;
					}
				}
			}

			if ( retiredAny )
			{
				MergeSimilarTrackers();
			}
		}

		/// <summary>
		/// Assigns modes greedily, starting with the mode whose nearest distance is smallest, so
		/// the strongest matches claim their trackers first.
		/// </summary>
		private void FindMostLikelyOrdering()
		{
			var trackersCount = _pTrackers.Count;
			if ( trackersCount == 0 )
			{
				return;
			}

			for (var i = 0; i < _pModes.Count; i++)
			{
				var minDist = _pModes[i].Bins[0];
				for ( var j = 1; j < trackersCount; j++ )
				{
					if ( _pModes[i].Bins[j] < minDist )
					{
						minDist = _pModes[i].Bins[j];
					}
				}
				_bestProbForMode[i] = minDist;
			}
			for (var i = 0; i < _pModes.Count; i++)
			{
				_modePerm[i] = i;
			}
			// Only the first _pModes.Count entries are sorted. Entries past that are left over
			// from earlier calls and are not read.
			_modePerm.Sort( idx => _bestProbForMode[idx], 0, _pModes.Count );

			// first
			CalculateTotalDistance( _modePerm );
			for ( var i = 0; i < _pModes.Count; i++ )
			{
				_pModes[i].TrackerIdx = _tempModeIndices[i];
			}
		}

		/// <summary>
		/// Despite its name, it records assignments in _tempModeIndices and _tempSlotIndices and
		/// sums no distance. A mode left with no free tracker stays at -1.
		/// </summary>
		private void CalculateTotalDistance( int[] permutation )
		{
			for ( var i = 0; i < _pTrackers.Count; i++ )
			{
				_tempSlotIndices[i] = -1;
			}
			for ( var i = 0; i < _pModes.Count; i++ )
			{
				_tempModeIndices[i] = -1;
			}

			for ( var j = 0; j < _pModes.Count; j++ )
			{
				var i = permutation[j];

				var idx = GetIndexOfBestFreePermTracker( _pModes[i], _tempSlotIndices );
				if ( idx >= 0 )
				{
					_tempSlotIndices[idx] = i;
					_tempModeIndices[i] = idx;
				}
			}
		}
	}
}
