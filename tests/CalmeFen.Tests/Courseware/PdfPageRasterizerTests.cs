using System.IO;
using System.IO.Compression;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using CalmeFen.Courseware;
using PDFiumCore;

namespace CalmeFen.Tests.Courseware;

public class PdfPageRasterizerTests
{
    /// <summary>A PDF of two pages: 300×150 pt with its left half filled black, and 150×300 pt blank.</summary>
    private static byte[] TwoPagePdf()
    {
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 5 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 150] /Contents 4 0 R >>",
            "<< /Length 26 >>\nstream\n0 0 0 rg 0 0 150 150 re f\nendstream",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 150 300] >>",
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(sb.Length);
            sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (var o in offsets)
            sb.Append(o.ToString("D10")).Append(" 00000 n \n");
        sb.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n")
            .Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Decodes the RGBA PNG the rasterizer writes: width, height and the RGBA rows.</summary>
    private static (int W, int H, byte[] Rgba) DecodePng(byte[] png)
    {
        int ReadInt(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
        int w = ReadInt(16), h = ReadInt(20);
        using var idat = new MemoryStream();
        for (int at = 8; at < png.Length;)
        {
            int len = ReadInt(at);
            if (Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT")
                idat.Write(png, at + 8, len);
            at += 12 + len;
        }
        idat.Position = 0;
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        using var raw = new MemoryStream();
        z.CopyTo(raw);
        var rows = raw.ToArray();
        var rgba = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(rows, y * (w * 4 + 1) + 1, rgba, y * w * 4, w * 4);
        return (w, h, rgba);
    }

    private static uint Pixel((int W, int H, byte[] Rgba) img, int x, int y)
    {
        int i = (y * img.W + x) * 4;
        return (uint)(img.Rgba[i] << 16 | img.Rgba[i + 1] << 8 | img.Rgba[i + 2]);
    }

    /// <summary>The rasterizer's own PNG writer for PDFium's BGRA rows (it takes no WPF types).</summary>
    private static byte[] EncodeBgraPng(byte[] bgra, int w, int h, int stride) =>
        (byte[])typeof(PdfPageRasterizer).GetMethod("EncodeBgraPng", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { bgra, w, h, stride })!;

    /// <summary>
    /// RasterizeAsync takes a WPF Color, whose assembly does not load on Linux, so this drives the layer
    /// beneath it the way RasterizeWithPdfium does: the PDFium calls (document from memory, page count,
    /// a BGRA bitmap over a pinned buffer, board fill, paper fill, render) and the PNG encoding.
    /// </summary>
    [Fact]
    public void PdfiumRendersEachPageOfATwoPagePdfCentredOnTheCanvas()
    {
        const int w = 600, h = 450, stride = w * 4;
        var pdf = TwoPagePdf();
        var src = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        var backing = new byte[stride * h];
        var dst = GCHandle.Alloc(backing, GCHandleType.Pinned);
        fpdfview.FPDF_InitLibrary();
        var doc = fpdfview.FPDF_LoadMemDocument64(src.AddrOfPinnedObject(), (ulong)pdf.Length, null);
        var bitmap = fpdfview.FPDFBitmapCreateEx(w, h, 4, dst.AddrOfPinnedObject(), stride);
        try
        {
            Assert.NotNull(doc);
            Assert.NotNull(bitmap);
            Assert.Equal(2, fpdfview.FPDF_GetPageCount(doc));
            var images = new List<(int W, int H, byte[] Rgba)>();
            for (int i = 0; i < 2; i++)
            {
                var page = fpdfview.FPDF_LoadPage(doc, i)!;
                // Points to DIP, fitted into 400×300 DIP at 1.5 px/DIP (600×450 px).
                double pw = fpdfview.FPDF_GetPageWidthF(page) * 96.0 / 72.0;
                double ph = fpdfview.FPDF_GetPageHeightF(page) * 96.0 / 72.0;
                double scale = Math.Min(400 / pw, 300 / ph);
                int dw = (int)Math.Ceiling(pw * scale * 1.5), dh = (int)Math.Ceiling(ph * scale * 1.5);
                fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, w, h, 0xFF204060u);
                fpdfview.FPDFBitmapFillRect(bitmap, (w - dw) / 2, (h - dh) / 2, dw, dh, 0xFFFFFFFFu);
                fpdfview.FPDF_RenderPageBitmap(bitmap, page, (w - dw) / 2, (h - dh) / 2, dw, dh, 0, 1);
                fpdfview.FPDF_ClosePage(page);
                images.Add(DecodePng(EncodeBgraPng(backing, w, h, stride)));
            }

            Assert.All(images, img => Assert.Equal((w, h), (img.W, img.H)));
            // Page 1 is 400×200 DIP: it fills the width, board colour above it, its left half black.
            Assert.Equal(0x204060u, Pixel(images[0], 300, 20));
            Assert.Equal(0x000000u, Pixel(images[0], 150, 225));
            Assert.Equal(0xFFFFFFu, Pixel(images[0], 450, 225));
            // Page 2 is 200×400 DIP, scaled to 150×300 DIP: board colour left of it, paper inside.
            Assert.Equal(0x204060u, Pixel(images[1], 20, 225));
            Assert.Equal(0xFFFFFFu, Pixel(images[1], 300, 225));
        }
        finally
        {
            if (bitmap != null) fpdfview.FPDFBitmapDestroy(bitmap);
            if (doc != null) fpdfview.FPDF_CloseDocument(doc);
            dst.Free();
            src.Free();
        }
    }
}
