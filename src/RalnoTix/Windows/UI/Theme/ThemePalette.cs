/*
 * Light and dark values of the brushes the views name (DpSurfaceBrush, DpInkBrush, DpAccentBrush).
 * Writing them into the application's resources updates every DynamicResource user.
 */
using System.Windows;
using System.Windows.Media;

namespace RalnoTix.Windows.UI.Theme;

public static class ThemePalette
{
    public static void Apply(ResourceDictionary resources, bool dark)
    {
        resources["DpSurfaceBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x1C, 0x1C, 0x1E) : Color.FromRgb(0xF7, 0xF7, 0xF8));
        resources["DpInkBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0xF2, 0xF2, 0xF7) : Color.FromRgb(0x1C, 0x1C, 0x1E));
        resources["DpAccentBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x0A, 0x84, 0xFF) : Color.FromRgb(0x00, 0x7A, 0xFF));
    }
}
