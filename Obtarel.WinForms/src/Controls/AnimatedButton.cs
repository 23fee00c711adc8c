/*
 * Renders a hover-animated image button into an offscreen bitmap. A WinForms timer ticks every 10
 * ms and moves a 0..1 state toward 1 while the mouse is over the control, or toward 0 after it
 * leaves. On each tick it redraws the image at 80–100% size plus the caption into _frame. OnPaint
 * only copies that finished frame, and both sides lock imageLock so the frame is never swapped
 * while being copied. Mouse enter and leave just flip _hovered and restart the timer, and the
 * timer stops itself once the state reaches its target.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using Obtarel.WinForms.Extensions;

namespace Obtarel.WinForms.Controls
{
    public class AnimatedButton : Control
    {
        #region Fields

        /// <summary>
        /// Shared by the tick handler and OnPaint; _frame is only created, disposed or drawn while
        /// holding it.
        /// </summary>
        private readonly object imageLock = new object();
        private Color _inactiveTextColor = Color.LightBlue;

        private Color _activeTextColor = Color.White;
        private float _animationStep = 0.2f;
        private Bitmap _frame;
        private IContainer components;

        private Timer animTimer;
        private Image _img;
        private bool _hovered;
        /// <summary>
        /// Hover progress from 0 (resting) to 1 (fully hovered); it drives the image scale.
        /// </summary>
        private float _state;

        #endregion

        #region Properties
        /// <summary>
        /// Setting this doesn't redraw; the new colour appears in the next frame the timer builds.
        /// </summary>
        public Color InactiveTextColor
        {
            get { return _inactiveTextColor; }
            set { _inactiveTextColor = value; }
        }

        public Color ActiveTextColor
        {
            get { return _activeTextColor; }
            set { _activeTextColor = value; }
        }

        /// <summary>
        /// How far the hover transition advances on each timer tick.
        /// The value is kept between 0.1 and 1.
        /// </summary>
        public float AnimationStep
        {
            get { return _animationStep; }
            set
            {
                var val = value;
                // Example: 5 is stored as 1 and 0.05 as 0.1. A step of 0.2 reaches full hover in 5
                // ticks and returns to rest in 10, since leaving moves at half the step.
                if (val > 1.0)
                    val = 1;
                else if (val < 0.1)
                    val = 0.1f;

                _animationStep = val;
            }
        }

        /// <summary>
        /// Setting this doesn't redraw by itself; the timer started in the constructor keeps
        /// ticking while no image is set, so a later image is drawn on the next tick.
        /// </summary>
        public Image Image
        {
            get { return _img; }
            set { _img = value; }
        }

        #endregion

        #region Constructor

        public AnimatedButton()
        {
            // Initialize components
            InitializeComponent();
            // In the designer the styles stay at their defaults and the timer never starts, so no
            // frame is built there.
            if (this.IsInDesignMode())
                return;

            // Set paint styles and cursor
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            this.BackColor = Color.Transparent;

            // Set cursor to hand symbol
            this.Cursor = Cursors.Hand;

            // Starts one pass so the first frame is built even before any hover.
            animTimer.Start(); // Starten
        }

        // When loading the control with a specific image
        public AnimatedButton(Image img) : this()
        {
            Image = img;
        }

        #endregion

        #region Events

        /// <summary>
        /// Draws nothing until the timer has produced a frame, which requires an image.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            lock (imageLock)
            {
                if (_frame != null)
                    e.Graphics.DrawImageUnscaled(_frame, 0, 0);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hovered = true;

            // Restarting is needed because the tick handler stops the timer once the state
            // settles.
            animTimer.Start();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hovered = false;
            animTimer.Start();

            base.OnMouseLeave(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();

                lock (imageLock)
                {
                    if (_frame != null)
                    {
                        _frame.Dispose();
                        _frame = null;
                    }
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.animTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // animTimer
            // 
            this.animTimer.Interval = 10;
            this.animTimer.Tick += new System.EventHandler(this.animTimer_Tick);
            this.ResumeLayout(false);

        }

        private void animTimer_Tick(object sender, EventArgs e)
        {
            lock (imageLock)
            {
                // Returning here leaves the timer running, which is what lets an image assigned
                // later be picked up.
                if (_img == null)
                    return;

                if (_frame != null)
                    _frame.Dispose();

                // A fresh bitmap each tick follows the current client size, so a resize shows on
                // the next tick.
                _frame = new Bitmap(ClientRectangle.Width, ClientRectangle.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                float new_state = _hovered ? 1.0f : 0.0f; 

                // Entering moves up by the full step and leaving moves down by half of it, both
                // clamped at the target.
                if (_hovered)
                {
                    if (_state < new_state)
                    {
                        _state += _animationStep;
                        if (_state > new_state)
                            _state = new_state;
                    }
                }
                if (!_hovered)
                {
                    if (_state > new_state)
                    {
                        _state -= 0.5f * _animationStep;
                        if (_state < new_state)
                            _state = new_state;
                    }

                }

                // Checked before drawing, so the tick that reaches the target still renders the
                // final frame.
                if (Math.Abs(_state - new_state) < 0.0001f)
                    animTimer.Stop();

                float blue = 1.0f;
                float green = 1.0f;
                float add_red = 1.0f;
                float add_green = 1.0f;
                float resizeAnim = 0.8f;

                // Each diagonal entry is c + state·(1 − c), running from c at rest to 1 when
                // hovered; with every c at 1 the matrix stays the identity at all states.
                ColorMatrix cm = new ColorMatrix(new[]
                {
                    new[] {_state + add_red - (_state*add_red), 0.0f, 0.0f, 0.0f, 0.0f},
                    new[] {0.0f, _state + green - (_state*green), 0.0f, 0.0f, 0.0f},
                    new[] {0.0f, 0.0f, _state + blue - (_state*blue), 0.0f, 0.0f},
                    new[] {0.0f, 0.0f, 0.0f, _state + add_green - (_state*add_green), 0.0f},
                    new[] {0.0f, 0.0f, 0.0f, 0.0f, 1.0f},
                });

                using (var g = Graphics.FromImage(_frame))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;

                    // Scale is 0.8 + 0.2·state: a 100-px image is 80 px at rest, 90 px halfway and
                    // 100 px when hovered.
                    var resizedWidth = (int)(_img.Width * (_state + resizeAnim - (_state * resizeAnim)));
                    var resizedHeight = (int)(_img.Height * (_state + resizeAnim - (_state * resizeAnim)));
                    // The first two terms centre the full-size image and the last shrinks it about
                    // that centre; e.g. width 120, image 100, resized 80 gives X = 10 + 10 = 20.
                    // Vertically it centres within the top 90% of the height, leaving room for the
                    // caption.
                    var rect = new Rectangle(
                        ClientRectangle.X + (ClientRectangle.Width - _img.Width) / 2 + (_img.Width - resizedWidth) / 2,
                        ClientRectangle.Y +
                        (int)((ClientRectangle.Height * 0.9 - _img.Height) / 2 + (_img.Height - resizedHeight) / 2),
                        resizedWidth, resizedHeight);

                    using (var ia = new ImageAttributes())
                    {
                        ia.SetColorMatrix(cm);
                        g.DrawImage(_img, rect, 0, 0, _img.Width, _img.Height, GraphicsUnit.Pixel, ia);
                    }

                    var font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11, FontStyle.Regular);
                    var size = g.MeasureString(Text, font);
                    using (
                        Brush brush = new SolidBrush(_hovered ? ActiveTextColor : InactiveTextColor)
                        )
                    {
                        // The caption is centred horizontally, with its middle 22 px above the
                        // bottom edge.
                        g.DrawString(Text, font, brush,
                            new PointF(ClientRectangle.X + (ClientRectangle.Width - size.Width) / 2,
                                ClientRectangle.Y + (ClientRectangle.Height) - 22 - size.Height / 2));
                    }
                    font.Dispose();
                }
            }
            // Called outside the lock; OnPaint then copies the new frame.
            Invalidate();
        }
        #endregion
    }
}
