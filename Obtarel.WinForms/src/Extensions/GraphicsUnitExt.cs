/*
 * Extension methods on graphics units.
 */
using System.Drawing;

namespace Obtarel.WinForms.Extensions
{
	public static class GraphicsUnitExt
	{
		/// <summary>
		/// The width of one screen pixel (96 per inch) expressed in the given page unit.
		/// </summary>
		public static float Get1PixelWidth(this GraphicsUnit @this)
		{
			switch (@this)
			{
				case GraphicsUnit.Point: return 72f / 96;
				case GraphicsUnit.Inch: return 1f / 96;
				case GraphicsUnit.Document: return 300f / 96;
				case GraphicsUnit.Millimeter: return 25.4f / 96;
				default: return 1;
			}
		}
	}
}
