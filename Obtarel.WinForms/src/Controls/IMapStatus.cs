/*
 * What a BlockMap tells its renderer about the hovered block.
 */
using Obtarel.Collections;

namespace Obtarel.WinForms.Controls
{
	public interface IMapStatus
	{
		Range<uint> TotalRange { get; }
		uint HoveredBlock { get; }
	}
}
