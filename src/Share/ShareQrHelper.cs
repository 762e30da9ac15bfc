using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace CalmeFen.Share;

/// <summary>QR codes for the share, live-view and signing links, with the app's icon at the centre.</summary>
internal static class ShareQrHelper
{
    /// <summary>
    /// PNG of the QR code of <paramref name="text"/>, <paramref name="pixelsPerModule"/> pixels a module.
    /// Error correction Q keeps the code readable under the centre icon.
    /// </summary>
    internal static byte[] GenerateQrPngBytes(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    /// <summary>
    /// The QR image with the app icon on a white rounded plate at its centre (a fifth of its side);
    /// without an icon, the QR image alone. Frozen, so any thread may use it.
    /// </summary>
    internal static BitmapSource ComposeQrWithCenterIcon(byte[] qrPng)
    {
        var qr = new BitmapImage();
        using (var ms = new MemoryStream(qrPng))
        {
            qr.BeginInit();
            qr.CacheOption = BitmapCacheOption.OnLoad;
            qr.StreamSource = ms;
            qr.EndInit();
        }
        qr.Freeze();

        var icon = AppBrandIcon.TryLoadImageSource();
        if (icon == null)
            return qr;

        double w = qr.PixelWidth, h = qr.PixelHeight;
        double iconSide = Math.Min(w, h) / 5;
        double plateSide = iconSide * 1.25;
        var plate = new Rect((w - plateSide) / 2, (h - plateSide) / 2, plateSide, plateSide);
        var iconRect = new Rect((w - iconSide) / 2, (h - iconSide) / 2, iconSide, iconSide);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(qr, new Rect(0, 0, w, h));
            dc.DrawRoundedRectangle(Brushes.White, null, plate, plateSide / 6, plateSide / 6);
            dc.DrawImage(icon, iconRect);
        }
        var composed = new RenderTargetBitmap(qr.PixelWidth, qr.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        composed.Render(visual);
        composed.Freeze();
        return composed;
    }
}
