/*
 * Abstract base for display vectors: text, Real, Imag, Abs and Angle are read from the wrapped
 * Vector on every access. Color, font and line width are left for subclasses to supply.
 */
using System.Drawing;
using Obtarel.MathExt;

namespace Obtarel.WinForms.Controls
{
	public abstract class ADisplayVector : IDisplayVector
	{
		private readonly Vector _vector;

		public string Text
		{
			get { return _vector.Text; }
		}

		public abstract Color Color { get; }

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

		public abstract FontFamily FontFamily { get; }

		public abstract FontStyle FontStyle { get; }

		public abstract float FontEmSize { get; }

		public abstract float LineWidth { get; }

		/// <summary>
		/// The vector is stored as given and is not checked for null. A null vector fails only when
		/// one of the forwarding properties is read.
		/// </summary>
		public ADisplayVector(Vector vector)
		{
			_vector = vector;
		}
	}
}
