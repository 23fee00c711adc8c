/*
 * Supplies a tooltip title and text for points it reports it can cover.
 */
using System.Drawing;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    public interface ITooltipTextProvider
    {
        bool CanProvideTooltipFor(Point p);

        string TooltipTitle { get; }

        string TooltipText { get; }
    }
}
