/*
 * Label that draws its text with a middle ellipsis when it does not fit, and shows the full text
 * in a tooltip on hover.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.WinForms.Controls
{
    public class PathLabel : Label
    {
        private readonly ToolTip _tooltip = new ToolTip();

        /// <summary>
        /// The setter ignores its argument and always stores false, so the label keeps the size
        /// given to it and a long path gets shortened instead of widening the control.
        /// </summary>
        [Browsable(false)]
        public override bool AutoSize
        {
            get
            {
                return base.AutoSize;
            }
            set
            {
                base.AutoSize = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing)
                _tooltip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
// Shorten long paths with an ellipsis in the middle.
            TextFormatFlags flags = TextFormatFlags.PathEllipsis;

            // Only the 256 bit of TextAlign is checked: when it is set the text is placed at the
            // bottom, otherwise at the default top-left.
            if(((int)this.TextAlign & 256) > 0)
            {
                flags |= TextFormatFlags.Bottom;
            }

// Finally, draw the text...
            TextRenderer.DrawText(
                e.Graphics,
                this.Text,
                this.Font,
                this.ClientRectangle,
                this.ForeColor,
                flags);
        }

        protected override void OnMouseHover(EventArgs e)
        {
            _tooltip.Show(Text, this);
            base.OnMouseHover(e);
        }
    }
}
