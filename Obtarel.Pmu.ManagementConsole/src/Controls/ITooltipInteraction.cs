/*
 * Lets tooltip text providers be registered with and removed from a tooltip host.
 */
namespace Obtarel.Pmu.ManagementConsole.Controls
{
    public interface ITooltipInteraction
    {
        void RegisterProvider(ITooltipTextProvider provider);

        void UnregisterProvider(ITooltipTextProvider provider);
    }
}
