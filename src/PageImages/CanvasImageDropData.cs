using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CalmeFen.PageImages;

/// <summary>
/// Reads a picture from drag/drop or clipboard data for the board: a bitmap, PNG bytes, or an
/// image file dropped from the file manager (the first one that decodes).
/// </summary>
internal static class CanvasImageDropData
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    public static bool CanAccept(IDataObject? data)
    {
        if (data == null)
            return false;
        try
        {
            return data.GetDataPresent(DataFormats.Bitmap)
                   || data.GetDataPresent("PNG")
                   || ImageFiles(data).Any();
        }
        catch
        {
            // A data object that throws is taken as holding no image.
            return false;
        }
    }

    /// <summary>A frozen bitmap, or null when nothing in the data decodes.</summary>
    public static BitmapSource? TryGetBitmapSource(IDataObject? data)
    {
        if (data == null)
            return null;
        try
        {
            if (data.GetDataPresent("PNG") && data.GetData("PNG") is MemoryStream png && Decode(png) is { } fromPng)
                return fromPng;
            if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is BitmapSource bmp)
            {
                if (bmp.CanFreeze && !bmp.IsFrozen)
                    bmp.Freeze();
                return bmp;
            }

            foreach (var file in ImageFiles(data))
            {
                using var fs = File.OpenRead(file);
                if (Decode(fs) is { } fromFile)
                    return fromFile;
            }
        }
        catch
        {
        }

        return null;
    }

    private static IEnumerable<string> ImageFiles(IDataObject data) =>
        data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files
            ? files.Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()) && File.Exists(f))
            : [];

    private static BitmapSource? Decode(Stream stream)
    {
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = stream;
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }
}
