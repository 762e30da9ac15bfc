/*
 * Lays out meeting transcript flows and branch markers as positioned boxes and connector edges,
 * then emits them as an inline Word drawing canvas. The Layout methods build a DiagLayout of
 * PlacedNode boxes and DiagEdge lines in EMUs, where 914400 is one inch. DiagramParagraph then
 * finalizes it and renders nodes, connectors and labels in that order. The ref drawingId counter
 * runs through every call so each canvas element gets its own id. FinalizeLayout must run on a
 * layout before DiagramDrawing, because the inline extent is read from Width and Height.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalmeFen;

internal static partial class MeetingDocxWriter
{
    // ── Visual process diagram (SmartArt-style: shapes + connectors/arrows) ─
    private const long ConnGap = 731520L;  // 0.8" gap for arrow routing
    /// <summary>
    /// Spacing between flow rows, and between a host node and the arms beneath it.
    /// </summary>
    private const long VGap = 640080L;     // 0.7" vertical gap

    private const long LabelMinW = 320040L; // min 0.35" — short labels
    private const string LineColor = "2A2E32";
    private const string NodeFill = "E8F7FA";

    /// <summary>
    /// drawingId is advanced for the inline and each shape, so repeated calls across a document
    /// keep ids increasing. The spacing After value of 120 twentieths of a point gives 6pt below
    /// the diagram.
    /// </summary>
    private static Paragraph DiagramParagraph(DiagLayout layout, ref uint drawingId)
    {
        FinalizeLayout(layout);
        return new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { After = "120", Before = "0" }),
            new Run(DiagramDrawing(layout, ref drawingId)));
    }

    /// <summary>
    /// Shifts the layout down when a label would sit above the top and
    /// computes overall width/height. Must run before drawing.
    /// </summary>
    private static void FinalizeLayout(DiagLayout layout)
    {
        // Bounds start at the origin, so the canvas always includes (0,0) even if nodes are
        // offset.
        long maxR = 0, maxB = 0;
        foreach (var n in layout.Nodes)
        {
            if (n.Right > maxR) maxR = n.Right;
            if (n.Bottom > maxB) maxB = n.Bottom;
        }
        foreach (var e in layout.Edges)
        {
            if (string.IsNullOrWhiteSpace(e.Label)) continue;
            // Only labelled edges reach LabelBox, so a label box can widen the canvas past the
            // rightmost node.
            LabelBox(e, out var lx, out var ly, out var lw, out var lh);
            if (lx + lw > maxR) maxR = lx + lw;
            if (ly + lh > maxB) maxB = ly + lh;
            // A label box with a negative top moves every node and edge down by that amount. Later
            // label boxes are then computed from the shifted coordinates. For example, ly =
            // -100000 adds 100000 to all Y values and to maxB.
            if (ly < 0)
            {
                var dy = -ly;
                foreach (var node in layout.Nodes) node.Y += dy;
                foreach (var edge in layout.Edges)
                {
                    edge.Y1 += dy;
                    edge.Y2 += dy;
                }
                maxB += dy;
            }
        }
        // Adds a 0.1 inch margin and keeps each side at least one inch, so an empty layout still
        // yields a 1 by 1 inch canvas.
        layout.Width = Math.Max(914400L, maxR + 91440L);
        layout.Height = Math.Max(914400L, maxB + 91440L);
    }

    // ── Layout construction ────────────────────────────────────────────────

    /// <summary>
    /// Tree topology: top flow, branch marker on its host node, bottom
    /// flow beneath. The top row is shifted so its host node lines up
    /// over the arm.
    /// </summary>
    private static DiagLayout LayoutJoin(
        TranscriptBlock top, TranscriptBlock branch, TranscriptBlock bottom)
    {
        // The bottom row starts one VGap below the top row's lowest edge. RowHeight returns an
        // absolute bottom, which equals the height here because the top row starts at 0.
        var topNodes = PlaceHFlow(top, 0, 0);
        var topH = RowHeight(topNodes);
        var botNodes = PlaceHFlow(bottom, 0, topH + VGap);

        int hostIdx = IndexOfNode(top, branch.From);
        // An unmatched host falls back to the last top node. For an empty row this stays -1, and
        // the bounds checks below then skip both the alignment and the join edge.
        if (hostIdx < 0) hostIdx = topNodes.Count - 1;
        int armIdx = IndexOfNode(bottom, FirstNonEmpty(branch.Arms));
        if (armIdx < 0) armIdx = botNodes.Count - 1;

        if (hostIdx >= 0 && hostIdx < topNodes.Count && armIdx >= 0
            && armIdx < botNodes.Count)
        {
            // Moves the whole top row so the host's centre sits over the arm's centre. For
            // example, a host centre at 3 inches and an arm centre at 1 inch give a shift of -2
            // inches.
            var shift = botNodes[armIdx].CxCenter - topNodes[hostIdx].CxCenter;
            foreach (var n in topNodes) n.X += shift;
        }
        long minX = 0;
        foreach (var n in topNodes)
            if (n.X < minX) minX = n.X;
        // If the shift pushed any top node left of 0, both rows move right by the same amount, so
        // their alignment holds and every X stays non-negative.
        if (minX < 0)
        {
            foreach (var n in topNodes) n.X -= minX;
            foreach (var n in botNodes) n.X -= minX;
        }

        var layout = new DiagLayout();
        AddHEdges(layout, topNodes, top.Labels);
        AddHEdges(layout, botNodes, bottom.Labels);
        layout.Nodes.AddRange(topNodes);
        layout.Nodes.AddRange(botNodes);

        if (hostIdx >= 0 && hostIdx < topNodes.Count
            && armIdx >= 0 && armIdx < botNodes.Count)
        {
            var host = topNodes[hostIdx];
            var arm = botNodes[armIdx];
            // The join edge runs from the host's bottom centre to the arm's top centre. It takes
            // only the first branch label.
            layout.Edges.Add(new DiagEdge
            {
                X1 = host.CxCenter, Y1 = host.Bottom,
                X2 = arm.CxCenter, Y2 = arm.Y,
                Label = branch.Labels.Count > 0 ? branch.Labels[0] : string.Empty,
            });
        }
        return layout;
    }

    private static DiagLayout LayoutFlow(
        TranscriptBlock flow, TranscriptBlock? branch, HashSet<string> skipArmNodes)
    {
        // Chooses stacking direction only. Branch arms are attached the same way in both cases.
        return flow.Vertical
            ? LayoutVFlow(flow, branch, skipArmNodes)
            : LayoutHFlow(flow, branch, skipArmNodes);
    }

    private static DiagLayout LayoutHFlow(
        TranscriptBlock flow, TranscriptBlock? branch, HashSet<string> skipArmNodes)
    {
        var layout = new DiagLayout();
        var nodes = PlaceHFlow(flow, 0, 0);
        AddHEdges(layout, nodes, flow.Labels);
        layout.Nodes.AddRange(nodes);
        AppendBranchArms(layout, nodes, branch, skipArmNodes);
        return layout;
    }

    private static DiagLayout LayoutVFlow(
        TranscriptBlock flow, TranscriptBlock? branch, HashSet<string> skipArmNodes)
    {
        var layout = new DiagLayout();
        var nodes = PlaceVFlow(flow, 0, 0);
        // Label i belongs to the gap between node i and node i+1. Missing labels become empty
        // strings, which are never drawn.
        for (int i = 0; i < nodes.Count - 1; i++)
        {
            layout.Edges.Add(new DiagEdge
            {
                X1 = nodes[i].CxCenter, Y1 = nodes[i].Bottom,
                X2 = nodes[i + 1].CxCenter, Y2 = nodes[i + 1].Y,
                Label = i < flow.Labels.Count ? flow.Labels[i] : string.Empty,
            });
        }
        layout.Nodes.AddRange(nodes);
        AppendBranchArms(layout, nodes, branch, skipArmNodes);
        return layout;
    }

    private static DiagLayout LayoutBranch(
        TranscriptBlock branch, HashSet<string> skipArmNodes)
    {
        var layout = new DiagLayout();
        // The lone source node is measured as a rect from the branch's From text and placed at the
        // origin.
        NodeShapeMetrics("rect", branch.From, out var cx, out var cy, out _, out _, out _, out _, out _);
        var fromNode = new PlacedNode
        {
            Text = branch.From, Shape = "rect", X = 0, Y = 0, Cx = cx, Cy = cy,
        };
        layout.Nodes.Add(fromNode);
        AppendBranchArms(layout, new[] { fromNode }, branch, skipArmNodes);
        return layout;
    }

    /// <summary>
    /// Fans the transcript marker's branches out beneath the host node.
    /// Arms pair left to right with marker labels; an arm whose node is
    /// already drawn elsewhere gets only its labelled edge instead of a
    /// duplicate node.
    /// </summary>
    private static void AppendBranchArms(
        DiagLayout layout,
        IReadOnlyList<PlacedNode> hosts,
        TranscriptBlock? branch,
        HashSet<string> skipArmNodes)
    {
        if (branch == null || hosts.Count == 0) return;
        var host = HostForBranch(hosts, branch);
        // Iterates to the longer of arms and labels, so a label without an arm still gets an edge.
        int count = Math.Max(branch.Arms.Count, branch.Labels.Count);
        // Arms start beside any host node that sits below the host, so they do not cover it.
        long baseX = host.X;
        // In a vertical flow the later hosts sit below the host. The arms then start one ConnGap
        // to the right of the widest such node.
        foreach (var n in hosts)
            if (n.Y >= host.Bottom && n.Right + ConnGap > baseX) baseX = n.Right + ConnGap;
        int armCol = 0;
        for (int i = 0; i < count; i++)
        {
            var armNode = i < branch.Arms.Count ? branch.Arms[i] : string.Empty;
            var armLabel = i < branch.Labels.Count ? branch.Labels[i] : string.Empty;
            bool existing = string.IsNullOrWhiteSpace(armNode)
                || SkipDuplicateArm(skipArmNodes, armNode);
            // An entry with no new node and no label would add nothing visible, so it uses no
            // column. armCol counts only drawn entries, which leaves no gaps between columns.
            if (existing && string.IsNullOrWhiteSpace(armLabel)) continue;

            // Columns are spaced by the host's width plus ConnGap. With host X = 0 and Cx = 1.5
            // inches, column 1 starts at 2.3 inches.
            long armX = baseX + armCol * (host.Cx + ConnGap);
            long armY = host.Bottom + VGap;
            // When no node is drawn, the edge ends where the centre of a host-width box in this
            // column would be.
            long targetX = armX + host.Cx / 2;
            long targetY = armY;

            if (!existing)
            {
                NodeShapeMetrics("rect", armNode, out var cx, out var cy, out _, out _, out _, out _, out _);
                var armPlaced = new PlacedNode
                {
                    Text = armNode, Shape = "rect", X = armX, Y = armY, Cx = cx, Cy = cy,
                };
                layout.Nodes.Add(armPlaced);
                targetX = armPlaced.CxCenter;
                targetY = armPlaced.Y;
            }

            layout.Edges.Add(new DiagEdge
            {
                X1 = host.CxCenter, Y1 = host.Bottom,
                X2 = targetX, Y2 = targetY,
                Label = armLabel,
            });
            armCol++;
        }
    }

    private static PlacedNode HostForBranch(IReadOnlyList<PlacedNode> hosts, TranscriptBlock branch)
    {
        // Matches From against node text after trimming, with a case-sensitive ordinal compare. A
        // blank or unmatched From selects the last host, so hosts must be non-empty.
        var anchor = (branch.From ?? string.Empty).Trim();
        if (anchor.Length > 0)
        {
            foreach (var n in hosts)
            {
                if (string.Equals((n.Text ?? string.Empty).Trim(), anchor, StringComparison.Ordinal))
                    return n;
            }
        }
        return hosts[hosts.Count - 1];
    }

    private static List<PlacedNode> PlaceHFlow(TranscriptBlock flow, long startX, long rowTop)
    {
        var nodes = new List<PlacedNode>();
        // Row height = tallest node.
        long rowH = 0;
        // First pass: the row height is the tallest node's height, so shorter nodes can be centred
        // against it.
        for (int i = 0; i < flow.Nodes.Count; i++)
        {
            NodeShapeMetrics(ShapeAt(flow.Shapes, i), flow.Nodes[i],
                out _, out var mh, out _, out _, out _, out _, out _);
            if (mh > rowH) rowH = mh;
        }
        long x = startX;
        for (int i = 0; i < flow.Nodes.Count; i++)
        {
            var shp = ShapeAt(flow.Shapes, i);
            NodeShapeMetrics(shp, flow.Nodes[i],
                out var mw, out var mh, out _, out _, out _, out _, out _);
            nodes.Add(new PlacedNode
            {
                Text = flow.Nodes[i], Shape = shp, Color = ColorAt(flow.Colors, i),
                Runs = RunsAt(flow, i),
                X = x, Y = rowTop + (rowH - mh) / 2, Cx = mw, Cy = mh,
            });
            // Each next node starts ConnGap after this one's right edge, which leaves room for the
            // arrow.
            x += mw + ConnGap;
        }
        return nodes;
    }

    private static List<PlacedNode> PlaceVFlow(TranscriptBlock flow, long startX, long startY)
    {
        var nodes = new List<PlacedNode>();
        long y = startY;
        long colW = 0;
        // First pass finds the widest node, so the column can centre narrower nodes horizontally.
        for (int i = 0; i < flow.Nodes.Count; i++)
        {
            NodeShapeMetrics(ShapeAt(flow.Shapes, i), flow.Nodes[i],
                out var mw, out _, out _, out _, out _, out _, out _);
            if (mw > colW) colW = mw;
        }
        for (int i = 0; i < flow.Nodes.Count; i++)
        {
            var shp = ShapeAt(flow.Shapes, i);
            NodeShapeMetrics(shp, flow.Nodes[i],
                out var mw, out var mh, out _, out _, out _, out _, out _);
            nodes.Add(new PlacedNode
            {
                Text = flow.Nodes[i], Shape = shp, Color = ColorAt(flow.Colors, i),
                Runs = RunsAt(flow, i),
                X = startX + (colW - mw) / 2, Y = y, Cx = mw, Cy = mh,
            });
            y += mh + VGap;
        }
        return nodes;
    }

    private static void AddHEdges(DiagLayout layout, IReadOnlyList<PlacedNode> nodes, IReadOnlyList<string> labels)
    {
        for (int i = 0; i < nodes.Count - 1; i++)
        {
            // Connects the right edge of node i to the left edge of node i+1, each at its vertical
            // centre. This stays level only when heights match, because nodes are centred in the
            // row.
            layout.Edges.Add(new DiagEdge
            {
                X1 = nodes[i].Right, Y1 = nodes[i].CyCenter,
                X2 = nodes[i + 1].X, Y2 = nodes[i + 1].CyCenter,
                Label = i < labels.Count ? labels[i] : string.Empty,
            });
        }
    }

    private static long RowHeight(IReadOnlyList<PlacedNode> nodes)
    {
        long h = 0;
        // Returns the lowest bottom edge, not a height measured from the row's own top.
        foreach (var n in nodes) if (n.Bottom > h) h = n.Bottom;
        return h;
    }

    // ── Drawing XML (WordprocessingCanvas of shapes) ──────────────────────

    private static Drawing DiagramDrawing(DiagLayout layout, ref uint drawingId)
    {
        // The first id goes to the inline frame. Nodes, connectors and labels then take the ids
        // that follow.
        drawingId++;
        var inlineId = drawingId;

        // Nodes are appended before connectors, and labels last, so later children draw over
        // earlier ones and labels stay visible above the lines.
        var canvas = new DocumentFormat.OpenXml.Office2010.Word.DrawingCanvas.WordprocessingCanvas();

        // Node shapes
        foreach (var n in layout.Nodes)
        {
            drawingId++;
            canvas.AppendChild(PositionedNodeShape(n, drawingId));
        }

        // Connector lines
        foreach (var e in layout.Edges)
        {
            drawingId++;
            canvas.AppendChild(ConnectorShape(e, drawingId));
        }

        // Labels above connectors
        foreach (var e in layout.Edges)
        {
            // Blank labels add no shape and use no id.
            if (string.IsNullOrWhiteSpace(e.Label)) continue;
            drawingId++;
            canvas.AppendChild(LabelShape(e, drawingId));
        }

        // The extent comes from Width and Height, which FinalizeLayout sets. Without it the inline
        // would have a zero size.
        var inline = new Inline(
            new Extent { Cx = layout.Width, Cy = layout.Height },
            new EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new DocProperties { Id = inlineId, Name = "Diagram" + inlineId },
            new NonVisualGraphicFrameDrawingProperties(),
            new DocumentFormat.OpenXml.Drawing.Graphic(
                new DocumentFormat.OpenXml.Drawing.GraphicData(canvas)
                {
                    Uri = "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas",
                }))
        {
            DistanceFromTop = 0,
            DistanceFromBottom = 0,
            DistanceFromLeft = 0,
            DistanceFromRight = 0,
        };

        return new Drawing(inline);
    }

    private static WordprocessingShape PositionedNodeShape(PlacedNode n, uint drawingId)
    {
        // Metrics are recomputed from the shape and text to get the insets and font size. The
        // position and size still come from the PlacedNode.
        NodeShapeMetrics(n.Shape, n.Text, out var shpCx, out var shpCy,
            out var ml, out var mr, out var mt, out var mb, out var fz);
        // Any shape other than circle, triangle or diamond, rect included, is drawn as a rounded
        // rectangle.
        var shapeType = n.Shape switch
        {
            "circle" => DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Ellipse,
            "triangle" => DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Triangle,
            "diamond" => DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Diamond,
            _ => DocumentFormat.OpenXml.Drawing.ShapeTypeValues.RoundRectangle,
        };

        var txBody = new DocumentFormat.OpenXml.Office2010.Word.DrawingShape.TextBodyProperties(
            new DocumentFormat.OpenXml.Drawing.NoAutoFit())
        {
            Wrap = DocumentFormat.OpenXml.Drawing.TextWrappingValues.Square,
            Anchor = DocumentFormat.OpenXml.Drawing.TextAnchoringTypeValues.Center,
            LeftInset = (Int32Value)ml,
            RightInset = (Int32Value)mr,
            TopInset = (Int32Value)mt,
            BottomInset = (Int32Value)mb,
        };

        // The node colour tints the outline only for plain-text nodes. Nodes with formatted runs
        // keep the default line colour.
        var outlineColor = n.Runs.Count <= 0 && !(string.IsNullOrEmpty(n.Color))
            ? n.Color : LineColor;

        var para = n.Runs.Count > 0
            ? CenteredRuns(fz, n.Runs)
            : CenteredParagraph(
                string.IsNullOrEmpty(n.Text) ? " " : n.Text,
                fz, n.Color);

        return new WordprocessingShape(
            new DocumentFormat.OpenXml.Office2010.Word.DrawingShape.NonVisualDrawingProperties
            {
                Id = drawingId,
                Name = "Node" + drawingId,
            },
            new DocumentFormat.OpenXml.Office2010.Word.DrawingShape.NonVisualDrawingShapeProperties(
                new DocumentFormat.OpenXml.Drawing.ShapeLocks { NoChangeAspect = false })
            {
                // Marks the shape as a text box so the TextBoxInfo2 content is shown inside it.
                // NoAutoFit keeps the shape at its computed size, and the outline width of 12700
                // EMU is one point.
                TextBox = true,
            },
            new DocumentFormat.OpenXml.Office2010.Word.DrawingShape.ShapeProperties(
                new DocumentFormat.OpenXml.Drawing.Transform2D(
                    new DocumentFormat.OpenXml.Drawing.Offset { X = n.X, Y = n.Y },
                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = n.Cx, Cy = n.Cy }),
                new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                    new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                { Preset = shapeType },
                new DocumentFormat.OpenXml.Drawing.SolidFill(
                    new DocumentFormat.OpenXml.Drawing.RgbColorModelHex { Val = NodeFill }),
                new DocumentFormat.OpenXml.Drawing.Outline(
                    new DocumentFormat.OpenXml.Drawing.SolidFill(
                        new DocumentFormat.OpenXml.Drawing.RgbColorModelHex { Val = outlineColor }))
                { Width = 12700 }),
            new DocumentFormat.OpenXml.Office2010.Word.DrawingShape.TextBoxInfo2(
                new TextBoxContent(para)),
            txBody);
    }
}
