/*
 * Draws and measures text in Windows Forms graphics in four ways: rotated and centred in a
 * rectangle, letter by letter with extra spacing, plainly, and as a small markup in which a marker
 * character raises or lowers the single character after it. The markup path runs through one
 * private loop that both draws and returns the rectangle it covered. Measuring reuses that loop by
 * drawing onto a throwaway 1×1 bitmap, so drawn and measured widths always agree. Each piece is
 * measured with TextRenderer without padding and drawn, and the next piece starts at its right
 * edge.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obtarel.Drawing
{

    public class TextRendererExtended
    {

        /// <summary>
        /// Characters searched for as markers. Only '^' and '_' have a rendering case, so any other
        /// marker is skipped along with the character after it, and neither is drawn.
        /// </summary>
        private readonly char[] _delimiters;
        /// <summary>
        /// Chains to the main constructor with '^' as the superscript marker and '_' as the
        /// subscript marker.
        /// </summary>
        public TextRendererExtended(int superscriptOffset = 2, int subscriptOffset = 3)
            : this(new[] { '^', '_' }, superscriptOffset, subscriptOffset)
        {
        }

        /// <summary>
        /// Pixels a superscript is lifted above the line and, on the next field, pixels a subscript
        /// is dropped below it; both are fixed once the constructor finishes.
        /// </summary>
        private readonly int _superscriptOffset = 2;
        private readonly int _subscriptOffset = 3;

        public TextRendererExtended(char[] delimiters, int superscriptOffset = 2, int subscriptOffset = 3)
        {
            // Signs are stripped because RenderSuper always moves up and RenderSub always moves
            // down. A value of -3 therefore behaves exactly like 3.
            _superscriptOffset = superscriptOffset < 0 ? -superscriptOffset : superscriptOffset;
            _subscriptOffset = subscriptOffset < 0 ? -subscriptOffset : subscriptOffset;

            _delimiters = delimiters;
        }

        public int SuperscriptOffset
        {
            get { return _superscriptOffset; }
        }

        public int SubscriptOffset
        {
            get { return _subscriptOffset; }
        }

        public void DrawStringRotated(Graphics graphics, string text, Font font, Color foreColor, RectangleF bounds, double rotationAngle)
        {
            var format = new StringFormat();
            format.Alignment = StringAlignment.Center;
            format.Trimming = StringTrimming.None;

            var foreGround = new SolidBrush(foreColor);

            var textWidth = graphics.MeasureString(text, font).Width;
            var textHeight = graphics.MeasureString(text, font).Height;

            // Degrees to radians, for example 90 becomes π/2, because Math.Sin and Math.Cos take
            // radians while RotateTransform takes degrees.
            var radAngle = ((rotationAngle)/180.0)*Math.PI;

            // Moves the origin so that the text box, once rotated about its top-left corner, sits
            // centred in bounds. At 0 degrees this reduces to X + (Width - textWidth) / 2 and Y +
            // (Height - textHeight) / 2.
            graphics.TranslateTransform(bounds.X + (bounds.Width + (float)(textHeight * Math.Sin(radAngle)) - (float)(textWidth * Math.Cos(radAngle))) / 2, bounds.Y + (bounds.Height - (float)(textHeight * Math.Cos(radAngle)) - (float)(textWidth * Math.Sin(radAngle))) / 2);

            // The rotation is applied after the translation, so it pivots on the text's own origin
            // rather than on the graphics origin.
            graphics.RotateTransform((float)rotationAngle);

            graphics.DrawString(text, font, foreGround, 0, 0);

            // Clears every transform on graphics, including any the caller had set before this
            // call.
            graphics.ResetTransform();
        }

        public void DrawStringExpression(Graphics g, string text, Font font, Point location, Color color, TextFormatFlags flags)
        {
            if (text == null)
            {
                return;
            }

            // The covered rectangle that comes back is discarded; this path only draws.
            DrawAndMeasureStringExpression(g, text, font, location, color, flags);
        }

        public void DrawStringSimple(Graphics g, string text, Font font, Point location, Color color)
        {
            using (var brush = new SolidBrush(color))
            {
                g.DrawString(text, font, brush, location);
            }
        }

        /// <summary>
        /// Consumes text left to right, drawing the plain run before each marker and then the
        /// scripted character. For example, "x^2y" draws "x", then "2" smaller and raised, then
        /// "y". The returned rectangle starts at location.X + 2, is as wide as the distance
        /// advanced and is as tall as the last piece drawn.
        /// </summary>
        private Rectangle DrawAndMeasureStringExpression(Graphics g, string text, Font font, Point location, Color color, TextFormatFlags flags)
        {
            // Only the location matters here, because RenderNormal replaces the size with each
            // piece's measured size.
            var bounds = new Rectangle(location.X + 2, location.Y, 1, 1);

            // Superscripts use Size - 1 and subscripts use Size - 2. The Font constructor throws
            // when the size is not positive, so the base font must be larger than 2.
            using (var smallerFont = new Font(font.FontFamily, font.Size - 1, font.Style))
            {
                using (var evenSmallerFont = new Font(font.FontFamily, font.Size - 2, font.Style))
                {
                    while (text != null && text.Length > 0)
                    {
                        // find the next token.
                        var token = text.IndexOfAny(_delimiters);

                        if (token != -1)
                        {
                            if (text.Length > token + 1)
                            {
                                // A doubled marker is an escape. "a^^b" draws "a^" as plain text
                                // and goes on with "b".
                                if (text[token] == text[token + 1])
                                {
                                    // its an escaped element. So we'll pull it out!
                                    var wee = text.Substring(0, token + 1);
                                    text = text.Substring(token + 2);

                                    bounds = RenderNormal(g, wee, bounds, font, color, flags);
                                    continue;
                                }
                            }

                            // render the regular normal text.
                            var normal = text.Substring(0, token);

                            bounds = RenderNormal(g, normal, bounds, font, color, flags);

                            // A marker as the last character has nothing to apply to. "x^" draws
                            // "x" and drops the marker.
                            if (text.Length > token + 1)
                            {
                                switch (text[token])
                                {
                                    case '^': // do superscript

                                        // Only the one character after the marker is scripted.
                                        // "x^10" raises "1" and draws "0" on the baseline.
                                        bounds = RenderSuper(g, text.Substring(token + 1, 1), bounds, smallerFont, color, flags);

                                        break;
                                    case '_': // do subscript                        

                                        bounds = RenderSub(g, text.Substring(token + 1, 1), bounds, evenSmallerFont, color, flags);

                                        break;
                                }
                            }

                            // Skips past the marker and its scripted character. When nothing
                            // follows them, the loop ends.
                            if (text.Length > token + 2)
                            {
                                text = text.Substring(token + 2);
                            }
                            else
                            {
                                text = null;
                            }
                        }
                        else
                        {
                            bounds = RenderNormal(g, text, bounds, font, color, flags);

                            text = null;
                        }
                    }
                }
            }

            // Width is measured from location.X, not from the start X of location.X + 2, so it
            // includes those two leading pixels.
            return new Rectangle(location.X + 2, location.Y, bounds.X - location.X, bounds.Height);
        }

        public Size MeasureStringExpression(string text, Font font, TextFormatFlags flags)
        {
            Rectangle bounds = Rectangle.Empty;
            
            if (text == null)
            {
                return Size.Empty;
            }
            
            // Drawing into a 1×1 bitmap gives the same layout code a Graphics to work with without
            // touching the screen. Starting at (1,1), pieces 10 wide and 6 wide around a
            // superscript end at X = 3 + 10 + 1 + 6 = 20, so the width returned is 19.
            using (var controller = new Bitmap(1, 1))
            {
                var g = Graphics.FromImage(controller);

                bounds = DrawAndMeasureStringExpression(g, text, font, new Point(1, 1), Color.Black, flags);
            }

            return bounds.Size;
        }

        private Rectangle RenderSuper(Graphics g, string token, Rectangle bounds, Font smallFont, Color color, TextFormatFlags baseFlags)
        {
            // Adds a one-pixel gap before the script and lifts it. The lift is undone afterwards,
            // so the next piece returns to the baseline.
            bounds.Offset(1, -_superscriptOffset);
            bounds = RenderNormal(g, token, bounds, smallFont, color, baseFlags);
            bounds.Offset(0, _superscriptOffset);
            return bounds;
        }

        private Rectangle RenderSub(Graphics g, string token, Rectangle bounds, Font smallFont, Color color, TextFormatFlags baseFlags)
        {
            // Same as RenderSuper but lowered by _subscriptOffset and then raised back.
            bounds.Offset(1, _subscriptOffset);
            bounds = RenderNormal(g, token, bounds, smallFont, color, baseFlags);
            bounds.Offset(0, -_subscriptOffset);
            return bounds;
        }

        private Rectangle RenderNormal(Graphics g, string token, Rectangle bounds, Font font, Color color, TextFormatFlags baseFlags)
        {
            // NoPadding lets adjacent pieces touch, and the unlimited extents keep a piece from
            // wrapping.
            var flags = baseFlags | TextFormatFlags.NoPadding;

            var extents = new Size(int.MaxValue, int.MaxValue);

            var size = TextRenderer.MeasureText(g, token, font, extents, flags);

            bounds = new Rectangle(bounds.Location, size);

            TextRenderer.DrawText(g, token, font, bounds, color, flags);
            // The returned rectangle starts where this piece ended, ready for the next one.
            bounds.Offset(size.Width, 0);

            return bounds;
        }

        /// <summary>
        /// Places each character separately, advancing by its measured width plus kerning. For "ab"
        /// with widths 7 and 8 and kerning 2, the returned width is 7 + 2 + 8 + 2 = 19. Kerning is
        /// added after the last character too. The height is that of the last character, and a null
        /// text throws.
        /// </summary>
        public Size DrawStringWithKerning(Graphics graphics, string text, Font font, Rectangle rectangle, Brush brush,  TextFormatFlags baseFlags, int kerning)
        {
            var flags = baseFlags | TextFormatFlags.NoPadding;

            var extents = new Size(int.MaxValue, int.MaxValue);

            var startRect = rectangle;

            rectangle.Height = 0;

            for (var i = 0; i < text.Length; i++)
            {
                var measureText = text[i].ToString();

                var size = TextRenderer.MeasureText(graphics, measureText, font, extents, flags);

                rectangle.Height = size.Height;

                if (rectangle.Height < size.Height)
                {
                    rectangle.Height = size.Height;
                }

                // Measured with TextRenderer (GDI) but drawn with Graphics.DrawString (GDI+) at
                // the rectangle's top-left corner.
                graphics.DrawString(measureText, font, brush, rectangle.Location);

                rectangle.Offset(size.Width + kerning, 0);
            }

            return new Size(rectangle.Location.X - startRect.X, rectangle.Height);
        }

        public Size DrawStringWithKerning(Graphics graphics, string text, Font font, Rectangle rectangle, Color color, TextFormatFlags baseFlags, int kerning)
        {
            // TextRenderer draws through GDI, which does not blend partial alpha, so translucent
            // colours go through Graphics.DrawString and opaque ones through TextRenderer.
            var useGraphics = color.A < 255;

            var flags = baseFlags | TextFormatFlags.NoPadding;

            var extents = new Size(int.MaxValue, int.MaxValue);

            var startRect = rectangle;

            rectangle.Height = 0;

            using (var brush = new SolidBrush(color))
            {
                for (var i = 0; i < text.Length; i++)
                {
                    var measureText = text[i].ToString();

                    var size = TextRenderer.MeasureText(graphics, measureText, font, extents, flags);

                    rectangle.Height = size.Height;

                    if (rectangle.Height < size.Height)
                    {
                        rectangle.Height = size.Height;
                    }

                    if (useGraphics)
                    {
                        graphics.DrawString(measureText, font, brush, rectangle.Location);
                    }
                    else
                    {
                        TextRenderer.DrawText(graphics, measureText, font, rectangle, color, flags);
                    }

                    rectangle.Offset(size.Width + kerning, 0);
                }
            }

            return new Size(rectangle.Location.X - startRect.X, rectangle.Height);
        }

        /// <summary>
        /// Returns an empty size for null. Otherwise it measures the whole string on a 1×1 bitmap
        /// with no padding and no wrapping.
        /// </summary>
        public Size MeasureStringWithoutPadding(string text, Font font)
        {
            if (text == null)
            {
                return Size.Empty;
            }

            using (var bitmap = new Bitmap(1, 1))
            {
                var graphics = Graphics.FromImage(bitmap);

                var flags = TextFormatFlags.NoPadding;

                var extents = new Size(int.MaxValue, int.MaxValue);

                return TextRenderer.MeasureText(graphics, text, font, extents, flags);
            }

        }

        public Size MeasureStringWithKerning(string text, Font font, TextFormatFlags flags, int kerning)
        {
            var result = MeasureStringWithoutPadding(text, font);

            // Adds kerning between characters only, not after the last one. "abc" measuring 20
            // with kerning 2 gives 20 + 2 × 2 = 24. Null and empty text get no kerning.
            if (!string.IsNullOrEmpty(text) && result.Width > text.Length - 1)
            {
                result.Width += (text.Length - 1) * kerning;
            }

            return result;
        }

        public void DrawString(Graphics graphics, string text, Font font, Point point, Color textColor)
        {
            var size = MeasureStringWithoutPadding(text, font);


            // The rectangle is two pixels wider than the unpadded measurement.
            // PreserveGraphicsTranslateTransform makes TextRenderer honour any translation already
            // set on graphics.
            TextRenderer.DrawText(graphics, text, font, new Rectangle(point.X, point.Y, size.Width + 2, size.Height), textColor, TextFormatFlags.PreserveGraphicsTranslateTransform);
        }
    }
}
