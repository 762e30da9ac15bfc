/*
 * Embeds PNG sketches and signatures into a Word body as inline pictures. For each accepted image,
 * the bytes go into a new image part of the main document part. Its pixel size is read from the
 * PNG header, converted to EMU at 9525 per pixel, resized by FitEmu and, for sketches, ScaleUpEmu,
 * and then wrapped by ImageDrawing. Both append methods share a drawingId counter passed by ref
 * and increment it before each picture, so picture ids keep rising across calls. A sketch whose
 * bytes are missing or whose header gives no positive size is replaced by a text paragraph.
 */
using System;
using System.IO;
using System.IO.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalmeFen;

internal static partial class MeetingDocxWriter
{
    /// <summary>
    /// Writes one sketch. With a caption, the picture and caption sit side by side in a borderless
    /// two-column table. Without a caption, the picture gets its own paragraph with no spacing. If
    /// the PNG is missing or unreadable, the caption is written instead in colorHex, or the
    /// placeholder without colour if there is no caption.
    /// </summary>
    private static void AppendSketchImage(
        MainDocumentPart main,
        Body body,
        byte[]? png,
        string? caption,
        string placeholder,
        string colorHex,
        ref uint drawingId)
    {
        // The checks short-circuit, so TryPngSize never receives a null or empty array.
        if (png == null || png.Length == 0 || !TryPngSize(png, out var pxW, out var pxH))
        {
            if (!string.IsNullOrWhiteSpace(caption))
                body.AppendChild(BodyParagraph(caption!, colorHex));
            else
                body.AppendChild(BodyParagraph(placeholder, null));
            return;
        }

        // The image part is created only after the header check has passed, so a fallback
        // paragraph adds no part.
        var imagePart = main.AddImagePart(ImagePartType.Png);
        using (var imageStream = new MemoryStream(png))
            imagePart.FeedData(imageStream);

        var relationshipId = main.GetIdOfPart(imagePart);
        // Sizes are in EMU at 360000 per centimetre: the sketch is at most 10 cm by 10 cm, and its
        // longer side is at least 6.5 cm.
        const long maxCx = 3600000;
        const long maxCy = 3600000;
        const long minLongSide = 2340000;
        long cx = pxW * 9525L;
        long cy = pxH * 9525L;
        // Shrinking comes first, then enlarging. A 200x100 px image is 1905000x952500 EMU and
        // already fits, but its long side is below 2340000, so it grows to about 2340000x1170000.
        // A 1000x500 px image is shrunk to 3600000x1800000 and is not enlarged again. Enlarging
        // stops at 2340000, so it cannot push a side past the 3600000 limit.
        FitEmu(ref cx, ref cy, maxCx, maxCy);
        ScaleUpEmu(ref cx, ref cy, minLongSide);
        // The increment happens before use, so a caller starting at 0 gives the first picture id
        // 1.
        drawingId++;

        if (!string.IsNullOrWhiteSpace(caption))
        {
            // There are 635 EMU per twip, so a 2340000 EMU image gives a 3685-twip left column.
            // The 200-twip floor keeps the column from collapsing.
            long estimatedCaptionWidthTwips = cx / 635; // image width in twips
            long captionWidthTwips = Math.Max(200, estimatedCaptionWidthTwips);
            var leftColWidth = captionWidthTwips.ToString();

            // The left cell matches the image width and has an 80-twip right margin. The caption
            // cell is fixed at 900 twips with a 40-twip left margin. Both cells are centred
            // vertically so the caption lines up with the middle of the picture.
            var sketchRow = new Table(
                new TableProperties(
                    new TableWidth { Type = TableWidthUnitValues.Auto, Width = "0" },
                    NilTableBorders(),
                    new TableLayout { Type = TableLayoutValues.Autofit }),
                new TableGrid(
                    new GridColumn { Width = leftColWidth },
                    new GridColumn { Width = "900" }),
                new TableRow(
                    new TableCell(
                        new TableCellProperties(
                            new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = leftColWidth },
                            NilCellBorders(),
                            new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
                            new TableCellMargin(
                                new LeftMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                                new RightMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                                new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                                new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa })),
                        new Paragraph(
                            new ParagraphProperties(
                                new SpacingBetweenLines { Before = "0", After = "0" }),
                            new Run(
                                ImageDrawing(relationshipId, drawingId, cx, cy, "Sketch")))),
                    new TableCell(
                        new TableCellProperties(
                            new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = "900" },
                            NilCellBorders(),
                            new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
                            new TableCellMargin(
                                new LeftMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                                new RightMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                                new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                                new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa })),
                        StyledParagraph(caption!, false, "16", null, "0", colorHex)))
            );

            body.AppendChild(sketchRow);
            return;
        }

        body.AppendChild(new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { Before = "0", After = "0" }),
            new Run(
                ImageDrawing(relationshipId, drawingId, cx, cy, "Sketch"))));
    }

    /// <summary>
    /// Puts every signature with a readable size into one paragraph under a heading. Each signature
    /// is shrunk to fit 1620000x792000 EMU (4.5 cm by 2.2 cm) and is never enlarged. The heading is
    /// written whenever the list has entries; the paragraph is added only if at least one picture
    /// went into it.
    /// </summary>
    private static void AppendSignatures(
        MainDocumentPart main,
        Body body,
        MeetingTranscriptPage page,
        ref uint drawingId)
    {
        if (page.SignaturePngs.Count == 0)
            return;

        body.AppendChild(HeadingParagraph(Localizer.GetString("meeting.transcript.signatures")));

        var signatureParagraph = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { After = "120" }));
        var first = true;

        foreach (var png in page.SignaturePngs)
        {
            if (png == null || png.Length == 0)
                continue;

            var imagePart = main.AddImagePart(ImagePartType.Png);
            using (var stream = new MemoryStream(png))
                imagePart.FeedData(stream);

            var relationshipId = main.GetIdOfPart(imagePart);
            if (!TryPngSize(png, out var pxW, out var pxH))
                continue;

            long cx = pxW * 9525L;
            long cy = pxH * 9525L;
            FitEmu(ref cx, ref cy, 1620000, 792000);
            drawingId++;

            // The separator of two preserved spaces goes only between pictures, never before the
            // first.
            if (!first)
            {
                signatureParagraph.AppendChild(new Run(new Text("  ") { Space = SpaceProcessingModeValues.Preserve }));
            }

            signatureParagraph.AppendChild(new Run(ImageDrawing(relationshipId, drawingId, cx, cy, "Signature")));
            first = false;
        }

        // first stays true when no entry produced a picture, and then the paragraph is left out.
        if (!first)
            body.AppendChild(signatureParagraph);
    }

    /// <summary>
    /// Shrinks the box to fit within maxCx by maxCy, never enlarging it. One factor, the smaller of
    /// the two per-axis ratios, keeps the aspect ratio. For example, 4000000x1000000 with a 3600000
    /// limit gives scale 0.9 and a result of 3600000x900000. Non-positive sizes are left untouched,
    /// and each result is at least 1.
    /// </summary>
    private static void FitEmu(ref long cx, ref long cy, long maxCx, long maxCy)
    {
        if (cx <= 0 || cy <= 0)
            return;

        double scale = 1.0;
        if (cx > maxCx)
            scale = Math.Min(scale, (double)maxCx / cx);
        if (cy > maxCy)
            scale = Math.Min(scale, (double)maxCy / cy);
        if (scale >= 1.0)
            return;

        cx = Math.Max(1, (long)(cx * scale));
        cy = Math.Max(1, (long)(cy * scale));
    }

    /// <summary>
    /// Enlarges the box so its longer side equals minSide, keeping the aspect ratio. It does
    /// nothing if the longer side already reaches minSide or if any input is non-positive.
    /// </summary>
    private static void ScaleUpEmu(ref long cx, ref long cy, long minSide)
    {
        if (cx <= 0 || cy <= 0 || minSide <= 0)
            return;

        long longSide = Math.Max(cx, cy);
        if (longSide >= minSide)
            return;

        double scale = (double)minSide / longSide;
        cx = Math.Max(1, (long)(cx * scale));
        cy = Math.Max(1, (long)(cy * scale));
    }

    /// <summary>
    /// Reads width and height as big-endian 32-bit integers at bytes 16–23, where a PNG's IHDR
    /// chunk holds them after the 8-byte signature and the chunk length and type. A value with the
    /// top bit set becomes negative and makes the result false.
    /// </summary>
    private static bool TryPngSize(byte[] png, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (png.Length < 24)
            return false;

        width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        return width > 0 && height > 0;
    }
    /// <summary>An inline picture of the image part relationshipId at cx by cy EMU.</summary>
    private static Drawing ImageDrawing(string relationshipId, uint drawingId, long cx, long cy, string name)
    {
        // The name combines the label and id, such as "Sketch3". The picture's own name adds
        // ".png".
        var picName = name + drawingId;
        var picture = new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
            new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties { Id = 0U, Name = picName + ".png" },
                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
            new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                new DocumentFormat.OpenXml.Drawing.Blip { Embed = relationshipId },
                new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
            new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                new DocumentFormat.OpenXml.Drawing.Transform2D(
                    new DocumentFormat.OpenXml.Drawing.Offset { X = 0L, Y = 0L },
                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = cx, Cy = cy }),
                new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle }));

        // The inline extent must match the Transform2D extents so Word shows the picture at cx by
        // cy. The docPr id comes from drawingId, the aspect ratio is locked, and all wrap
        // distances are zero.
        var inline = new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = cx, Cy = cy },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties { Id = drawingId, Name = picName },
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks { NoChangeAspect = true }),
            new DocumentFormat.OpenXml.Drawing.Graphic(
                new DocumentFormat.OpenXml.Drawing.GraphicData(picture)
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
        {
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U,
        };
        return new Drawing(inline);
    }
}
