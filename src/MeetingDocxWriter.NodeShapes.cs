/*
 * Builds WordprocessingML pieces for a meeting document: inline drawings that put centered text
 * inside a filled, outlined circle, triangle, diamond or rounded rectangle, and table cells that
 * are empty, wrap a nested table, or hold boxed text. NodeShapeDrawing first asks NodeShapeMetrics
 * for the size, insets and font size, then nests the shape inside an inline frame. Both shapes and
 * boxed cells use the class's NodeFill color, and shapes also use LineColor.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Wps = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using WpBody = DocumentFormat.OpenXml.Wordprocessing.Body;
using WpDocument = DocumentFormat.OpenXml.Wordprocessing.Document;
using WpGraphic = DocumentFormat.OpenXml.Drawing.Graphic;
using WpGraphicData = DocumentFormat.OpenXml.Drawing.GraphicData;
using WpAdjValueList = DocumentFormat.OpenXml.Drawing.AdjustValueList;
using WpInline = DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline;
using WpPoint2D = DocumentFormat.OpenXml.Drawing.Point2DType;
using WpPresetGeom = DocumentFormat.OpenXml.Drawing.PresetGeometry;
using WpShapeStyle = DocumentFormat.OpenXml.Drawing.ShapeStyle;
using WpShapeTypeVal = DocumentFormat.OpenXml.Drawing.ShapeTypeValues;
using WpSolidFill = DocumentFormat.OpenXml.Drawing.SolidFill;
using WpStyleMatrix = DocumentFormat.OpenXml.Drawing.StyleMatrixReferenceType;
using W14 = DocumentFormat.OpenXml.Office2010.Word;
namespace CalmeFen;

internal static partial class MeetingDocxWriter
{
    /// <summary>
    /// 図形（円・三角・菱形・角丸四角）の中にテキストボックスを持つインライン描画。
    /// 枠線は LineColor、塗りは NodeFill。
    /// </summary>
    static Drawing NodeShapeDrawing(string text, string shape, uint drawingId)
    {
        // The metrics come first because the same cx and cy must appear in both the shape
        // transform and the inline extent.
        NodeShapeMetrics(shape, text, out var cx, out var cy, out var insetL, out var insetR, out var insetT, out var insetB, out var fontPt);

        // Any other shape string, null included, becomes a rounded rectangle, which matches the
        // final else branch in NodeShapeMetrics.
        WpShapeTypeVal preset = shape switch
        {
            "circle" => WpShapeTypeVal.Ellipse,
            "triangle" => WpShapeTypeVal.Triangle,
            "diamond" => WpShapeTypeVal.Diamond,
            _ => WpShapeTypeVal.RoundRectangle,
        };

        // NoAutoFit keeps the text at the chosen font size rather than resizing the shape, so the
        // size picked by text length is what renders.
        var bodyProperties = new Wps.TextBodyProperties(new A.NoAutoFit())
        {
            Wrap = A.TextWrappingValues.Square,
            Anchor = A.TextAnchoringTypeValues.Center,
            LeftInset = insetL,
            RightInset = insetR,
            TopInset = insetT,
            BottomInset = insetB
        };

        // The shape and the inline DocProperties share drawingId for their Id and name. Empty or
        // null text is replaced by a single space so the paragraph still has text. The outline
        // width of 12700 EMU is 1 pt.
        var shapeElement = new Wps.WordprocessingShape(
            new Wps.NonVisualDrawingProperties { Id = drawingId, Name = "Node" + drawingId },
            new Wps.NonVisualDrawingShapeProperties(new A.ShapeLocks { NoChangeAspect = false }) { TextBox = true },
            new Wps.ShapeProperties(
                new A.Transform2D(
                    new A.Offset { X = 0L, Y = 0L },
                    new A.Extents { Cx = cx, Cy = cy }),
                new WpPresetGeom(new WpAdjValueList()) { Preset = preset },
                new WpSolidFill(new A.RgbColorModelHex { Val = NodeFill }),
                new A.Outline(new WpSolidFill(new A.RgbColorModelHex { Val = LineColor })) { Width = 12700 }),
            new Wps.TextBoxInfo2(new TextBoxContent(
                CenteredParagraph(string.IsNullOrEmpty(text) ? " " : text, fontPt, null))),
            bodyProperties);

        // The inline extent repeats the shape's cx and cy. The graphic data URI marks the content
        // as a Word 2010 drawing shape.
        var inline = new WpInline(
            new DW.Extent { Cx = cx, Cy = cy },
            new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
            new DW.DocProperties { Id = drawingId, Name = "Node" + drawingId },
            new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = false }),
            new WpGraphic(new WpGraphicData(shapeElement) { Uri = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape" }))
        {
            // Zero wrap distances leave no extra gap around the inline shape.
            DistanceFromTop = 0U,
            DistanceFromBottom = 0U,
            DistanceFromLeft = 0U,
            DistanceFromRight = 0U
        };

        return new Drawing(inline);
    }

    /// <summary>
    /// 図形ごとの外寸（EMU）・テキストボックスの内側余白・文字サイズ。
    /// 文字数が多いときは 10pt、少ないときは 12pt。
    /// </summary>
    static void NodeShapeMetrics(string shape, string text, out long cx, out long cy, out int insetL, out int insetR, out int insetT, out int insetB, out string fontPt)
    {
        // n is the trimmed character count, and null counts as 0. For example, "ab" gives n = 2,
        // so a triangle or diamond gets 10 pt while a circle keeps 12 pt.
        var n = (text ?? string.Empty).Trim().Length;
        if (shape == "triangle")
        {
            // At 914400 EMU per inch, the triangle is 1.3 in wide and 1.2 in tall.
            cx = 1188720L;
            cy = 1097280L;
            insetL = insetR = 50800;
            // The large top inset (152400 EMU, 12 pt) moves the text down, away from the narrow
            // apex.
            insetT = 152400;
            insetB = 38100;
            fontPt = n >= 2 ? "10" : "12";
        }
        else if (shape == "circle")
        {
            // The circle is a 1-inch square bounding box with equal 4 pt insets on every side.
            cx = cy = 914400L;
            insetL = insetR = insetT = insetB = 50800;
            fontPt = n >= 3 ? "10" : "12";
        }
        else if (shape == "diamond")
        {
            cx = cy = 914400L;
            // The diamond uses 6 pt insets, which are wider than the circle's 4 pt.
            insetL = insetR = insetT = insetB = 76200;
            fontPt = n >= 2 ? "10" : "12";
        }
        else
        {
            cx = 1005840L;
            // The rectangle's height is the shared ConnGap value, not a fixed number.
            cy = ConnGap;
            insetL = insetR = 38100;
            insetT = insetB = 25400;
            // The rectangle allows three characters at 12 pt before dropping to 10 pt; the
            // triangle and diamond drop at two and the circle at three.
            fontPt = n >= 4 ? "10" : "12";
        }
    }

    /// <summary>空セル：幅と罫線なしだけ与え、段落の前後間隔は0。</summary>
    static TableCell EmptyCell(string width) => new(
        new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width },
            NilCellBorders()),
        new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "0", Before = "0" })));

    /// <summary>
    /// Places a nested table in a borderless cell with zero margins and top alignment, so the inner
    /// table sits flush against the cell.
    /// </summary>
    static TableCell WrapTableCell(Table inner, string width)
    {
        var cell = new TableCell();
        cell.Append(new TableCellProperties(
            new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width },
            NilCellBorders(),
            new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Top },
            new TableCellMargin(
                new LeftMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                new RightMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa })));
        cell.Append(inner);
        // WordprocessingML requires a table cell to end with a paragraph. This empty paragraph has
        // no spacing so it adds as little height as possible below the inner table.
        cell.Append(new Paragraph(new ParagraphProperties(
            new SpacingBetweenLines { After = "0", Before = "0" })));
        return cell;
    }

    /// <summary>枠付き・淡青塗り（NodeFill）・上下中央揃えのテキストセル（12pt）。</summary>
    static TableCell BoxedCell(string text, string width)
    {
        var cell = new TableCell();
        // Cell margins are in dxa (twentieths of a point), so the text gets 4 pt of padding on the
        // left and right and 2 pt on the top and bottom.
        cell.Append(new TableCellProperties(
            new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width },
            BoxCellBorders(),
            new Shading { Val = ShadingPatternValues.Clear, Fill = NodeFill, Color = "auto" },
            new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
            new TableCellMargin(
                new LeftMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                new RightMargin { Width = "80", Type = TableWidthUnitValues.Dxa },
                new TopMargin { Width = "40", Type = TableWidthUnitValues.Dxa },
                new BottomMargin { Width = "40", Type = TableWidthUnitValues.Dxa })));
        cell.Append(CenteredParagraph(text, "12", null));
        return cell;
    }
}
