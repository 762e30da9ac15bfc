using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalmeFen;

/// <summary>
/// Minimal OOXML writer. Centred runs use Calibri, with Microsoft YaHei for East Asian text.
/// </summary>
internal static partial class MeetingDocxWriter
{
    private static TableCell ArrowCell(string arrow, string? label, string width, bool labelBeside = false)
    {
        // A blank label falls through to the stacked layout even when labelBeside is set.
        if (labelBeside && !string.IsNullOrWhiteSpace(label))
        {
            // Short link in a padded cell: outer cell centres the whole stack; an
            // inner one-row table pins arrow | label side by side.
            var inner = NewGridTable(2, "600");
            var pair = new TableRow();
            pair.AppendChild(PlainCenterCell(arrow, "500"));
            // The inner cells total 1400 twips (500 + 900). The width argument only sizes the
            // wrapping cell.
            pair.AppendChild(PlainCenterCell(label, "900", "10"));
            inner.AppendChild(pair);
            return WrapTableCell(inner, width);
        }
        var cell = new TableCell(
            new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width },
                NilCellBorders(), new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }));
        // The label is appended first, so it sits above the arrow, at 10 pt against the arrow's
        // 12.
        if (!string.IsNullOrWhiteSpace(label))
            cell.AppendChild(CenteredParagraph(label, "10"));
        cell.AppendChild(CenteredParagraph(arrow, "12"));
        return cell;
    }

    private static TableCell PlainCenterCell(string text, string width, string? fontPt = "12") =>
        new(
            new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width },
                NilCellBorders(), new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
            CenteredParagraph(text, fontPt));

    private static TableBorders NilTableBorders() =>
        new(
            new TopBorder { Val = BorderValues.Nil },
            new LeftBorder { Val = BorderValues.Nil },
            new BottomBorder { Val = BorderValues.Nil },
            new RightBorder { Val = BorderValues.Nil },
            new InsideHorizontalBorder { Val = BorderValues.Nil },
            new InsideVerticalBorder { Val = BorderValues.Nil });

    /// <summary>All four borders switched off (left/right pen borders and the arrow column).
    /// Inside borders aren't a child here; they're neutered at table level.</summary>
    private static TableCellBorders NilCellBorders() =>
        new(
            new TopBorder { Val = BorderValues.Nil },
            new LeftBorder { Val = BorderValues.Nil },
            new BottomBorder { Val = BorderValues.Nil },
            new RightBorder { Val = BorderValues.Nil });

    /// <summary>All four borders on — a single box around the cell.</summary>
    private static TableCellBorders BoxCellBorders() =>
        new(
            new TopBorder { Val = BorderValues.Single, Size = 8U, Color = LineColor },
            new LeftBorder { Val = BorderValues.Single, Size = 8U, Color = LineColor },
            new BottomBorder { Val = BorderValues.Single, Size = 8U, Color = LineColor },
            new RightBorder { Val = BorderValues.Single, Size = 8U, Color = LineColor });

    /// <param name="colorHex">Optional hex colour applied directly on the run.</param>
    private static Paragraph CenteredParagraph(string text, string? fontPt = "12", string? colorHex = null) =>
        CenteredRuns(fontPt, [new InkRun { Text = text, Color = colorHex ?? string.Empty }]);

    private static Paragraph CenteredRuns(string? fontPt, IReadOnlyList<InkRun> runs)
    {
        var paraProps = new ParagraphProperties(
            new SpacingBetweenLines { Before = "0", After = "0" },
            new Justification { Val = JustificationValues.Center });
        var paragraph = new Paragraph(paraProps);
        var appended = false;
        foreach (var ink in runs ?? [])
        {
            if (string.IsNullOrEmpty(ink.Text))
                continue;
            // FontSize and FontSizeComplexScript are in half-points. Both get the same value so
            // complex-script text renders at the same size.
            var runProps = new RunProperties(
                new RunFonts
                {
                    Ascii = "Calibri",
                    HighAnsi = "Calibri",
                    EastAsia = "Microsoft YaHei"
                },
                new FontSize { Val = ToHalfPoints(fontPt) },
                new FontSizeComplexScript { Val = ToHalfPoints(fontPt) });
            // Colour is written only when normalisation yields a value. A null colour reaches here
            // as an empty string.
            var color = NormalizeInkColor(ink.Color);
            if (color.Length > 0)
                runProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color });
            // Preserve keeps leading and trailing spaces, which Word would otherwise drop.
            paragraph.AppendChild(new Run(
                runProps,
                new DocumentFormat.OpenXml.Wordprocessing.Text(Sanitize(ink.Text))
                {
                    Space = SpaceProcessingModeValues.Preserve
                }));
            appended = true;
        }
        // When no non-empty run was added, one space run with no font or size is appended, so the
        // paragraph still holds text and keeps a line in the cell.
        if (!appended)
        {
            paragraph.AppendChild(new Run(new DocumentFormat.OpenXml.Wordprocessing.Text(" ")
            {
                Space = SpaceProcessingModeValues.Preserve
            }));
        }
        return paragraph;
    }

    private static Paragraph SpacerParagraph() =>
        StyledParagraph(string.Empty, false, "8", null, "120");

    /// <summary>Turns one page's text into Word body: prose lines become paragraphs;
    /// pipe tables (markdown separator rows ignored) become a real Word
    /// <see cref="Table"/>. ``` fence markers are dropped.</summary>
    private static void AppendPageBody(Body body, IReadOnlyList<string> lines)
    {
        var i = 0;
        while (i < lines.Count)
        {
            // Only the ``` markers are dropped. Lines between fences are still read as prose or
            // tables.
            if (IsFenceLine(lines[i]))
            {
                i++;
                continue;
            }

            if (TryTakeTable(lines, ref i, out var rows) && rows.Count > 0)
            {
                // PeelLeadingCaption edits rows in place, so the caption must be taken before
                // MakeTable reads them. The caption paragraph is placed above the table.
                var caption = PeelLeadingCaption(rows);
                if (!string.IsNullOrEmpty(caption))
                    body.AppendChild(BodyParagraph(caption));
                if (HasAnyCell(rows))
                    body.AppendChild(MakeTable(rows));

                // There is no i++ here because TryTakeTable has already moved i past every row it
                // consumed, and it returns true only after moving at least one line.
                continue;
            }

            body.AppendChild(BodyParagraph(lines[i]));
            i++;
        }
    }

    /// <summary>Gathers consecutive pipe-table rows (separator rows dropped).
    /// Advances the index past them; false when no table here.</summary>
    private static bool TryTakeTable(
        IReadOnlyList<string> lines, ref int index, out List<List<string>> rows)
    {
        rows = [];
        var at = index;
        // A fence line ends the table even if it contains pipes.
        while (at < lines.Count
            && !IsFenceLine(lines[at])
            && TryParsePipeRow(lines[at], out var cells, out var separator))
        {
            at++;
            // Separator rows are consumed so they don't split the table, but they never become
            // rows.
            if (!separator && cells.Count >= 2)
                rows.Add(cells);
        }
        // On failure the index is left alone, so the caller prints the line as prose. A run made
        // only of separator rows also ends here, and its first line becomes a paragraph.
        if (rows.Count == 0)
            return false;
        index = at;
        return true;
    }

    /// <summary>Entries open with a row number such as "1）" or "2）". When the
    /// first cell of the table holds such a caption, it is moved out of the table so
    /// it can become its own paragraph; a caption alone in its own column is
    /// detected too.</summary>
    private static string? PeelLeadingCaption(List<List<string>> rows)
    {
        if (rows.Count == 0 || rows[0].Count < 2)
            return null;
        if (!LooksLikeRowCaption(rows[0][0]))
            return null;

        // Width of the widest row after the first. A single-row table leaves it at 0, so neither
        // branch below can peel, and the table is drawn unchanged.
        var max = 0;
        for (var i = 1; i < rows.Count; i++)
            if (rows[i].Count > max)
                max = rows[i].Count;

        // "1）" as an extra first cell of the first row (it outnumbers the others by one).
        if (max >= 1 && rows[0].Count == max + 1)
        {
            // For example, ["1）","A","B"] over rows of two cells gives max 2 and a first row of 3,
            // so "1）" leaves and the first row lines up as ["A","B"]. Only the first row is
            // touched.
            var take = rows[0][0];
            rows[0].RemoveAt(0);
            return take;
        }

        // "1）" alone in its own column (rows line up once that first cell is gone).
        if (rows.Count >= 2 && max == rows[0].Count)
        {
            // Every later row must have a blank first cell. One filled cell means the column holds
            // data, and nothing is peeled. For example, ["2、","X"] over ["","Y"] yields caption
            // "2、" and rows ["X"] and ["Y"].
            for (var i = 1; i < rows.Count; i++)
                if (rows[i].Count > 0 && !string.IsNullOrWhiteSpace(rows[i][0]))
                    return null;
            var take = rows[0][0];
            foreach (var row in rows)
                if (row.Count > 0)
                    row.RemoveAt(0);
            return take;
        }

        return null;
    }

    /// <summary>Row-number shape: ASCII digits or a single Chinese numeral, followed by
    /// a closing paren, dot or 顿号.</summary>
    private static bool LooksLikeRowCaption(string cell)
    {
        var s = cell.Trim();
        // A lone "7" has no closing mark and is rejected here.
        if (s.Length < 2)
            return false;
        var i = 0;
        if (s[0] is >= '0' and <= '9')
        {
            while (i < s.Length && s[i] is >= '0' and <= '9')
                i++;
        }
        else if ("一二三四五六七八九十".IndexOf(s[0]) >= 0)
        {
            i = 1;
        }
        else
        {
            return false;
        }
        // Only ASCII digits may repeat. A Chinese numeral counts as one character, so "十一、" fails
        // while "12）" and "3." pass.
        return i > 0 && i < s.Length && s[i] is ')' or '）' or '.' or '．' or '、';
    }

    private static bool HasAnyCell(List<List<string>> rows)
    {
        foreach (var row in rows)
        {
            if (row.Count > 0)
                return true;
        }
        return false; // all captions peeled: nothing left to draw
    }

    /// <summary>True for a pipe-table row. A row is separator-only when every
    /// non-empty cell is just dashes (e.g. <c>|---|---|</c>).</summary>
    private static bool TryParsePipeRow(string line, out List<string> cells, out bool separator)
    {
        cells = [];
        separator = false;
        if (string.IsNullOrWhiteSpace(line) || line.IndexOf('|') < 0)
            return false;

        var raw = line.Split('|');
        var start = 0;
        var count = raw.Length;
        if (count > 0 && string.IsNullOrWhiteSpace(raw[0]))
            start = 1; // leading empty cell from opening pipe
        if (count > start && string.IsNullOrWhiteSpace(raw[count - 1]))
            count--; // trailing empty cell from closing pipe

        var line2 = new List<string>(Math.Max(0, count - start));
        var dashCount = 0;
        for (var i = start; i < count; i++)
        {
            var cell = raw[i].Trim();
            line2.Add(cell);
            if (IsDashCell(cell))
                dashCount++;
        }

        // "|a|" trims to a single cell and is not a table row, so one-column pipe lines stay
        // prose.
        if (line2.Count < 2)
            return false; // not enough cells (or pipes without a table shape)

        // Every cell must be dashes, and a blank cell counts against it. So "|---| |---|" is read
        // as a data row, not a separator.
        separator = dashCount == line2.Count;
        if (separator)
        {
            cells = line2;
            return true; // header separator row -> omitted from Table by caller
        }

        // All cells empty → not a real row (e.g. pipes inside prose only).
        var anyContent = false;
        foreach (var c in line2)
        {
            if (c.Length > 0)
            {
                anyContent = true;
                break;
            }
        }
        if (!anyContent)
            return false;

        cells = line2;
        return true;
    }

    private static bool IsDashCell(string cell)
    {
        if (string.IsNullOrEmpty(cell))
            return false;
        var dashes = 0;
        foreach (var ch in cell)
        {
            if (ch == '-')
                dashes++;
            else if (ch is ' ' or ':')
                continue; // markdown alignment colons / padding
            else
                return false;
        }
        // A cell of only ":" or spaces has no dash and returns false, while ":---:" passes.
        return dashes > 0;
    }

    private static bool IsFenceLine(string line) => line.TrimStart().StartsWith("```", StringComparison.Ordinal);
}
