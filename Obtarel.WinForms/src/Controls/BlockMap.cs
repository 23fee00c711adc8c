/*
 * Displays a grid of 10-pixel blocks, one per counter in the displayed range, coloured through an
 * IStatusRenderer from the status ranges of an IRangeMapView. A RangeChanged event from the view
 * only sets dirty flags. A one-second timer then turns a pending flag into a single Invalidate.
 * OnPaint recomputes the displayed window, draws the grid, the statuses and the hover frame, and
 * writes the hovered block's description in a 20-pixel strip at the bottom. When
 * DimIfNotUpdatedRecently is set and more than three seconds have passed since the last refresh,
 * the paint greys the background and shows a waiting box.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Obtarel.Collections;
using Obtarel.Timers;
using Timer = System.Windows.Forms.Timer;

namespace Obtarel.WinForms.Controls
{
	public class BlockMap<T> : Control where T : IEquatable<T>
	{
		private static readonly ILog Log = LogManager.GetLogger("BlockMap");
		private readonly object _dirtyLock = new object();
		/// <summary>
		/// Set by refreshes and consumed by the repaint timer; _rangeDirty is consumed by OnPaint
		/// to recompute the window.
		/// </summary>
		private volatile bool _dirty;
		private volatile bool _rangeDirty;
		private readonly ElapsedTimer _lastUpdateTimer = ElapsedTimer.Create(false);
		private readonly Timer _repaintTimer = new Timer();
		private static readonly Size _blockRect = new Size(10,10);

		/// <summary>
		/// Handed to the renderer when describing a block: the hovered index plus the parent's
		/// range. TotalRange returns the parent's displayed range, not the view's TotalMapRange.
		/// </summary>
		private class BlockMapStatus<T2> : IMapStatus where T2 : IEquatable<T2>
		{
			private readonly BlockMap<T2> _parent;
			private readonly uint _hovered;

			public BlockMapStatus(BlockMap<T2> parent, uint hoveredBlock)
			{
				_parent = parent;
				_hovered = hoveredBlock;
			}

			public Range<uint> TotalRange
			{
				get { return _parent.DisplayedMapRange; }
			}

			public uint HoveredBlock
			{
				get { return _hovered; }
			}
		}

		private readonly IStatusRenderer<T> _renderer;
		private readonly object _mapVLock = new object();
		private IRangeMapView<T> _mapView;

		public bool DimIfNotUpdatedRecently { get; set; }

		protected override void Dispose(bool disposing)
		{
			// Exceptions from disposing the timer are swallowed so base disposal always runs.
			try
			{
				_repaintTimer.Dispose();
			}
			catch { }
			if (disposing && _mapView != null)
				DetachHandlers();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Constructor de base.
		/// </summary>
		public BlockMap(IStatusRenderer<T> renderer)
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.AllPaintingInWmPaint
				| ControlStyles.OptimizedDoubleBuffer, true);
			this._renderer = renderer;
			MapView = new DummyRangeMapView<T>();
			_dirty = true;
			// Limits the control to at most one invalidation per second, however many RangeChanged
			// events arrive.
			_repaintTimer.Interval = 1000;
			_repaintTimer.Tick += _repaintTimer_Tick;
			_repaintTimer.Start();
		}

		void _repaintTimer_Tick(object sender, EventArgs e)
		{
			// Uses the same lock as the refresh methods, so a refresh can't land between
			// Invalidate and clearing the flag and be lost.
			lock (_dirtyLock)
				if (_dirty)
				{
					Invalidate();
					_dirty = false;
				}
		}

		void _mapView_RangeChanged(object sender, EventArgs<Range<uint>> e)
		{
			RefreshMapPartial(e.Value);
		}

		void RefreshMap()
		{
			lock (_dirtyLock)
			{
				_rangeDirty = true;
				_dirty = true;
				_lastUpdateTimer.Reset();
			}
		}

		/// <summary>
		/// Marks the whole display for recalculation and redraw, and resets the elapsed timer that
		/// OnPaint compares against three seconds.
		/// </summary>
		void RefreshMapPartial(Range<uint> range)
		{
			lock (_dirtyLock)
			{
				_rangeDirty = true;
				_dirty = true;
				_lastUpdateTimer.Reset();
			}
		}

		public int NumberOfPointsToDisplay
		{
			get
			{
				return GetViewportSize();
			}
		}

		/// <summary>
		/// Based on _clientRect, which OnPaint sets; before the first paint that rectangle is empty
		/// and the size is 0.
		/// </summary>
		private int GetViewportSize()
		{
			int width = _clientRect.Width / _blockRect.Width;
			int height = _clientRect.Height / _blockRect.Height;
			return width * height;
		}

		private void UpdateDisplayedRange()
		{
			try
			{
				uint viewportSize = (uint)GetViewportSize();
				if (viewportSize == 0) return;
				// A quarter of the visible blocks, added as headroom past the newest counter.
				uint pageSize = viewportSize / 4;

				// Range bounds are inclusive, so a window of N blocks spans End − Start = N − 1.
				viewportSize -= 1;

				Range<uint> displayedRange = this._displayedMapRange;

				Range<uint> totalRange = _mapView.TotalMapRange;

				if (totalRange == null) return;

				//Cuando la primera vez se carga el contenido es posible que se puedan repintar antes de que todo esté cargado..
				if (displayedRange.End < totalRange.End)
					displayedRange = displayedRange.MoveEnd(totalRange.End);
				if (displayedRange.Start > totalRange.End)
					displayedRange = displayedRange.MoveStart(totalRange.Start).MoveEnd(totalRange.End);

				// Example with a 100-block viewport (99 after the decrement, page 25), displayed
				// (0,0) and a total ending at 500: the end moves to 500 and the span of 500
				// exceeds 99, so the end is pushed to 525 and the start to 426, showing 426–525.
				// When the total later reaches 530, the window becomes 456–555.
				if (displayedRange.End - displayedRange.Start < viewportSize)
				{
					if (displayedRange.End > viewportSize)
						displayedRange = displayedRange.MoveStart(displayedRange.End - viewportSize);
					else
						displayedRange = displayedRange.MoveStart(0).MoveEnd(viewportSize);
				}
				else if (displayedRange.End - displayedRange.Start > viewportSize)
				{
					// The guard keeps End + pageSize from wrapping past uint.MaxValue.
					if (displayedRange.End < uint.MaxValue - pageSize)
						displayedRange = displayedRange.MoveEnd(displayedRange.End + pageSize);
					displayedRange = displayedRange.MoveStart(displayedRange.End - viewportSize);
				}

				if (!_displayedMapRange.Equals(displayedRange))
					_displayedMapRange = displayedRange;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		/// <summary>
		/// Assigning a different view moves the RangeChanged subscription to it and forces a full
		/// refresh. The value must not be null, because AttachHandlers subscribes to it directly.
		/// </summary>
		public IRangeMapView<T> MapView
		{
			get
			{
				lock (_mapVLock)
					return _mapView;
			}
			set
			{
				lock (_mapVLock)
				{
					if (!ReferenceEquals(_mapView, value))
					{
						if (!ReferenceEquals(_mapView, null))
							DetachHandlers();
						_mapView = value;
						AttachHandlers();
						RefreshMap();
					}
				}
			}
		}

		private void AttachHandlers()
		{
			lock (_mapVLock)
				_mapView.RangeChanged += _mapView_RangeChanged;
		}

		private void DetachHandlers()
		{
			lock (_mapView)
				_mapView.RangeChanged -= _mapView_RangeChanged;
		}

		/// <summary>
		/// Maps a point to a counter as row·blocksPerRow + column + the displayed start, or returns
		/// −1 when the point falls outside the grid or no layout exists yet. Example: a 200-px-wide
		/// grid has 20 blocks per row, so point (35,27) is row 2, column 3, counter 43 + Start.
		/// </summary>
		public long GetCounterAtMousePosition(Point e)
		{
			if (_blockRect.Width == 0 || _blockRect.Height == 0 || _clientRect.Width == 0 || e.X < _clientRect.Left || e.Y > _clientRect.Height)
				return -1;

			var y = e.Y/_blockRect.Height;
			var x = (e.X - _clientRect.Left)/_blockRect.Width;
			if (x >= _clientRect.Width/_blockRect.Width)
				return -1;

			return (uint) (y*(_clientRect.Width/_blockRect.Width) + x + DisplayedMapRange.Start);
		}

		uint _previousHoveredIdx;
		IStatusRange<T> _previousRange;
		private string _text = "";
		private Rectangle _clientRect;
		private Range<uint> _displayedMapRange = new Range<uint>(0,0);

		protected override void OnMouseMove(MouseEventArgs e)
		{
			var idx = GetCounterAtMousePosition(e.Location);
			if (idx < 0)
			{
				base.OnMouseMove(e);
				return;
			}
			uint hoveredIdx = (uint) idx;
			// _previousHoveredIdx starts at 0, so the first move onto counter 0 counts as
			// unchanged and sets no text.
			if (hoveredIdx == _previousHoveredIdx)
			{
				base.OnMouseMove(e);
				return;
			}
			_previousHoveredIdx = hoveredIdx;
			this._text = "";

			// The last matching range is tried first, so moving within one range skips scanning
			// GetRangesImage.
			if (_previousRange != null && _previousRange.Range.Start <= hoveredIdx && _previousRange.Range.End >= hoveredIdx)
			{
				this._text = GetDescription(_previousRange, hoveredIdx);
			}
			else
			{
				_previousRange = null;
				foreach (var item in MapView.GetRangesImage())
				{
					if (item.Range.Start <= hoveredIdx && item.Range.End >= hoveredIdx)
					{
						this._text = GetDescription(item, hoveredIdx);
						_previousRange = item;
						break;
					}
				}
				if (_previousRange == null)
				{
					// With no covering range the renderer still describes the block, receiving the
					// Coalesce result for null.
					this._text = GetDescription(null, hoveredIdx);
				}
			}

			// Only the bottom text strip is repainted here; the hover frame in the grid moves with
			// the next full paint.
			Invalidate(new Rectangle(0,ClientRectangle.Height - 20, ClientRectangle.Width, 20));
			base.OnMouseMove(e);
		}

		private string GetDescription(IStatusRange<T> r, uint idx)
		{
			return _renderer.GetDescription(r.Coalesce(range => range.Status), new BlockMapStatus<T>(this, idx));
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			this._clientRect = ClientRectangle;
			// The bottom 20 pixels are kept for the description text drawn at the end.
			this._clientRect.Height -= 20;

			if (_rangeDirty)
			{
				// Runs after _clientRect is refreshed above, so the window is sized to this
				// paint's layout.
				UpdateDisplayedRange();
				_rangeDirty = false;
			}
			var range = DisplayedMapRange;
			uint numberOfCounters = range.End - range.Start + 1;

			Graphics g = e.Graphics;

			var localDirty = DimIfNotUpdatedRecently && _lastUpdateTimer.SecondsElapsed > 3 ;
			
			if(localDirty)
			g.Clear(Color.Silver);
			else
			g.Clear(Color.White);

			if (e.ClipRectangle.Top <= ClientRectangle.Height)
			{
				int blocksPerRow = _clientRect.Width / _blockRect.Width;
				var gridPen = Pens.LightGray;
				for (int i = 0; i < numberOfCounters; i++)
				{
					int iposY = (i / blocksPerRow  * _blockRect.Height);
					int iposX = (i % blocksPerRow  * _blockRect.Width);
					g.DrawRectangle(gridPen, new Rectangle(new Point(iposX, iposY), _blockRect));
				}

				foreach (var item in _mapView.GetRangesImage())
				{
					// Ranges starting at uint.MaxValue or lying outside the window are skipped.
					// Only the counters inside the window are visited and drawn.
					if ((item.Range.Start != uint.MaxValue) && item.Range.Start <= range.End && item.Range.End >= range.Start)
						for (uint i = Math.Max(item.Range.Start, range.Start); i <= Math.Min(item.Range.End, range.End); i++)
						{
							long lidx = (long)i - range.Start;

							if (lidx >= 0)
							{
								int y = (int)((lidx)/blocksPerRow);
								int iposY = (y * _blockRect.Height);
								int x = (int)((lidx % blocksPerRow));
								int iposX = (x * _blockRect.Width);

								this._renderer.Render(item.Status, g, new Rectangle(new Point(iposX, iposY), _blockRect));
							}
						}
				}

				var hoveredOffset = _previousHoveredIdx;

				// A hovered index of 0 is never framed.
				if (_previousHoveredIdx > 0 && range.Contains(_previousHoveredIdx))
				{
					hoveredOffset -= range.Start;
					var y = (int) ((long) hoveredOffset/blocksPerRow);
					var iposY = (y * _blockRect.Height);
					var x = (int) ((long) hoveredOffset%blocksPerRow);
					var iposX = (x * _blockRect.Width);

					// Draws a black 2-px frame one pixel outside the block, then a salmon 2-px
					// frame on the block itself.
					var size = new Size(_blockRect.Width + 2, _blockRect.Height + 2);
					using (Pen pen = new Pen(Color.Black, 2.0f))
					{ g.DrawRectangle(pen, new Rectangle(new Point(iposX - 1, iposY - 1), size)); }
					using (Pen pen = new Pen(Color.LightSalmon, 2.0f))
					{g.DrawRectangle(pen, new Rectangle(new Point(iposX, iposY), _blockRect));}
				}

			}
			g.DrawString(_text, Font, SystemBrushes.ControlText, 0, _clientRect.Height);

			if (localDirty)
			{
				// A 200×30 box centred over the whole control carries the waiting message.
				var rectangleSize = new Size(200,30);
				var rectangle = new Rectangle(
					ClientRectangle.Width/2 - rectangleSize.Width/2,
					ClientRectangle.Height/2 - rectangleSize.Height/2, rectangleSize.Width,
					rectangleSize.Height
					);
				g.FillRectangle(Brushes.White, rectangle);
				g.DrawRectangle(Pens.DarkGray, rectangle);

				TextRenderer.DrawText(g,
					"Requesting map data...", Font,
					rectangle, Color.Black,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
			}
		}

		private Range<uint> DisplayedMapRange
		{
			get { return _displayedMapRange; }
		}

	}
}
