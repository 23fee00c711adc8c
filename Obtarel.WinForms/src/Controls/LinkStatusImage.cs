/*
 * Shows a link status as a row of square blocks: dark red with a centred icon when disconnected,
 * dark green when connected, and a moving highlight while transferring. The timer's ticks carry
 * the frame to show, and the handler stores that frame and invalidates. OnPaint then uses it as
 * the index of the highlighted block. The frame count tracks how many blocks fit the width, and
 * the timer runs only while the status needs animation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Obtarel.WinForms.Components;

namespace Obtarel.WinForms.Controls
{
    public class LinkStatusImage : Control
    {
        private readonly AnimationTimer _timer = new AnimationTimer(15, 10);
        private volatile int _currentFrame;
        private LinkStatus _status;

        public LinkStatusImage()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;

            AttachHandlers();
            UpdateFrameCount();
            // The field already holds Disconnected, so this assignment returns early and the timer
            // stays off.
            Status = LinkStatus.Disconnected;
        }

        private void AttachHandlers() => _timer.Tick += Timer_Tick;

        private void DetachHandlers() => _timer.Tick -= Timer_Tick;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DetachHandlers();
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            UpdateFrameCount();
            base.OnResize(e);
        }

        private void UpdateFrameCount() => _timer.FrameCount = GetFrameCount();

        /// <summary>
        /// One frame per 16-pixel block slot, rounded up: a width of 100 gives 7 frames, matching
        /// the blocks drawn at x = 0, 16, ..., 96.
        /// </summary>
        private int GetFrameCount() => (int) Math.Ceiling(ClientSize.Width/16.0);

        private void Timer_Tick(AnimationTimer timer, double elapsedMs, int frameToShow)
        {
            _currentFrame = frameToShow;
            Invalidate();
        }

        /// <summary>
        /// True for any value of 2 or more, covering either transfer direction, alone or combined
        /// with Connected.
        /// </summary>
        private bool ShouldAnimate => _status >= LinkStatus.TransferringLeft;

        public LinkStatus Status
        {
            get { return _status; }
            set
            {
                if (value == _status)
                    return;

                var oldAnimate = ShouldAnimate;
                _status = value;
                // The frame is reset only when animation switches on; a change between the two
                // transfer directions leaves the frame as it is.
                if (ShouldAnimate && !oldAnimate)
                    _currentFrame = 0; //reset
                _timer.Enabled = ShouldAnimate;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            const int frameWidth = 8;
            var rect = ClientRectangle;

            var color = !Enabled ? SystemColors.GrayText : Status == LinkStatus.Disconnected ? Color.DarkRed : Color.DarkGreen;
            var brushDark = !Enabled ? SystemBrushes.GrayText : Status == LinkStatus.Disconnected ? Brushes.DarkRed : Brushes.DarkGreen;
            var brushLight = Brushes.MediumSeaGreen;
            var brushLightest = Brushes.LightGreen;

            using (var pen = new Pen(color, frameWidth))
            {
                var vPos = Height / 2 - frameWidth/2;
                pen.DashStyle = DashStyle.Dot;
                
                // Read once, so the whole pass uses one frame value even if a tick updates the
                // field meanwhile.
                var precomputedFrame = _currentFrame;
                // Mirrors the frame so the highlight runs right to left: with 7 frames, frame 2
                // maps to block 4. Only the exact TransferringLeft value is mirrored, not
                // combinations with other flags.
                if (Status == LinkStatus.TransferringLeft)
                    precomputedFrame = GetFrameCount() - 1 - precomputedFrame;

                var i = 0;
                for (var x = 0; x < Width; x += ((2 * frameWidth)))
                {
                    var pencil = brushDark;
                    if (ShouldAnimate)
                    {
                        // The block at the frame index is drawn lightest and its two neighbours
                        // lighter, giving a three-block glow.
                        if (i == precomputedFrame)
                            pencil = brushLightest;
                        else if (i == precomputedFrame - 1 || i == precomputedFrame + 1)
                            pencil = brushLight;
                    }

                    e.Graphics.FillRectangle(pencil, new Rectangle(x, vPos, frameWidth, frameWidth));
                    ++i;
                }
            }

            if (Status == LinkStatus.Disconnected)
            {
                var bmp = Resource.Delete_48;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                e.Graphics.DrawImageUnscaled(bmp, new Point(Width / 2 - bmp.Width / 2, 0));
            }
            base.OnPaint(e);
        }

        [Flags]
        public enum LinkStatus
        {
            Disconnected = 0,
            Connected = 1,
            TransferringLeft = 2,
            TransferringRight = 4,

            // The PC is on the left, the device on the right.
            Inactive = Disconnected,
            Active = Connected,
            ReceiveData = TransferringLeft,
            SendData = TransferringRight
        }
    }
}
