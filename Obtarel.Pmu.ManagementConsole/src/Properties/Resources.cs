using System.Drawing;

namespace Obtarel.Pmu.ManagementConsole.Properties
{
    /// <summary>
    /// The images of the rack keys and the capture button: blank placeholders.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap right => new Bitmap(24, 24);
        internal static Bitmap left => new Bitmap(24, 24);
        internal static Bitmap up => new Bitmap(24, 24);
        internal static Bitmap down => new Bitmap(24, 24);
        internal static Bitmap esc => new Bitmap(24, 24);
        internal static Bitmap ent => new Bitmap(24, 24);
        internal static Bitmap foto => new Bitmap(24, 24);
    }
}
