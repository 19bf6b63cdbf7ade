/*
 * Gives windows one shared 16×16 bitmap icon, built once and frozen so every window can use the
 * same instance.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PririFen.Helpers;

public static class WindowIconHelper
{
    private static readonly BitmapSource PlaceholderIcon = CreatePlaceholderIcon();

    public static void Apply(Window window)
    {
        window.Icon = PlaceholderIcon;
    }

    private static BitmapSource CreatePlaceholderIcon()
    {
        const int size = 16;
        // The pixel buffer is all zeros, so every Bgra32 pixel has alpha 0.
        var icon = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, new byte[size * size * 4], size * 4);
        icon.Freeze();
        return icon;
    }
}
