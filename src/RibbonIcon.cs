/*
 * Loads an embedded PNG as a frozen WPF image decoded to the requested width, for use as a ribbon
 * icon.
 */
namespace ZalmeZa;

using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class RibbonIcon
{
    public static ImageSource Create(int size, string resource = "ZalmeZa.LibraryIcon.png")
    {
        using var stream = typeof(RibbonIcon).Assembly.GetManifestResourceStream(resource);
        var icon = new BitmapImage();
        icon.BeginInit();
        // OnLoad decodes the image during EndInit, so the bitmap stays usable after the using
        // statement disposes the stream.
        icon.CacheOption = BitmapCacheOption.OnLoad;
        icon.DecodePixelWidth = size;
        icon.StreamSource = stream;
        icon.EndInit();
        icon.Freeze();
        return icon;
    }
}
