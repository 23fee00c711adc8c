using System.Drawing;

namespace Obtarel.Pmu.ManagementConsole.Commands
{
    /// <summary>
    /// Where the user was pointing when a PMU command was asked for.
    /// </summary>
    public class GuiContext
    {
        public Point MouseLocation { get; set; }

        public bool IsMouseHoveringMap { get; set; }

        public uint CounterAtLocation { get; set; }
    }
}
