/*
 * Holds shared fonts based on the message box system font: titles are bold and 4 points larger,
 * text is regular and 1 point larger.
 */
using System.Drawing;
using System.Windows.Forms;

using log4net;

namespace Obtarel.FirmwareUpload
{
    internal class Fonts
    {
        private static readonly Font SystemFont = SystemFonts.MessageBoxFont;
        private static Font _title = new Font(SystemFont.Name, SystemFont.Size + 4, FontStyle.Bold);
        private static Font _text = new Font(SystemFont.Name, SystemFont.Size + 1, FontStyle.Regular);

        /// <summary>
        /// The setters replace the shared font for every later reader in the process.
        /// </summary>
        public static Font Title { get => _title; set => _title = value; }

        public static Font Text { get => _text; set => _text = value; }
    }
}
