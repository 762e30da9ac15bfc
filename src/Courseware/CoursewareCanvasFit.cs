/*
 * Fits a page bitmap inside a canvas of a given DIP size. The page is centered and scaled without
 * cropping over a board-colored fill, then rendered at device pixel density. EncodePng turns the
 * rendered result into PNG bytes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalmeFen.Courseware;

/// <summary>
/// Normalizes courseware pages to the IWB ink canvas (contain, never crop, letterbox in board color).
/// </summary>
internal static class CoursewareCanvasFit
{
    public static BitmapSource FitOntoCanvas(
        BitmapSource page,
        double canvasDipW,
        double canvasDipH,
        double pixelsPerDip,
        Color boardColor)
    {
        if (canvasDipW < 1)
        {
            canvasDipW = 1;
        }

        if (canvasDipH < 1)
        {
            canvasDipH = 1;
        }

        // A NaN or out-of-range density falls back to 1, so 2.0 is kept but 5.0 renders at plain
        // 96 dpi.
        if (pixelsPerDip < 0.5 || double.IsNaN(pixelsPerDip) || pixelsPerDip > 4)
        {
            pixelsPerDip = 1;
        }

        var outW = Math.Max(1, (int)Math.Ceiling(canvasDipW * pixelsPerDip));
        var outH = Math.Max(1, (int)Math.Ceiling(canvasDipH * pixelsPerDip));
        var dpi = 96.0 * pixelsPerDip;

        var pageW = page.Width;
        var pageH = page.Height;
        if (pageW < 1)
        {
            pageW = 1;
        }

        if (pageH < 1)
        {
            pageH = 1;
        }

        // The smaller ratio wins so the whole page fits: an 800×600 page on a 1000×500 canvas
        // gives scale 0.833, drawn 666.7×500 at x offset 166.7, leaving side bars in board color.
        var scale = Math.Min(canvasDipW / pageW, canvasDipH / pageH);
        var drawW = pageW * scale;
        var drawH = pageH * scale;
        var offsetX = (canvasDipW - drawW) / 2.0;
        var offsetY = (canvasDipH - drawH) / 2.0;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(boardColor), null, new Rect(0, 0, canvasDipW, canvasDipH));
            dc.DrawImage(page, new Rect(offsetX, offsetY, drawW, drawH));
        }

        // Drawing is in DIPs, and a dpi of 96×pixelsPerDip maps it onto outW×outH pixels. Freezing
        // lets other threads use the bitmap.
        var rtb = new RenderTargetBitmap(outW, outH, dpi, dpi, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    public static byte[] EncodePng(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
