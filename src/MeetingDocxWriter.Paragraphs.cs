/*
 * Builds WordprocessingML pieces for the meeting document: an evenly divided bordered table,
 * styled paragraphs at three preset sizes, text with XML-illegal characters removed, and images
 * for leftover sketches. TitleParagraph, HeadingParagraph and BodyParagraph all route through
 * StyledParagraph, which sets fonts, half-point sizes, spacing and an optional colour, and passes
 * the text through Sanitize. MakeTable also renders each cell through StyledParagraph at 12pt with
 * no after-spacing.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalmeFen;

internal static partial class MeetingDocxWriter
{
    /// <summary>
    /// Column count is the longest row's length, never less than 1. An empty row list therefore
    /// still yields a one-column grid, with no rows.
    /// </summary>
    private static Table MakeTable(IReadOnlyList<List<string>> rows)
    {
        int colCount = 1;
        foreach (var r in rows)
        {
            if (r.Count > colCount)
                colCount = r.Count;
        }

        // Pct widths are in fiftieths of a percent, so 5000 is the full page width. For example, 3
        // columns gives 5000/3 = 1666 per column. Max(1, …) keeps the width positive once the
        // column count exceeds 5000.
        int colWidth = Math.Max(1, 5000 / colCount);
        var widthStr = colWidth.ToString();

        var table = new Table();
        table.AppendChild(new TableProperties(
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = LineColor },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Color = LineColor },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = LineColor },
                new RightBorder { Val = BorderValues.Single, Size = 4, Color = LineColor },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = LineColor },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = LineColor }),
            new TableLayout { Type = TableLayoutValues.Autofit }));

        // The grid gets one GridColumn per column so it matches the cell count of every row.
        var grid = new TableGrid();
        for (int i = 0; i < colCount; i++)
            grid.AppendChild(new GridColumn { Width = widthStr });
        table.AppendChild(grid);

        foreach (var row in rows)
        {
            var tr = new TableRow();
            for (int c = 0; c < colCount; c++)
            {
                // Shorter rows are padded with empty cells, so each row has exactly colCount
                // cells.
                var value = c < row.Count ? row[c] : string.Empty;
                tr.AppendChild(new TableCell(
                    new TableCellProperties(
                        new TableCellWidth { Type = TableWidthUnitValues.Pct, Width = widthStr },
                        new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
                    StyledParagraph(value, bold: false, fontPt: "12", afterTwips: "0")));
            }

            table.AppendChild(tr);
        }

        return table;
    }

    /// <summary>会议标题，22pt 粗，段后 240 twips。</summary>
    private static Paragraph TitleParagraph(string text)
        => StyledParagraph(text, bold: true, fontPt: "22", beforeTwips: null, afterTwips: "240");

    /// <summary>节标题，16pt 粗，段前 240 twips、段后 80 twips。</summary>
    private static Paragraph HeadingParagraph(string text)
        => StyledParagraph(text, bold: true, fontPt: "16", beforeTwips: "240", afterTwips: "80");

    /// <summary>正文段落，12pt 常规 + 段后 80 twips。</summary>
    private static Paragraph BodyParagraph(string text, string? colorHex = null)
        => StyledParagraph(text, bold: false, fontPt: "12", beforeTwips: null, afterTwips: "80", colorHex: colorHex);

    /// <summary>统一构造 Calibri + 微软雅黑的段落：bold / 字号，可选 beforeTwips / afterTwips 间距，可选 colorHex 着色。</summary>
    private static Paragraph StyledParagraph(string text, bool bold, string fontPt, string? beforeTwips = null, string? afterTwips = null, string? colorHex = null)
    {
        // Font sizes are written as half-points, for both normal and complex-script text.
        var runProps = new RunProperties(
            new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", EastAsia = "Microsoft YaHei" },
            new FontSize { Val = ToHalfPoints(fontPt) },
            new FontSizeComplexScript { Val = ToHalfPoints(fontPt) });
        if (bold)
            runProps.AppendChild(new Bold());
        // A Color element is added only when NormalizeInkColor returns a non-empty value;
        // otherwise the run keeps its default colour.
        var inkHex = NormalizeInkColor(colorHex);
        if (inkHex.Length > 0)
            runProps.AppendChild(new Color { Val = inkHex });

        // Spacing attributes are set only when given, so a null or empty value leaves that
        // attribute out.
        var spacing = new SpacingBetweenLines();
        if (!string.IsNullOrEmpty(beforeTwips))
            spacing.Before = beforeTwips;
        if (!string.IsNullOrEmpty(afterTwips))
            spacing.After = afterTwips;

        // Preserve keeps leading, trailing and repeated spaces, which Word would otherwise
        // collapse.
        return new Paragraph(
            new ParagraphProperties(spacing),
            new Run(runProps, new Text(Sanitize(text)) { Space = SpaceProcessingModeValues.Preserve }));
    }

    /// <summary>
    /// Converts point text to half-points. "16" gives 32, and "10.5" gives 21. Text that does not
    /// parse falls back to 12pt, which gives 24.
    /// </summary>
    private static string ToHalfPoints(string fontPt)
    {
        if (!double.TryParse(fontPt, out var pt))
            pt = 12d;
        return ((int)Math.Round(pt * 2d)).ToString();
    }

    /// <summary>剥非法 XML 字符。允许 \t、\n、\r。</summary>
    private static string Sanitize(string? text)
    {
        // A null or empty input yields an empty string, so Text is never built from null.
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch == '\t' || ch == '\n' || ch == '\r')
            {
                sb.Append(ch);
                continue;
            }

            // 丢非法 XML 字符：其余 <0x20 的控制字符，以及 U+FFFE/U+FFFF。
            if (ch < 0x20)
                continue;
            if (ch == '\uFFFE' || ch == '\uFFFF')
                continue;

            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>把本页尚未用到的草图依次作为图片追加，附占位说明。</summary>
    private static void AppendRemainingSketches(MainDocumentPart main, Body body, MeetingTranscriptPage page, int sketchUsed, ref uint drawingId)
    {
        var placeholder = Localizer.GetString("meeting.transcript.sketch_placeholder");
        // Sketches before sketchUsed were placed earlier; when sketchUsed is at or beyond the
        // count, nothing is appended. drawingId is passed by ref, so any change made while
        // appending carries back to the caller.
        for (var i = sketchUsed; i < page.SketchPngs.Count; i++)
            AppendSketchImage(main, body, page.SketchPngs[i], string.Empty, placeholder, string.Empty, ref drawingId);
    }
}
