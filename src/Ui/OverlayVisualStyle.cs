/*
 * Builds the frozen dark overlay background: opacity clamped to 0.2–1.0, plus 0.3, capped at 1;
 * e.g. 0.5 gives alpha 204.
 */
using System.Windows.Media;

namespace AionDPS.Ui;

internal static class OverlayVisualStyle
{
    internal static SolidColorBrush ActiveBackground(double configuredOpacity)
    {
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)Math.Round(Math.Clamp(Math.Clamp(configuredOpacity, 0.2, 1.0) + 0.3, 0.0, 1.0) * 255),
            11, 17, 26));
        brush.Freeze();
        return brush;
    }
}
