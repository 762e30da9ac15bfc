/*
 * Loads the application icon as a frozen bitmap. It prefers the ICO file next to the executable
 * and takes its widest frame. Otherwise it uses the embedded pack resource, and it returns null if
 * any step throws.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace CalmeFen;

/// <summary>
/// 使用 ICO 文件作为应用徽标。
/// </summary>
internal static class AppBrandIcon
{
    public const string FileName = "CalmeFen.ico";
    public const string PackUri = "pack://application:,,,/CalmeFen.ico";

    public static string GetFilePath()
        => Path.Combine(AppContext.BaseDirectory ?? "", FileName);

    /// <summary>
    /// 加载应用徽标：仅在输出目录存在文件时使用 ICO（取最大子图）；否则使用程序集资源 CalmeFen.ico。
    /// </summary>
    public static BitmapSource? TryLoadImageSource()
    {
        try
        {
            string path = GetFilePath();
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                // OnLoad decodes everything up front, so the stream can be disposed when the
                // method returns.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                BitmapFrame? best = null;
                foreach (var frame in decoder.Frames)
                {
                    // Because the comparison is >=, a later frame of equal width replaces an
                    // earlier one.
                    if (best == null || frame.PixelWidth >= best.PixelWidth)
                        best = frame;
                }

                // Freezing lets the image be used from threads other than the one that loaded it.
                best?.Freeze();
                return best;
            }

            var packUri = new Uri(PackUri, UriKind.Absolute);
            var assetFrame = BitmapFrame.Create(packUri);
            assetFrame.Freeze();
            return assetFrame;
        }
        catch
        {
            return null;
        }
    }
}
