/*
 * A Windows Forms control that shows flash-writing progress as a grid of dots drawn on an
 * off-screen bitmap. Callers reach it through MapView. The nested view keeps the address range and
 * block size, turns addresses into block numbers, and passes each call to the control, using
 * BeginInvoke when it is called from a non-UI thread. SetMapBounds has to come first, because it
 * builds the grid layout and bitmaps and the later calls divide by the block size it stores.
 * Bitmap work and painting all hold _bitmapLock, and each drawing method ends with Invalidate so
 * that OnPaint copies the bitmap and adds a status line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Windows.Forms;

using Log4NetExt = Obtarel.Log4NetExt;

namespace Obtarel.Flash.Wizard.Controls
{
    public class MemoryMap : Control
    {
        /// <summary>
        /// Its fields are written on the calling thread before the call is marshalled, so they are
        /// current by the time the queued UI work runs.
        /// </summary>
        private class MemoryMapView : IMapView
        {
            private readonly MemoryMap _parent;
            private uint _startAddress;
            private uint _endAddress;
            private uint _lastSentAddress;
            private int _blockSize;
            private int _numberOfBlocks;

            public uint StartAddress { get { return _startAddress;}}
            public uint EndAddress { get { return _endAddress; } }
            /// <summary>
            /// OnPaint reads this value and shows it as the "Now writing" address.
            /// </summary>
            public uint LastSentAddress { get { return _lastSentAddress; } set { _lastSentAddress = value; } }

            public MemoryMapView(MemoryMap parent)
            {
                _parent = parent;
            }

            /// <summary>
            /// BeginInvoke only queues the call and returns, so the message can appear after this
            /// method has already returned.
            /// </summary>
            public void SetMessage(string message)
            {
                if (_parent.InvokeRequired)
                {
                    _parent.BeginInvoke(new Action<string>(_parent.SetMessage), message);
                    return;
                }
                _parent.SetMessage(message);
            }

            public void SetMapBounds(uint startAddress, uint endAddress, int blockSize)
            {
                _startAddress = startAddress;
                _endAddress = endAddress;
                _blockSize = blockSize;
                _lastSentAddress = _startAddress;
                // Integer division drops a partial last block. For example, 0x08000000 to
                // 0x08010000 with block size 0x100 gives 0x10000 / 0x100 = 256 blocks.
                _numberOfBlocks = (int)((endAddress - startAddress)/blockSize);
                if (_parent.InvokeRequired)
                {
                    _parent.BeginInvoke(new Action<int>(_parent.CreateMapImage), _numberOfBlocks);
                    return;
                }
                _parent.CreateMapImage(_numberOfBlocks);
            }

            public void DrawRegionAsProcessed(IFlashRegion region)
            {
                // Converts the region's offset into a block index. With start 0x08000000 and block
                // size 0x100, a region at 0x08000300 is block 3.
                var blockNumber = (int)((region.StartAddress - _startAddress)/_blockSize);
                _lastSentAddress = region.StartAddress;
                if (_parent.InvokeRequired)
                {
                    _parent.BeginInvoke(new Action<int>(_parent.SetMapBlock), blockNumber);
                    return;
                }
                _parent.SetMapBlock(blockNumber);
            }

            public void DrawRegionsAsDirty(IEnumerable<FlashRegion> collection)
            {
                // The bit array has one bit per address in the span, and bits are set only at
                // block indices. SetMapBlocks scans every bit and paints a gray dot for each bit
                // that is set.
                var bitArray = new BitArray((int) (_endAddress - _startAddress));
                foreach (var flashRegion in collection)
                {
                    var blockNumber = (int) ((flashRegion.StartAddress - _startAddress)/_blockSize);
                    bitArray.Set(blockNumber, true);
                }
                if (_parent.InvokeRequired)
                {
                    _parent.BeginInvoke(new Action<BitArray>(_parent.SetMapBlocks), bitArray);
                    return;
                }
                _parent.SetMapBlocks(bitArray);
            }
        }

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(MemoryMap));

        private readonly MemoryMapView _mapView;
        /// <summary>
        /// This is the full map image that OnPaint draws at (0,0). It is null before the first
        /// CreateMapImage and again after a drawing failure.
        /// </summary>
        private Image _bitmap;
        /// <summary>
        /// One green dot, rendered once and then stamped at a grid cell for each processed block.
        /// </summary>
        private Image _blockBitmap;
        private MapConfiguration _mapConfiguration;
        /// <summary>
        /// The block count and the start time of the current sample. OnPaint turns them into _speed
        /// and then resets them.
        /// </summary>
        private int _blockCount;
        private DateTime _lastTime;
        private double _speed;
        /// <summary>
        /// Hover text added to the end of the status line. Only the mouse handlers set or clear it.
        /// </summary>
        private string hovered;
        /// <summary>
        /// While this is non-null, it takes the place of the status line. Any map drawing call
        /// clears it.
        /// </summary>
        private string _message;

        /// <summary>
        /// The grid layout for a rectangle, based on nominal cells of one-fiftieth of its width by
        /// one-fortieth of its height. For 499x399, the cells are 9x9 and the dots 8x8, leaving a
        /// one-pixel gap. That gives 499/9 = 55 columns and 399/9 = 44 rows, so truncation can
        /// produce more than 50 columns.
        /// </summary>
        private struct MapConfiguration
        {
            private Rectangle _bounds;
            private int _singleDotHeight;
            private int _singleDotWidth;
            private int _dotHeight;
            private int _dotWidth;
            private int _xDots;
            private int _yDots;

            public Rectangle Bounds { get { return _bounds; } set { _bounds = value; } }
            public int SingleDotHeight { get { return _singleDotHeight; } set { _singleDotHeight = value; } }
            public int SingleDotWidth { get { return _singleDotWidth; } set { _singleDotWidth = value; } }
            public int DotHeight { get { return _dotHeight; } set { _dotHeight = value; } }
            public int DotWidth { get { return _dotWidth; } set { _dotWidth = value; } }
            public int XDots { get { return _xDots; } set { _xDots = value; } }
            public int YDots { get { return _yDots; } set { _yDots = value; } }

            public MapConfiguration(Rectangle bounds)
            {
                _bounds = bounds;
                _singleDotHeight = bounds.Height/40;
                _singleDotWidth = bounds.Width/50;
                // An area narrower than 50 pixels or shorter than 40 gives zero-size cells, so the
                // whole layout is zero. CreateMapImage then fails to build a zero-size Bitmap,
                // logs the error and leaves _bitmap null.
                if (_singleDotHeight == 0 || _singleDotWidth == 0)
                {
                    _dotHeight = 0;
                    _dotWidth = 0;
                    _xDots = 0;
                    _yDots = 0;
                    return;
                }
                _dotHeight = _singleDotHeight - 1;
                _dotWidth = _singleDotWidth - 1;
                _xDots = bounds.Width/_singleDotWidth;
                _yDots = bounds.Height/_singleDotHeight;
            }
        }

        /// <summary>
        /// The bitmaps are released under the lock, so a paint or drawing call cannot be using them
        /// at that moment.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (_bitmapLock)
                {
                    if (_bitmap != null)
                    {
                        _bitmap.Dispose();
                        _bitmap = null;
                    }
                    if (_blockBitmap != null)
                    {
                        _blockBitmap.Dispose();
                        _blockBitmap = null;
                    }
                }
            }
            base.Dispose(disposing);
        }

        public IMapView MapView
        {
            get { return _mapView; }
        }
        /// <summary>
        /// This lock guards the bitmaps, the layout, the message and the speed counters. Paint,
        /// mouse handling and the marshalled view calls all touch them.
        /// </summary>
        private readonly object _bitmapLock = new object();

        public MemoryMap()
        {
            _mapView = new MemoryMapView(this);
            // Double buffering and painting only in WM_PAINT avoid flicker. ResizeRedraw repaints
            // on resize, but the grid layout is rebuilt only by CreateMapImage.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// Resets the message and the speed sample, and builds the layout from the client area
        /// shrunk by one pixel each way. It then rebuilds the full-size map bitmap and the
        /// single-dot tile, which erases every dot drawn before.
        /// </summary>
        private void CreateMapImage(int length)
        {
            lock (_bitmapLock)
            {
                _message = null;
                _blockCount = 0;
                _lastTime = DateTime.Now;
                var rectangle = ClientRectangle;
                rectangle.Width -= 1;
                rectangle.Height -= 1;
                _mapConfiguration = new MapConfiguration(rectangle);

                if (_bitmap != null)
                {
                    _bitmap.Dispose();
                    _bitmap = null;
                }
                try
                {
                    _bitmap = new Bitmap(Width, Height);
                    if (_blockBitmap != null)
                    {
                        _blockBitmap.Dispose();
                        _blockBitmap = null;
                    }
                    // The tile is exactly one dot in size. SetMapBlock draws it unscaled at each
                    // cell.
                    _blockBitmap = new Bitmap(_mapConfiguration.DotWidth, _mapConfiguration.DotHeight);
                    using (Graphics gfx = Graphics.FromImage(_blockBitmap))
                    {
                        var rect = new Rectangle(0, 0, _mapConfiguration.DotWidth, _mapConfiguration.DotHeight);
                        using (var fillBrush = new LinearGradientBrush(rect, Color.FromArgb(0, 128, 0), Color.FromArgb(42, 230, 42), 90f, false))
                        {
                            gfx.FillRectangle(fillBrush, rect);
                            // DrawRectangle outlines width+1 by height+1 pixels, so shrinking by
                            // one keeps the dark green border inside the tile.
                            rect.Width--;
                            rect.Height--;
                            gfx.DrawRectangle(Pens.DarkGreen, rect);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // _bitmap is left null after a failure. Later SetMapBlock calls fail into
                    // their own catch, and OnPaint draws neither the map nor the status line.
                    Log.Error(ex);
                    if (_bitmap != null)
                    {
                        _bitmap.Dispose();
                    }
                    _bitmap = null;
                }
            }
            // Invalidate is called outside the lock. It only queues a repaint, and that repaint
            // will take the lock itself.
            Invalidate();
        }

        /// <summary>
        /// Stamps the green tile at the block's cell, counting cells row by row. With 55 columns,
        /// block 60 sits at x = 5 and y = 1, so the tile goes at (1+5*9, 1+1*9) = (46, 10). The
        /// counter increment feeds the speed shown by OnPaint.
        /// </summary>
        private void SetMapBlock(int blockNo)
        {
            lock (_bitmapLock)
            {
                try
                {
                    _blockCount++;

                    // Clearing the message brings the status line back on the next paint.
                    _message = null;
                    using (Graphics gfx = Graphics.FromImage(_bitmap))
                    {
                        int x = blockNo % _mapConfiguration.XDots;
                        int y = blockNo / _mapConfiguration.XDots;

                        var margins = new Rectangle(1 + x * _mapConfiguration.SingleDotWidth, 1 + y * _mapConfiguration.SingleDotHeight, _mapConfiguration.DotWidth, _mapConfiguration.DotHeight);
                        gfx.DrawImageUnscaled(_blockBitmap, margins);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    if (_bitmap != null)
                    {
                        _bitmap.Dispose();
                    }
                    _bitmap = null;
                }
            }
            Invalidate();
        }

        /// <summary>
        /// Fills a light gray dot for every set bit, using the same row-by-row cell mapping as
        /// SetMapBlock. A failure is only logged here, and the bitmap is kept.
        /// </summary>
        private void SetMapBlocks(BitArray blocks)
        {
            lock (_bitmapLock)
            {
                _message = null;
                try
                {
                    using (Graphics gfx = Graphics.FromImage(_bitmap))
                    {
                        for (int i = 0; i < blocks.Length; i++)
                        {
                            if (!blocks[i]) continue;

                            int x = i % _mapConfiguration.XDots;
                            int y = i / _mapConfiguration.XDots;
                            gfx.FillRectangle(Brushes.LightGray, 1 + x * _mapConfiguration.SingleDotWidth, 1 + y * _mapConfiguration.SingleDotHeight, _mapConfiguration.DotWidth, _mapConfiguration.DotHeight);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            Invalidate();
        }

        /// <summary>
        /// Maps the pointer to a grid cell in proportion to its position. With width 499 and 55
        /// columns, X = 100 gives column (100/499)*55 = 11. The hover text shows the start address
        /// plus the cell index multiplied by 0x100. No repaint is requested here, so the text shows
        /// on the next paint.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            lock (_bitmapLock)
            {
                if (_bitmap != null)
                {
                    var mapConfiguration = _mapConfiguration;
                    var startAddress = _mapView.StartAddress;
                    int x = (int)((e.X / (double)mapConfiguration.Bounds.Width) * mapConfiguration.XDots);
                    int y = (int)((e.Y / (double)mapConfiguration.Bounds.Height) * mapConfiguration.YDots);
                    int address = (y * mapConfiguration.XDots) + x;
                    hovered = string.Format("   Hovered: {0:x8}", startAddress + (address * 0x100));
                }
                else
                {
                    hovered = null;
                }
                base.OnMouseMove(e);
            }
        }

        /// <summary>
        /// Hover text is cleared without taking the lock and without requesting a repaint.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = null;
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {

            try
            {
                lock (_bitmapLock)
                {
                    if (_bitmap != null)
                    {
                        e.Graphics.DrawImage(_bitmap, 0, 0, _bitmap.Width, _bitmap.Height);
                    }
                    e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                    if (_message != null)
                    {
                        e.Graphics.DrawString(_message, SystemFonts.MessageBoxFont, SystemBrushes.ControlDarkDark, 0, ClientRectangle.Height - 16);
                    }
                    else
                    {
                        if (_bitmap != null)
                        {
                            // Speed is recalculated only after more than 10 blocks since the last
                            // sample. For example, 40 blocks in 2 seconds gives 0.25*40/2 = 5.00.
                            // Until the first sample _speed is 0, so no speed text is shown.
                            if (_blockCount > 10)
                            {
                                _speed = (0.25*_blockCount)/(DateTime.Now - _lastTime).TotalSeconds;
                                _lastTime = DateTime.Now;
                                _blockCount = 0;
                            }
                            var speedStr = _speed > 0 ? $"({_speed:0.00} kb/s)" : "";
                            var mouseMode = hovered;
                            e.Graphics.DrawString(
                                $"Now writing: 0x{_mapView.LastSentAddress:x8} {speedStr} {mouseMode ?? string.Empty}",
                                SystemFonts.MessageBoxFont, SystemBrushes.ControlDarkDark, 0,
                                _mapConfiguration.Bounds.Height - 16);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        /// <summary>
        /// Clears the map bitmap to BackColor, so every dot drawn so far is lost. The message then
        /// stays in place of the status line until the next drawing call clears it.
        /// </summary>
        internal void SetMessage(string message)
        {
            lock (_bitmapLock)
            {
                if (_bitmap != null)
                {
                    using (Graphics gfx = Graphics.FromImage(_bitmap))
                    {
                        gfx.Clear(BackColor);
                    }
                }
                _message = message;
            }
            Invalidate();
        }
    }
}
