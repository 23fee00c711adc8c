/*
 * Supplies the tab background brushes for a CustomTabControl, shading each tab by its state.
 * GetTabBackgroundBrush picks a pair of colours from the page's ImageKey, the selection, the
 * Enabled flag and hot tracking. It then builds a linear gradient over a slightly enlarged tab
 * rectangle, oriented by the control's Alignment. Finally it applies the blend from
 * GetBackgroundBlend, which spreads the gradient across the tab.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Obtarel.Pmu.ManagementConsole.Controls {
internal class PmuTabStyleProvider : TabStyleDefaultProvider {
    public PmuTabStyleProvider(CustomTabControl parent) : base(parent) {
        // Padding is passed to the base provider as a Point of 1 horizontally and 3 vertically.
        Padding = new Point(1, 3);
    }
    /// <summary>
    /// Gets the blend used to draw the tab region for this instance.
    /// </summary>
    private Blend GetBackgroundBlend() {
        // Blend factors give how far each position has moved from the start colour (0) to the end
        // colour (1); the default ramps to 70% by the 60% mark.
        float[] relativeIntensities = { 0f, 0.7f, 1.0f };
        float[] relativePositions = { 0f, 0.6f, 1.0f };
        // For top tabs the factor climbs to 0.5 at the midpoint, then jumps to 1.0 by 0.51, so the
        // lower half is filled solid with the end colour.
        if (_TabControl.Alignment == TabAlignment.Top) {
            relativeIntensities = new[] { 0f, 0.5f, 1.0f, 1.0f };
            relativePositions = new[] { 0f, 0.5f, 0.51f, 1.0f };
        }
        return new Blend() { Factors = relativeIntensities, Positions = relativePositions };
    }
    protected override Brush GetTabBackgroundBrush(int index) {
        LinearGradientBrush fillBrush = null;
        //  Capture the colour of the tab
        var tabBackColor = Color.FromArgb(207, 207, 207);
        var tabBackColorGradientAngleAdjusted = Color.FromArgb(242, 242, 242);
        // The Online key is tested before selection, so a connected device's tab stays green even
        // when selected; hot tracking over it darkens both greens.
        if (_TabControl.TabPages[index].ImageKey == "Online") {
            tabBackColor = Color.FromArgb(100, 207, 100);
            tabBackColorGradientAngleAdjusted = Color.FromArgb(130, 255, 130);
            if (_HotTrack && index == _TabControl.ActiveIndex) {
                tabBackColor = Color.FromArgb(60, 170, 60);
                tabBackColorGradientAngleAdjusted = Color.FromArgb(120, 220, 120);
            }
        } else if (_TabControl.SelectedIndex == index) {
            tabBackColor = SystemColors.ControlLight;
            tabBackColorGradientAngleAdjusted = SystemColors.Window;
        } else if (!_TabControl.TabPages[index].Enabled) {
            // Both colours are equal here, so a disabled tab gets a flat gray fill.
            tabBackColorGradientAngleAdjusted = tabBackColor;
        } else if (_HotTrack && index == _TabControl.ActiveIndex) {
            tabBackColorGradientAngleAdjusted = Color.FromArgb(234, 246, 253);
            tabBackColor = Color.FromArgb(167, 217, 245);
        }
        //  Get the area for this tab
        var tabBounds = GetTabRect(index);
        // Inflate grows each side by 3, then the shift moves the box up and left by 1, e.g.
        // (10,0,50,20) becomes (6,-4,56,26).
        tabBounds.Inflate(3, 3);
        tabBounds.X -= 1;
        tabBounds.Y -= 1;
        //  Depending on the tab control alignment, return an apropriate gradient
        switch (_TabControl.Alignment) {
        case TabAlignment.Top:
            // A selected top tab uses the same colour at both ends, so it draws flat rather than
            // graded.
            if (_TabControl.SelectedIndex == index) {
                tabBackColor = tabBackColorGradientAngleAdjusted;
            }
            fillBrush = new LinearGradientBrush(tabBounds, tabBackColorGradientAngleAdjusted, tabBackColor, LinearGradientMode.Vertical);
            break;
        case TabAlignment.Bottom:
            fillBrush = new LinearGradientBrush(tabBounds, tabBackColorGradientAngleAdjusted, tabBackColor, LinearGradientMode.Vertical);
            break;
        case TabAlignment.Left:
            // Left tabs pass the colours in reverse order compared with the other alignments.
            fillBrush = new LinearGradientBrush(tabBounds, tabBackColor, tabBackColorGradientAngleAdjusted, LinearGradientMode.Horizontal);
            break;
        case TabAlignment.Right:
            fillBrush = new LinearGradientBrush(tabBounds, tabBackColorGradientAngleAdjusted, tabBackColor, LinearGradientMode.Horizontal);
            break;
        }
        //  Set the gradient position/distribution
        fillBrush.Blend = GetBackgroundBlend();
        //  And return the background brush
        return fillBrush;
    }
}
}
