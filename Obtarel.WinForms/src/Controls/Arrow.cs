/*
 * Draws a black arrow: a one-pixel line through the middle of the control along the chosen axis,
 * with a filled triangular head at the chosen end. For left and right the head is as tall as the
 * control and Height pixels long. For up and down it is as wide as the control and Width pixels
 * long.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Obtarel.WinForms.Controls
{
    public class Arrow : Control
    {
        public Arrow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        }

        [EditorBrowsable(EditorBrowsableState.Always)]
        [Browsable(true)]
        [DefaultValue(ArrowDirection.Left)]
        public ArrowDirection Direction
        {
            get { return _direction; }
            // An unchanged value is ignored to avoid a needless repaint; any real change
            // invalidates so the new head is drawn.
            set
            {
                if (value == _direction)
                    return;

                _direction = value;
                Invalidate();
            }
        }

        private ArrowDirection _direction;

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
            e.Graphics.InterpolationMode = InterpolationMode.High;
            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;

            var d = Direction;
            // Values other than the four cases draw no line or head.
            switch (d)
            {
                case ArrowDirection.Left:
                    e.Graphics.DrawLine(Pens.Black, 0, Height/2, Width, Height/2);
                    // Example for a 100×20 control: tip at (0,10), base running from (20,0) to
                    // (20,20).
                    var leftSideArrow = new[] { new Point(0, Height/2), new Point(Height, 0), new Point(Height, Height) };
                    e.Graphics.FillPolygon(Brushes.Black, leftSideArrow);
                    break;
                case ArrowDirection.Right:
                    e.Graphics.DrawLine(Pens.Black, 0, Height/2, Width, Height/2);
                    var rightSideArrow = new[] { new Point(Width - Height, 0), new Point(Width, Height/2), new Point(Width - Height, Height) };
                    e.Graphics.FillPolygon(Brushes.Black, rightSideArrow);
                    break;
                case ArrowDirection.Up:
                    e.Graphics.DrawLine(Pens.Black, Width/2, 0, Width/2, Height);
                    var topSideArrow = new[] { new Point(Width/2, 0), new Point(0, Width), new Point(Width, Width) };
                    e.Graphics.FillPolygon(Brushes.Black, topSideArrow);
                    break;
                case ArrowDirection.Down:
                    e.Graphics.DrawLine(Pens.Black, Width/2, 0, Width/2, Height);
                    // The base sits Width pixels above the bottom, so a control shorter than it is
                    // wide puts the base above the top edge.
                    var bottomSideArrow = new[] { new Point(Width, Height - Width), new Point(Width/2, Height), new Point(0, Height - Width) };
                    e.Graphics.FillPolygon(Brushes.Black, bottomSideArrow);
                    break;
            }
        }

    }

}
