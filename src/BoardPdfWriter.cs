using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace CalmeFen;

/// <summary>One rendered board page: 8-bit RGB rows, top row first, no padding.</summary>
internal sealed record BoardPdfPage(int PixelWidth, int PixelHeight, byte[] Rgb)
{
    /// <summary>A page drawn on an opaque colour, so its premultiplied BGRA is plain RGB.</summary>
    internal static BoardPdfPage FromOpaque(System.Windows.Media.Imaging.BitmapSource bmp)
    {
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        var bgra = new byte[w * h * 4];
        bmp.CopyPixels(bgra, w * 4, 0);
        var rgb = new byte[w * h * 3];
        for (int p = 0, q = 0; p < bgra.Length; p += 4, q += 3)
        {
            rgb[q] = bgra[p + 2];
            rgb[q + 1] = bgra[p + 1];
            rgb[q + 2] = bgra[p];
        }
        return new BoardPdfPage(w, h, rgb);
    }
}

/// <summary>
/// Writes board pages as a PDF with one full-page image each (Flate-compressed RGB). A pixel is
/// one DIP, so a page is PixelWidth × 72/96 points wide.
/// </summary>
internal static class BoardPdfWriter
{
    public static void Write(Stream output, IReadOnlyList<BoardPdfPage> pages)
    {
        if (pages.Count == 0)
            throw new ArgumentException(Localizer.GetString("message.export_no_content"), nameof(pages));

        var offsets = new List<long>();
        long position = 0;

        void Raw(byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
            position += bytes.Length;
        }

        void Text(string s) => Raw(Encoding.ASCII.GetBytes(s));

        void Object(string body, byte[]? stream = null)
        {
            offsets.Add(position);
            Text($"{offsets.Count} 0 obj\n{body}\n");
            if (stream != null)
            {
                Text("stream\n");
                Raw(stream);
                Text("\nendstream\n");
            }
            Text("endobj\n");
        }

        Text("%PDF-1.4\n");
        // Objects 1 and 2 are the catalog and the page tree; page k uses objects 3k, 3k+1, 3k+2.
        var kids = new StringBuilder();
        for (int k = 1; k <= pages.Count; k++)
            kids.Append(k == 1 ? "" : " ").Append(3 * k).Append(" 0 R");
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>");
        for (int k = 1; k <= pages.Count; k++)
        {
            var page = pages[k - 1];
            if (page.PixelWidth <= 0 || page.PixelHeight <= 0 || page.Rgb.Length != page.PixelWidth * page.PixelHeight * 3)
                throw new ArgumentException("page " + k + " has no pixels of its size", nameof(pages));
            string w = Points(page.PixelWidth), h = Points(page.PixelHeight);
            Object($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] " +
                   $"/Resources << /XObject << /Im0 {3 * k + 1} 0 R >> >> /Contents {3 * k + 2} 0 R >>");
            var image = Compress(page.Rgb);
            Object($"<< /Type /XObject /Subtype /Image /Width {page.PixelWidth} /Height {page.PixelHeight} " +
                   $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {image.Length} >>", image);
            var content = Encoding.ASCII.GetBytes($"q {w} 0 0 {h} 0 0 cm /Im0 Do Q");
            Object($"<< /Length {content.Length} >>", content);
        }

        long xref = position;
        var table = new StringBuilder($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            table.Append(offset.ToString("D10")).Append(" 00000 n \n");
        table.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Text(table.ToString());
    }

    static string Points(int pixels) =>
        (pixels * 72.0 / 96.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    static byte[] Compress(byte[] data)
    {
        using var buffer = new MemoryStream();
        using (var z = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(data, 0, data.Length);
        return buffer.ToArray();
    }
}
