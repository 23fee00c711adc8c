using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    /// <summary>
    /// The PMU's 320x240 monochrome screen: 40 bytes a row, most significant bit first, a cleared bit is a dark pixel.
    /// </summary>
    public class Lcd : UserControl
    {
        public const int ScreenWidth = 320;
        public const int ScreenHeight = 240;
        private const int BytesPerRow = ScreenWidth / 8;
        private Bitmap _screen = new Bitmap(ScreenWidth, ScreenHeight);
        private bool _dimmed;
        private bool _highlighted;

        public Lcd()
        {
            DoubleBuffered = true;
        }

        public bool Dimmed
        {
            get { return _dimmed; }
            set { _dimmed = value; Invalidate(); }
        }

        public bool Highlighted
        {
            get { return _highlighted; }
            set { _highlighted = value; Invalidate(); }
        }

        /// <summary>
        /// Shows the screen twice its size.
        /// </summary>
        public bool Zoom { get; set; }

        public void DisplayData(byte[] data)
        {
            if (data == null || data.Length < BytesPerRow * ScreenHeight)
                return;
            var bmp = new Bitmap(ScreenWidth, ScreenHeight);
            for (var y = 0; y < ScreenHeight; y++)
                for (var x = 0; x < ScreenWidth; x++)
                    bmp.SetPixel(x, y, (data[y * BytesPerRow + x / 8] & (0x80 >> (x % 8))) == 0 ? Color.Black : Color.White);
            var old = _screen;
            _screen = bmp;
            old.Dispose();
            if (InvokeRequired)
                BeginInvoke(new Action(Invalidate));
            else
                Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var scale = Zoom ? 2 : 1;
            var g = e.Graphics;
            g.Clear(_highlighted ? Color.LightGreen : BackColor);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.DrawImage(_screen, 0, 0, ScreenWidth * scale, ScreenHeight * scale);
            if (_dimmed)
                using (var veil = new SolidBrush(Color.FromArgb(128, Color.Gray)))
                    g.FillRectangle(veil, ClientRectangle);
            base.OnPaint(e);
        }

        /// <summary>
        /// Saves the screen as shown to a PNG file that the user chooses.
        /// </summary>
        public void CaptureScreen()
        {
            using (var dialog = new SaveFileDialog { Filter = "PNG image|*.png", FileName = $"screen-{DateTime.Now:yyyyMMdd-HHmmss}.png" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _screen.Save(dialog.FileName, ImageFormat.Png);
            }
        }
    }
}
