/*
 * Builds the borderless Word tables that lay out meeting content: one row of equal-width text
 * columns, or empty grids that other code fills with drawn node shapes and arrow cells. The grid
 * helpers return tables with columns but no rows, so callers must append rows themselves.
 * ShapeCell draws on a drawing-id counter passed by reference, so one counter runs across every
 * shape in a document.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace CalmeFen;

internal static partial class MeetingDocxWriter
{
    private static Table MakeColumnsTable(IReadOnlyList<List<string>> cols)
    {
        // An empty list still yields one column, and n is never zero for the division below.
        int n = Math.Max(1, cols.Count);
        // Percent widths are in fiftieths of a percent, so 5000 is the full page width; three
        // columns get 1666 each.
        int widthPct = Math.Max(1, 5000 / n);
        string w = widthPct.ToString();
        var tbl = new Table();
        tbl.AppendChild(new TableProperties(
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            NilTableBorders(),
            new TableLayout { Type = TableLayoutValues.Autofit }));
        var grid = new TableGrid();
        for (int i = 0; i < n; i++) grid.AppendChild(new GridColumn { Width = w });
        tbl.AppendChild(grid);
        var row = new TableRow();
        for (int i = 0; i < n; i++)
        {
            var cell = new TableCell();
            cell.AppendChild(new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Pct, Width = w },
                NilCellBorders(),
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Top }));
            // Any column without text still gets an empty paragraph, because a Word cell must hold
            // at least one paragraph.
            var cs = (i < cols.Count) ? cols[i] : new List<string>();
            if (cs.Count == 0) cell.AppendChild(BodyParagraph("", null));
            else foreach (var b in cs) cell.AppendChild(BodyParagraph(b, null));
            row.AppendChild(cell);
        }
        tbl.AppendChild(row);
        return tbl;
    }

    /// <summary>
    /// Every grid column gets the same width, and the table auto-sizes to its content.
    /// </summary>
    private static Table NewGridTable(int cols, string width)
    {
        var t = new Table();
        t.AppendChild(new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Auto, Width = "0" },
            NilTableBorders(),
            new TableLayout { Type = TableLayoutValues.Autofit }));
        var grid = new TableGrid();
        for (int i = 0; i < cols; i++) grid.AppendChild(new GridColumn { Width = width });
        t.AppendChild(grid);
        return t;
    }

    private static Table NewOpenTable(int cols, string nodeWidth, string arrowWidth,
                                      bool leadingArrow = false)
    {
        var t = new Table();
        t.AppendChild(new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Auto, Width = "0" },
            NilTableBorders(),
            new TableLayout { Type = TableLayoutValues.Autofit }));
        var grid = new TableGrid();
        for (int i = 0; i < cols; i++)
        {
            // With leadingArrow, even indices are arrows, so 3 columns give arrow, node, arrow;
            // without it, odd indices are, giving node, arrow, node, and a single column stays a
            // node.
            bool arrow = leadingArrow ? (i % 2 == 0) : (cols > 1 && i % 2 == 1);
            grid.AppendChild(new GridColumn { Width = arrow ? arrowWidth : nodeWidth });
        }
        t.AppendChild(grid);
        return t;
    }

    private static TableCell ShapeCell(string text, string shape, string width, ref uint drawingId)
    {
        // The id is raised before use, so each shape gets a new id and the caller's counter ends
        // on the last one issued.
        drawingId++;
        var c = new TableCell();
        // Widths and margins are in twentieths of a point, so each 40 margin is 2pt.
        c.AppendChild(new TableCellProperties(
            new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width },
            NilCellBorders(),
            new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
            new TableCellMargin(
                new LeftMargin  { Width = "40", Type = TableWidthUnitValues.Dxa },
                new RightMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                new TopMargin   { Width = "40", Type = TableWidthUnitValues.Dxa },
                new BottomMargin{ Width = "40", Type = TableWidthUnitValues.Dxa })));
        c.AppendChild(new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center },
                new SpacingBetweenLines { Before = "0", After = "0" }),
            new Run(NodeShapeDrawing(text, shape, drawingId))));
        return c;
    }
}
