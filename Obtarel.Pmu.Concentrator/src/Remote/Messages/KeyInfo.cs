/*
 * Holds a 16-bit key code and the screen number it applies to, settable directly or through the
 * two-argument constructor.
 */
namespace Obtarel.Pmu.Concentrator.Remote.Messages
{
    public class KeyInfo
    {
        public ushort KeyCode { get; set; }
        public ushort ScreenCode { get; set; }

        public KeyInfo()
        {
        }

        public KeyInfo(ushort keyCode, ushort screenCode)
        {
            KeyCode = keyCode;
            ScreenCode = screenCode;
        }
    }
}
