/*
 * Produces small WPF elements that show an application's icon. Each executable's associated icon
 * is extracted once per path and cached, and a failed lookup is cached as null so it is not
 * retried. For falls back to a font glyph when there is no icon, choosing between two glyphs
 * depending on whether the application counts as a service.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Tally.Core;

namespace Tally.Ui;

/// <summary>Small executable icons, to recognise an application at a glance.</summary>
public static class AppIcons
{
    /// <summary>
    /// Keys ignore case, so the same path spelt in different case hits one entry.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static ImageSource? Load(string path)
    {
        if (Cache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        ImageSource? source = null;
        try
        {
            if (File.Exists(path))
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon is not null)
                {
                    source = Imaging.CreateBitmapSourceFromHIcon(
                        icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the bitmap immutable, which WPF requires before it can be
                    // shared across threads.
                    source.Freeze();
                }
            }
        }
        catch
        {
            // No icon for this one; the placeholder does.
        }

        // Stores null too, so a missing file or a failed extraction is remembered.
        return Cache[path] = source;
    }

    /// <summary>A process's own icon when it has one, a placeholder otherwise.</summary>
    public static FrameworkElement For(AppRow? app, double size = 18)
    {
        // A null app, a service or the "system" key is never looked up on disk.
        var service = app is null || app.IsService || app.Key == "system";
        // An empty path skips the lookup and goes straight to the placeholder.
        var icon = !service && app!.Path != "" ? Load(app.Path) : null;
        if (icon is null)
        {
            return new TextBlock
            {
                Text = service ? "\uE713" : "\uE7B8",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = size * 0.83,
                Width = size,
                Height = size,
                TextAlignment = TextAlignment.Center,
                Foreground = Kit.Dim,
            };
        }

        var image = new Image { Width = size, Height = size, Source = icon };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }
}
