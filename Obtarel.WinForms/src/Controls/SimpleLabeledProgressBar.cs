/*
 * Flat progress bar painted by hand: a background fill, a bar whose width follows Value relative
 * to Maximum, a thin outline around the bar, a border, and the control's Text centred on top.
 * Changing Value or a colour invalidates the control. Changing Minimum or Maximum stores the limit
 * without repainting.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.WinForms.Controls
{
    public class SimpleLabeledProgressBar : Control
    {
        private decimal _minimum;
        private decimal _value;
        private Color _borderColor = Color.Black;
        private Color _barColor = Color.Green;
        private decimal _maximum = 100;

        public SimpleLabeledProgressBar()
        {
            var styles = ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint;
            // Double buffering is enabled only outside remote desktop sessions; inside one,
            // painting goes straight to the screen.
            if(!SystemInformation.TerminalServerSession)
                styles |= ControlStyles.OptimizedDoubleBuffer;
            SetStyle(styles, true);
        }

        public Color BorderColor
        {
            get { return _borderColor; }
            set
            {
                if (_borderColor == value)
                    return;
                _borderColor = value;
                Invalidate();
            }
        }

        public Color BarColor
        {
            get { return _barColor; }
            set
            {
                if (_barColor == value)
                    return;
                _barColor = value;
                Invalidate();
            }
        }

        [DefaultValue(0)]
        public decimal Minimum
        {
            get { return _minimum; }
            set
            {
                if (_minimum == value)
                    return;
                if (value > _maximum)
                    throw new ArgumentOutOfRangeException("Minimum must be smaller than maximum ({0})".FormatWith(_maximum));
                _minimum = value;
            }
        }

        [DefaultValue(100)]
        public decimal Maximum
        {
            get { return _maximum; }
            set
            {
                if(_maximum == value)
                    return;
                if(value < _minimum)
                    throw new ArgumentOutOfRangeException("Maximum must be larger than minimum ({0})".FormatWith(_minimum));
                _maximum = value;
            }
        }

        [DefaultValue(0)]
        public decimal Value
        {
            get { return _value; }
            set
            {
                // A change smaller than 0.001 counts as no change and causes neither validation
                // nor a repaint.
                if(Math.Abs(_value- value) < 0.001m)
                    return;
                if(value > _maximum || value < _minimum)
                    throw new ArgumentOutOfRangeException("Value must be between the minimum ({0}) and maximum value ({1})".FormatWith(_minimum, _maximum));
                _value = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var rect = DisplayRectangle;
            // draw background
            var rectF = new RectangleF(rect.Left, rect.Top, rect.Width, rect.Height);
            using (var brush = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(brush, rect);

            // The bar width is measured from zero against Maximum and truncated: a width of 200
            // with Value 25 and Maximum 100 gives 50 pixels. Minimum does not enter the
            // calculation.
            var barSize = _maximum == 0 ? 0 : (int) (rect.Width*(_value/_maximum));
            //draw progress
            using (var brush = new SolidBrush(BarColor))
                e.Graphics.FillRectangle(brush, new Rectangle(rect.Left, rect.Top, barSize, rect.Height));

            // Outlines the filled bar with a one-pixel dark line, one pixel shorter than the
            // control so the bottom edge stays inside it.
            e.Graphics.DrawRectangle(SystemPens.ControlDark, rectF.X,rectF.Y,barSize,rectF.Height - 1);

            // The border is drawn after the bar so it stays visible over the bar's edges.
            using (var pen = new Pen(BorderColor, 1))
                e.Graphics.DrawRectangle(pen, rectF.X, rectF.Y, rectF.Width-1, rectF.Height-1);
            // Text is centred both ways over the whole client rectangle in the system text colour,
            // regardless of ForeColor.
            if (!Text.IsNullOrEmpty())
            {
                using (var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                })
                using (Brush b = new SolidBrush(SystemColors.ControlText))
                    e.Graphics.DrawString(Text ?? "", Font, b, rectF, sf);
            }

        }
    }
}
