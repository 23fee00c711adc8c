/*
 * Runs a one-second WinForms timer. While Enabled, each tick raises Tick and then asks the
 * registered providers which one covers the cursor, in the container's coordinates. The first
 * provider that answers yes supplies the tooltip; if none does, the tooltip is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Controls
{
    /// <summary>
    /// Ticks the panels of a container once a second and shows the tooltip of the provider under the mouse.
    /// </summary>
    public class TooltipInteraction : IUpdateTimer, ITooltipInteraction, IDisposable
    {
        private readonly FlowLayoutPanel _container;
        private readonly List<ITooltipTextProvider> _providers = new List<ITooltipTextProvider>();
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private readonly ToolTip _toolTip = new ToolTip();
        private ITooltipTextProvider _shown;

        public event EventHandler Tick;

        public TooltipInteraction(FlowLayoutPanel container)
        {
            _container = container;
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        public bool Enabled { get; set; } = true;

        public void RegisterProvider(ITooltipTextProvider provider)
        {
            // Every access to the provider list is locked, so registration can happen while a tick
            // is reading the list.
            lock (_providers) _providers.Add(provider);
        }

        public void UnregisterProvider(ITooltipTextProvider provider)
        {
            lock (_providers) _providers.Remove(provider);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!Enabled) return;
            Tick?.Invoke(this, EventArgs.Empty);
            var location = _container.PointToClient(Cursor.Position);
            ITooltipTextProvider provider;
            lock (_providers) provider = _providers.FirstOrDefault(p => p.CanProvideTooltipFor(location));
            if (provider == null) {
                _toolTip.Hide(_container);
            } else if (provider != _shown || _toolTip.ToolTipTitle != provider.TooltipTitle) {
                _toolTip.ToolTipTitle = provider.TooltipTitle;
                // The tooltip appears 16 pixels to the right of and below the cursor.
                _toolTip.Show(provider.TooltipText, _container, location.X + 16, location.Y + 16);
            }
            _shown = provider;
        }

        public void Dispose()
        {
            _timer.Dispose();
            _toolTip.Dispose();
        }
    }
}
