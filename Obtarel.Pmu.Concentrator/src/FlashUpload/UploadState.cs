/*
 * Keeps the queue of flash pages still to be sent during an upload, along with the upload mode,
 * firmware info and a progress fraction. Pages go in as SendPageInfo wrappers, are picked for
 * sending by oldest send time, and are removed once matched by location, start and size. Every
 * insert and removal passes through PageInfoCollection, which recomputes Progress from how many of
 * the pages queued since the last clear are gone. Extensions map memory locations to and from
 * one-letter symbols, and FlashPageInfo is the immutable page description.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Obtarel.Collections;
using Obtarel.Extensions;
using Obtarel.Log4Net;
using Obtarel.Parsing;
using Obtarel.Pmu.Entities;
using Obtarel.Threading;

namespace Obtarel.Pmu.Concentrator.FlashUpload
{
	public class UploadState
	{
		public FlashUploadMode Mode
		{
			get { return _mode; }
			set { _mode = value; }
		}

		public FwUploadInfo FwUploadInfo
		{
			get { return _fwUploadInfo; }
			internal set { _fwUploadInfo = value; }
		}

		public double Progress
		{
			get { return _progress; }
			// LimitTo clamps the value to 0..1, so a computed fraction can't leave that range.
			internal set { _progress = value.LimitTo (0, 1); }
		}

		public UploadState ()
		{
			// The queue needs this instance so its overridden insert and remove steps can set
			// Progress and write to Log.
			_outputQueue = new PageInfoCollection (this);
		}

		/// <summary>
		/// Matches by Type, PageStart and PageSize rather than by reference, so a newly built
		/// description with the same values removes the queued page; only the first match is
		/// removed. A page not found is logged as a warning, and any exception is logged and
		/// swallowed, so callers never see a failure.
		/// </summary>
		internal void RemovePageFromOutputQueue (IFlashPageInfo info)
		{
			try {
				Log.Debug ("Started removing page ", info);

				using (_outputQueue.SyncLock.Acquire (Log, "RemovePageFromOutputQueue")) {
					for (var idx = 0; idx < _outputQueue.Count; ++idx) {
						if (ArePagesEqual (info, _outputQueue [idx].Page)) {
							_outputQueue.RemoveAt (idx);
							return;
						}
					}
				}
				Log.Warn ("Page ", info, " was not in the list");
			}
			catch (Exception ex) {
				Log.Error (ex);
			}
			finally {
				Log.Debug ("Done removing page ", info);
			}
		}

		internal SendPageInfo GetNextPage ()
		{
			// Stays null when the queue is empty.
			var result = default(SendPageInfo);
			lock (_outputQueue.SyncLock) {
				if (_outputQueue.Count > 0) {
					// Never-sent pages keep TimeLastSent at DateTime.MinValue ticks, so they come
					// before any page already sent; among sent pages, the one sent longest ago is
					// chosen. The page stays in the queue.
					result = _outputQueue.MinBy (p => p.TimeLastSent);
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a text map of pending pages: the count, then one character per page slot within
		/// the first 128 KiB, on one line for external flash and one for internal flash.
		/// </summary>
		internal string DumpPageFlags (IFlashUploadSettings settings)
		{
			using (_outputQueue.SyncLock.Acquire (Log, "DumpPageFlags")) {
				var pages = _outputQueue;
				// Number of page slots in 128 KiB, e.g. 131072 / 4096 = 32 for Binary and 131072 /
				// 1024 = 128 for Ascii.
				var pagesPer128K = 131072 / settings.PageSizeInBytes ();

				var extDump = new char[pagesPer128K];
				var intDump = new char[pagesPer128K];

				var remainingPages = 0;
				foreach (var dumpPage in pages) {
					var page = dumpPage.Page;
					// Slot index in units of the page's own size, e.g. PageStart 8192 with
					// PageSize 4096 gives slot 2. A PageSize of zero throws DivideByZeroException.
					var section = page.PageStart / page.PageSize;
					// Every location other than External is drawn on the internal line.
					var dump = page.Type == FlashMemoryLocation.External ? extDump : intDump;
					++remainingPages;

					// Pages beyond the 128 KiB window still count in remainingPages but get no
					// mark. For a location it doesn't map, such as Undefined, GetLocationSymbol
					// throws.
					if (dump.Length > section) {
						dump [section] = page.Type.GetLocationSymbol ();
					}
				}

				using (var built = StringBuilderPool.GetPooledObject ("DumpPageFlags", 300)) {
					var sb = built.Object;
					sb.Append (remainingPages);
					sb.AppendLine (" pages remaining: ");
					sb.Append ("Ext:[");
					// Printed from the highest slot down, so slot 0 is the rightmost character; a
					// marked slot shows as X and an empty one as -.
					for (var idx = extDump.Length - 1; idx >= 0; --idx) {
						var c = extDump [idx] == default (char) ? '-' : 'X';
						sb.Append (c);
					}
					sb.AppendLine ("]");
					sb.Append ("Int:[");
					for (var idx = intDump.Length - 1; idx >= 0; --idx) {
						var c = intDump [idx] == default (char) ? '-' : 'X';
						sb.Append (c);
					}
					sb.Append ("]");
					return sb.ToString ();
				}
			}
		}

		private bool ArePagesEqual (IFlashPageInfo first, IFlashPageInfo second)
		{
			return first.Type == second.Type && first.PageStart == second.PageStart && first.PageSize == second.PageSize;
		}

		/// <summary>
		/// Runs ClearItems, which resets the progress base count but leaves Progress at its last
		/// value.
		/// </summary>
		internal void ClearPages ()
		{
			lock (_outputQueue.SyncLock) {
				_outputQueue.Clear ();
			}
		}

		internal void AddPage (SendPageInfo sendPageInfo)
		{
			lock (_outputQueue.SyncLock) {
				_outputQueue.Add (sendPageInfo);
			}
		}

		/// <summary>
		/// Wraps the page with TimeLastSent set to the never-sent marker.
		/// </summary>
		internal void AddPage (IFlashPageInfo page)
		{
			AddPage (new SendPageInfo (page));
		}

		/// <summary>
		/// Pairs a queued page with the time it was last sent, stored as UTC ticks.
		/// </summary>
		internal class SendPageInfo
		{
			private readonly IFlashPageInfo _page;
			private long _timeLastSent;

			public IFlashPageInfo Page { get { return _page; } }

			public long TimeLastSent {
				// Interlocked keeps the 64-bit read and write atomic, so reading and stamping from
				// different threads can't see a torn value.
				get { return Interlocked.Read (ref _timeLastSent); }
				private set { Interlocked.Exchange (ref _timeLastSent, value); }
			}

			public void ResetTimeLastSent ()
			{
				TimeLastSent = TimeProvider.UtcNow.Ticks;
			}

			public SendPageInfo (IFlashPageInfo page)
			{
				// DateTime.MinValue ticks marks a page as never sent; both GetNextPage ordering
				// and ToStringWithTimestamp rely on this.
				_timeLastSent = DateTime.MinValue.Ticks;
				_page = page;
			}

			public override string ToString ()
			{
				return _page.ToString ();
			}

			public string ToStringWithTimestamp ()
			{
				var time = TimeLastSent;
				if (time == DateTime.MinValue.Ticks) {
					return _page + " (not sent before)";
				}
				return _page + " (sent previously at {0:HH:mm:ss.fff})".FormatWith (new DateTime (time));
			}
		}

		/// <summary>
		/// Each insert, remove, clear and set override wraps the change in SyncLock and logs it.
		/// The collection also keeps a running count of pages inserted since the last clear, which
		/// is the base for progress.
		/// </summary>
		private class PageInfoCollection : Collection<SendPageInfo>
		{
			private int _initialListLen;
			private readonly UploadState _parent;

			public readonly TimedLock SyncLock = new TimedLock ("PageInfoCollection");

			public PageInfoCollection (UploadState parent)
			{
				_parent = parent;
			}

			protected override void InsertItem (int index, SendPageInfo item)
			{
				using (SyncLock.Acquire (null, null, "InsertItem")) {
					_parent.Log.Debug ("Inserting ", item, " at idx ", index);
					_initialListLen++;
					base.InsertItem (index, item);
					UpdateProgress ();
					_parent.Log.Debug ("Count after InsertItem is ", Count);
				}
			}

			protected override void RemoveItem (int index)
			{
				using (SyncLock.Acquire (null, null, "RemoveItem")) {
					_parent.Log.Debug ("Removing  ", this [index], " from idx ", index);
					base.RemoveItem (index);
					UpdateProgress ();
					_parent.Log.Debug ("Count after RemoveItem  is ", Count);
				}
			}

			protected override void ClearItems ()
			{
				using (SyncLock.Acquire (null, null, "ClearItems")) {
					_parent.Log.Debug ("List cleared");
					_initialListLen = 0;
					base.ClearItems ();
					_parent.Log.Debug ("Count after ClearItems  is ", Count);
				}
			}

			protected override void SetItem (int index, SendPageInfo item)
			{
				using (SyncLock.Acquire (null, null, "SetItem")) {
					_parent.Log.Debug ("Changing item ", this [index], " at index ", index, " to ", item);
					base.SetItem (index, item);
					_parent.Log.Debug ("Count after SetItem  is ", Count);
				}
			}

			/// <summary>
			/// Progress is the removed share of all pages inserted since the last clear: 10
			/// inserted with 6 left gives (10 - 6) / 10 = 0.4. With nothing inserted, or more items
			/// than inserts, it falls back to 0.
			/// </summary>
			private void UpdateProgress ()
			{
				var startLength = _initialListLen;
				var currentLen = 0;
				using (SyncLock.Acquire (null, null, "UpdateProgress")) {
					currentLen = Count;
				}
				if (currentLen > startLength || startLength == 0)
					_parent.Progress = 0;
				else _parent.Progress = (double) (startLength - currentLen) / startLength;
			}
		}

		private FlashUploadMode _mode;
		private FwUploadInfo _fwUploadInfo;
		private double _progress;
		private readonly PageInfoCollection _outputQueue;

		private readonly GuidLog Log = GuidLog.Create<UploadState> ();
	}

	public static class FlashMemoryLocationExt
	{
		/// <summary>
		/// Gives the one-letter symbol used to mark slots in DumpPageFlags; Undefined and any other
		/// unmapped value throw NotSupportedException.
		/// </summary>
		public static char GetLocationSymbol (this FlashMemoryLocation flashType)
		{
			switch (flashType) {
				case FlashMemoryLocation.Internal:
					return 'I';
				case FlashMemoryLocation.External:
					return 'E';
				case FlashMemoryLocation.CommModule:
					return 'C';
				case FlashMemoryLocation.ObtarelPmuR2:
					return 'V';
				default:
					throw new NotSupportedException ("Unsupported flash type: " + flashType);
			}
		}

		/// <summary>
		/// Inverse of GetLocationSymbol for the same four letters; any other character throws
		/// InvalidOperationException.
		/// </summary>
		public static FlashMemoryLocation GetFlashLocationFromChar (this char flashTypeChar)
		{
			switch (flashTypeChar) {
				case 'I':
					return FlashMemoryLocation.Internal;
				case 'E':
					return FlashMemoryLocation.External;
				case 'C':
					return FlashMemoryLocation.CommModule;
				case 'V':
					return FlashMemoryLocation.ObtarelPmuR2;
				default:
					throw new InvalidOperationException ("unknown flash destination char ({0}), expected E/I/C".FormatWith (flashTypeChar));
			}
		}
	}

	/// <summary>
	/// Immutable page description made of a location plus a 16-bit start and size; Empty uses the
	/// Undefined location with zero start and size.
	/// </summary>
	internal class FlashPageInfo : IFlashPageInfo
	{
		public static FlashPageInfo Empty { get { return _empty; } }

		public FlashPageInfo (FlashMemoryLocation type, ushort start, ushort size)
		{
			PageStart = start;
			PageSize = size;
			Type = type;
		}

		public ushort PageStart { get; private set; }

		public ushort PageSize { get; private set; }

		public FlashMemoryLocation Type { get; private set; }

		public override string ToString ()
		{
			return string.Format ("{0} {1:X4}, size: {2:X4}", Type, PageStart, PageSize);
		}

		private static readonly FlashPageInfo _empty = new FlashPageInfo (FlashMemoryLocation.Undefined, 0, 0);
	}
}
