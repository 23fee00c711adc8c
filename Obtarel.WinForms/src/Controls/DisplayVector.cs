/*
 * Concrete display vector that forwards text and coordinate values to a wrapped Vector. It draws
 * in blue with a line width of 1 unless other values are set. Font family, style and size are read
 * from the system message box font each time.
 */
using System.Drawing;
using Obtarel.MathExt;

namespace Obtarel.WinForms.Controls
{
	public class DisplayVector : IDisplayVector
	{
		private readonly Vector _vector;
		private Color _color = Color.Blue;
		public Color Color
		{
			get { return _color; }
			set { _color = value; }
		}

		/// <summary>
		/// Each of the three font properties reads SystemFonts.MessageBoxFont again on every
		/// access, so it follows the current system setting.
		/// </summary>
		public FontFamily FontFamily
		{
			get { return SystemFonts.MessageBoxFont.FontFamily; }
		}

		public FontStyle FontStyle
		{
			get { return SystemFonts.MessageBoxFont.Style; }
		}

		public float FontEmSize
		{
			get { return SystemFonts.MessageBoxFont.Size; }
		}

		public float LineWidth { get; set; }

		public DisplayVector(Vector vector)
		{
			_vector = vector;
			LineWidth = 1;
		}

		/// <summary>
		/// Chains to the one-argument constructor, so LineWidth is already 1 before the color
		/// replaces the blue default.
		/// </summary>
		public DisplayVector(Vector vector, Color color):this(vector)
		{
			_color = color;
		}

		public string Text
		{
			get { return _vector.Text; }
		}

		public double Real
		{
			get { return _vector.Real; }
		}

		public double Imag
		{
			get { return _vector.Imag; }
		}

		public double Abs
		{
			get { return _vector.Abs; }
		}

		public double Angle
		{
			get { return _vector.Angle; }
		}
	}
}
