/*
 * Provides two shared, replaceable fonts built from the system message-box font: Title is 4 points
 * larger and bold, Text 1 point larger and regular.
 */
using System.Drawing;

namespace Obtarel.Weld.PrintingUnit.FwUpload
{
    class Fonts
    {
        /// <summary>
        /// Static initializers run in textual order, so this field must stay above _title and
        /// _text, which read it.
        /// </summary>
        static readonly Font SystemFont = SystemFonts.MessageBoxFont;

        public static Font Title
        {
            get { return _title; }
            set { _title = value; }
        }
        static Font _title = new Font(SystemFont.Name, SystemFont.Size + 4, FontStyle.Bold);

        public static Font Text
        {
            get { return _text; }
            set { _text = value; }
        }
        static Font _text = new Font(SystemFont.Name, SystemFont.Size + 1, FontStyle.Regular);
    }
}
