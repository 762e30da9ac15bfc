/*
 * Checks that BoardPdfWriter writes raw RGB pages as a PDF that PDFium can open. The bytes are
 * written to memory and loaded by the native library through pinned arrays. The test checks the
 * page count and the page sizes in points, then renders the first page into a managed buffer and
 * samples colours from each half. The second test checks that the writer rejects bad arguments.
 */
using System.IO;
using System.Runtime.InteropServices;
using PDFiumCore;

namespace CalmeFen.Tests.Shell;

public class BoardPdfWriterTests
{
    /// <summary>An RGB page whose left half is red and right half blue.</summary>
    static BoardPdfPage SplitPage(int w, int h)
    {
        // Three bytes per pixel, row by row. The array starts as zeros, so any channel that is not
        // set stays 0.
        var rgb = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 3;
                // The left half sets the red byte and the right half sets the blue byte at i + 2.
                if (x < w / 2) rgb[i] = 255; else rgb[i + 2] = 255;
            }
        return new BoardPdfPage(w, h, rgb);
    }

    [Fact]
    public void PagesWrittenAsPdfOpenAndRenderInPdfium()
    {
        using var ms = new MemoryStream();
        BoardPdfWriter.Write(ms, new[] { SplitPage(192, 96), SplitPage(96, 192) });
        var pdf = ms.ToArray();

        const int w = 100, h = 50, stride = w * 4;
        // The PDF bytes stay pinned while the document is open, so the native code reads them at a
        // fixed address.
        var src = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        var backing = new byte[stride * h];
        var dst = GCHandle.Alloc(backing, GCHandleType.Pinned);
        fpdfview.FPDF_InitLibrary();
        var doc = fpdfview.FPDF_LoadMemDocument64(src.AddrOfPinnedObject(), (ulong)pdf.Length, null);
        // The bitmap draws straight into backing, with w * 4 bytes per row.
        var bitmap = fpdfview.FPDFBitmapCreateEx(w, h, 4, dst.AddrOfPinnedObject(), stride);
        try
        {
            Assert.NotNull(doc);
            Assert.Equal(2, fpdfview.FPDF_GetPageCount(doc));
            var first = fpdfview.FPDF_LoadPage(doc, 0)!;
            // 192 px at 96 per inch is 144 pt.
            Assert.Equal(144, fpdfview.FPDF_GetPageWidthF(first), 1);
            // 96 px at 96 per inch is 72 pt.
            Assert.Equal(72, fpdfview.FPDF_GetPageHeightF(first), 1);
            // The bitmap is filled with opaque green first, so a pixel the render misses cannot
            // pass as red or blue.
            fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, w, h, 0xFF00FF00u);
            // The 144 × 72 pt page is scaled into 100 × 50 pixels, which keeps the 2:1 shape.
            // Pixel x = 10 therefore falls in the red half and x = 90 in the blue half.
            fpdfview.FPDF_RenderPageBitmap(bitmap, first, 0, 0, w, h, 0, 0);
            fpdfview.FPDF_ClosePage(first);
            // BGRA: left quarter red, right quarter blue.
            byte[] Bgr(int x, int y) => backing.AsSpan((y * w + x) * 4, 3).ToArray();
            // In BGR order, the bytes 0, 0, 255 are pure red.
            Assert.Equal(new byte[] { 0, 0, 255 }, Bgr(10, 25));
            Assert.Equal(new byte[] { 255, 0, 0 }, Bgr(90, 25));
            var second = fpdfview.FPDF_LoadPage(doc, 1)!;
            // The second page is 96 px wide, which is 72 pt.
            Assert.Equal(72, fpdfview.FPDF_GetPageWidthF(second), 1);
            fpdfview.FPDF_ClosePage(second);
        }
        finally
        {
            // The native bitmap and document are released before the arrays they use are unpinned.
            if (bitmap != null) fpdfview.FPDFBitmapDestroy(bitmap);
            if (doc != null) fpdfview.FPDF_CloseDocument(doc);
            dst.Free();
            src.Free();
        }
    }

    [Fact]
    public void NoPagesOrWrongPixelCountIsRefused()
    {
        Assert.Throws<ArgumentException>(() => BoardPdfWriter.Write(new MemoryStream(), Array.Empty<BoardPdfPage>()));
        // A 4 × 4 page needs 48 bytes, but only 10 are given.
        Assert.Throws<ArgumentException>(() => BoardPdfWriter.Write(new MemoryStream(), new[] { new BoardPdfPage(4, 4, new byte[10]) }));
    }
}
