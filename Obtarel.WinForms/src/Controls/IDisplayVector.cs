/*
 * A vector as VectorDiagram draws it: value, label, colour, font and line width.
 */
using System.Drawing;

namespace Obtarel.WinForms.Controls
{
	public interface IDisplayVector
	{
		string Text { get; }
		Color Color { get; }
		double Real { get; }
		double Imag { get; }
		double Abs { get; }
		double Angle { get; }
		FontFamily FontFamily { get; }
		FontStyle FontStyle { get; }
		float FontEmSize { get; }
		float LineWidth { get; }
	}
}
