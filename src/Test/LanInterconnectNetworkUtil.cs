using System.IO;
using System.Windows.Media.Imaging;
using CalmeFen.Share;
using QRCoder;

namespace CalmeFen.Test
{
    /// <summary>LAN addresses and the QR code of the network interconnect debug window.</summary>
    internal static class LanInterconnectNetworkUtil
    {
        public static string FormatLanAccessUrls(int port)
        {
            var ips = LanNetworkUtil.CollectLanIpv4Addresses();
            return ips.Count == 0
                ? "(未找到局域网 IPv4 地址)"
                : string.Join("\n", ips.Select(ip => $"http://{ip}:{port}/"));
        }

        public static string? GetPrimaryLanAccessUrlForQr(int port)
            => LanNetworkUtil.GetPrimaryLanIpv4() is { } ip ? $"http://{ip}:{port}/" : null;

        public static byte[] GenerateLanQrPng(string url)
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(8);
        }

        public static BitmapImage BitmapImageFromPngBytes(byte[] png)
        {
            var img = new BitmapImage();
            using var ms = new MemoryStream(png);
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
        }
    }
}
