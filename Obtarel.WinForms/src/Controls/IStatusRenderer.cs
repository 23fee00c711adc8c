/*
 * Draws one BlockMap block for a status and describes a hovered block.
 */
using System.Drawing;

namespace Obtarel.WinForms.Controls
{
	public interface IStatusRenderer<T>
	{
		void Render(T status, Graphics g, Rectangle r);
		string GetDescription(T status, IMapStatus mapStatus);
	}
}
