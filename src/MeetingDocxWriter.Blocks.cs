/*
 * Builds a Word document from meeting transcript pages. Write emits a title, then for each page a
 * heading, the page's parsed JSON blocks (or its plain lines when no blocks parse), any leftover
 * sketches, and the signatures. After parsing into TranscriptBlock objects, AppendBlocks pairs
 * each flow with a branch that starts at one of its nodes. When possible it also pairs a second
 * flow that the branch's single arm leads into, so the whole group is drawn as one diagram. A
 * drawingId counter is passed by ref through every drawing call so ids carry over from one drawing
 * to the next. A sketchUsed counter keeps inline sketch blocks and trailing sketches from taking
 * the same image.
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dw = DocumentFormat.OpenXml.Drawing;
using Wp = DocumentFormat.OpenXml.Wordprocessing;
using Shape = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using System.IO;
using System.Text.Json;

namespace CalmeFen;

internal static partial class MeetingDocxWriter
{
    /// <summary>
    /// Builds a straight arrow connector for one edge. The offset and extents are the edge's
    /// bounding box, and the flip flags restore direction, so an edge running right-to-left or
    /// bottom-to-top still ends at (X2, Y2), where the triangle tail end is drawn.
    /// </summary>
    private static Shape.WordprocessingShape ConnectorShape(DiagEdge e, uint drawingId)
    {
        long x = Math.Min(e.X1, e.X2);
        long y = Math.Min(e.Y1, e.Y2);
        long w = Math.Abs(e.X2 - e.X1);
        long h = Math.Abs(e.Y2 - e.Y1);
        // A purely horizontal or vertical edge has a zero-size side. Each side is widened to at
        // least 12700 EMU (1pt), and the origin is shifted back by half so the line stays centred.
        // For example, a vertical edge at X=100000 gets x=93650 and w=12700.
        const long MinAxis = 12700L;
        if (w < MinAxis)
        {
            x -= MinAxis / 2L;
            w = MinAxis;
        }

        if (h < MinAxis)
        {
            y -= MinAxis / 2L;
            h = MinAxis;
        }

        return new Shape.WordprocessingShape(
            new Shape.NonVisualDrawingProperties { Id = drawingId, Name = "Conn" + drawingId },
            new Shape.NonVisualDrawingShapeProperties(new Dw.ShapeLocks()),
            new Shape.ShapeProperties(
                new Dw.Transform2D(
                    new Dw.Offset { X = x, Y = y },
                    new Dw.Extents { Cx = w, Cy = h })
                {
                    HorizontalFlip = e.X2 < e.X1,
                    VerticalFlip = e.Y2 < e.Y1
                },
                new Dw.PresetGeometry(new Dw.AdjustValueList())
                {
                    Preset = Dw.ShapeTypeValues.StraightConnector1
                },
                new Dw.Outline(
                    new Dw.SolidFill(
                        new Dw.RgbColorModelHex { Val = LineColor }),
                    new Dw.TailEnd
                    {
                        Type = Dw.LineEndValues.Triangle,
                        Width = Dw.LineEndWidthValues.Medium,
                        Length = Dw.LineEndLengthValues.Medium
                    })
                { Width = 19050 }),
            new Shape.TextBodyProperties(new Dw.NoAutoFit())
            {
                Wrap = Dw.TextWrappingValues.None,
                Anchor = Dw.TextAnchoringTypeValues.Center
            });
    }

    /// <summary>
    /// Draws an edge's label as a text box with no outline and an opaque white fill, using the
    /// position and size from LabelBox. Zero insets let the text use the full box.
    /// </summary>
    private static Shape.WordprocessingShape LabelShape(DiagEdge e, uint drawingId)
    {
        LabelBox(e, out long x, out long y, out long cx, out long cy);
        return new Shape.WordprocessingShape(
            new Shape.NonVisualDrawingProperties { Id = drawingId, Name = "Label" + drawingId },
            new Shape.NonVisualDrawingShapeProperties(new Dw.ShapeLocks())
            {
                TextBox = true
            },
            new Shape.ShapeProperties(
                new Dw.Transform2D(
                    new Dw.Offset { X = x, Y = y },
                    new Dw.Extents { Cx = cx, Cy = cy }),
                new Dw.PresetGeometry(new Dw.AdjustValueList())
                {
                    Preset = Dw.ShapeTypeValues.Rectangle
                },
                new Dw.SolidFill(new Dw.RgbColorModelHex { Val = "FFFFFF" }),
                new Dw.Outline(new Dw.NoFill()) { Width = 0 }),
            new Shape.TextBoxInfo2(new TextBoxContent(
                CenteredParagraph(e.Label, "10", null))),
            new Shape.TextBodyProperties(new Dw.NoAutoFit())
            {
                Wrap = Dw.TextWrappingValues.Square,
                Anchor = Dw.TextAnchoringTypeValues.Center,
                LeftInset = 0,
                RightInset = 0,
                TopInset = 0,
                BottomInset = 0
            });
    }

    /// <summary>
    /// Computes the label box in EMU from the edge endpoints and the label length alone; the text
    /// is not measured.
    /// </summary>
    private static void LabelBox(DiagEdge e, out long x, out long y, out long cx, out long cy)
    {
        string s = (e.Label ?? string.Empty).Trim();
        int n = Math.Max(1, s.Length);
        // Allows about 210000 EMU per character of the trimmed label, and never less than
        // LabelMinW. An empty label counts as one character. For example, "Yes" gives 630000
        // unless LabelMinW is larger.
        cx = Math.Max(LabelMinW, n * 21L * 10000L);
        const long ch = 274320L; // 21.6pt * 12700
        cy = ch;
        // An edge whose horizontal span is at most 40000 EMU counts as vertical. Its label goes to
        // the right of the line, vertically centred on the midpoint. For example, an edge from
        // (0,0) to (0,500000) gives x=91440 and y=250000-137160=112840.
        bool vert = Math.Abs(e.X2 - e.X1) <= 40000L;
        if (vert)
        {
            x = Math.Max(e.X1, e.X2) + 91440L; // 7.2pt 右侧留白
            y = (e.Y1 + e.Y2) / 2 - cy / 2;
            return;
        }

        // A non-vertical edge gets its label centred on the edge's midpoint and raised 68580 EMU
        // above the higher endpoint.
        x = (e.X1 + e.X2) / 2 - cx / 2;
        y = Math.Min(e.Y1, e.Y2) - cy - 68580L;
    }

    internal static void Write(
        string path,
        string documentTitle,
        IReadOnlyList<MeetingTranscriptPage> pages)
    {
        // A bare file name has no directory part, so no folder is created.
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        MainDocumentPart main = doc.AddMainDocumentPart();
        Body body = new();
        // 顶部只放一个标题
        body.AppendChild(TitleParagraph(documentTitle));

        // Shared by every drawing on every page, so shape and picture ids do not restart per page.
        uint drawingId = 1;
        foreach (var page in pages)
        {
            // 没东西就跳过
            if (string.IsNullOrWhiteSpace(page.RawText) && page.Lines.Count == 0
                && page.SignaturePngs.Count == 0 && page.SketchPngs.Count == 0) continue;

            body.AppendChild(HeadingParagraph(page.Heading));

            // Counts the page's sketch images already placed by sketch blocks.
            // AppendRemainingSketches starts after them.
            int sketchUsed = 0;
            // Raw text that is not a usable block array falls back to the page's plain Lines. The
            // block path is used only when at least one block survives parsing.
            if ((!string.IsNullOrWhiteSpace(page.RawText) || page.Lines.Count > 0)
                && TryParseBlocks(page.RawText, out var blocks) && blocks.Count > 0)
            {
                AppendBlocks(main, body, page, blocks, ref drawingId, ref sketchUsed);
            }
            else if (!string.IsNullOrWhiteSpace(page.RawText) || page.Lines.Count > 0)
            {
                AppendPageBody(body, page.Lines);
            }

            AppendRemainingSketches(main, body, page, sketchUsed, ref drawingId);
            AppendSignatures(main, body, page, ref drawingId);
        }

        // The body is built fully in memory and attached here, then saved before the using
        // declaration disposes the package.
        main.Document = new Document(body);
        main.Document.Save();
    }

    /// <summary>
    /// Works in three passes: attach branches to flows, then attach join flows to those pairs, then
    /// render every block not absorbed into another's diagram, in source order.
    /// </summary>
    private static void AppendBlocks(
        MainDocumentPart main,
        Body body,
        MeetingTranscriptPage page,
        IReadOnlyList<TranscriptBlock> blocks,
        ref uint drawingId,
        ref int sketchUsed)
    {
        // Placeholder text shown for a sketch block that has no image left to use.
        string noSketch = Localizer.GetString("meeting.transcript.sketch_placeholder");
        // consumed marks blocks drawn inside another block's diagram. attachedBranch and
        // joinedFlow hold block indices, with -1 meaning none.
        var consumed = new bool[blocks.Count];
        var attachedBranch = new int[blocks.Count];
        var joinedFlow = new int[blocks.Count];
        for (int i = 0; i < blocks.Count; i++)
        {
            attachedBranch[i] = -1;
            joinedFlow[i] = -1;
        }

        // Flows are visited in order, so an earlier flow claims a matching branch first, and a
        // claimed branch is no longer offered to later flows.
        for (int i = 0; i < blocks.Count; i++)
        {
            if (blocks[i].Type != "flow" || consumed[i]) continue;
            int br = FindAttachableBranch(blocks, i, consumed);
            if (br < 0) continue;
            attachedBranch[i] = br;
            consumed[br] = true; // 分支会和 flow 一起画,不单独生成图
        }

        // A flow that has its own attached branch is never taken as another flow's join target.
        var joinBlocked = new bool[blocks.Count];
        for (int i = 0; i < blocks.Count; i++)
            joinBlocked[i] = consumed[i] || attachedBranch[i] >= 0;

        // Only flows that got a branch look for a join flow. A chosen join flow is consumed and
        // blocked at once, so it can join at most one pair.
        for (int i = 0; i < blocks.Count; i++)
        {
            int br = attachedBranch[i];
            if (br < 0 || consumed[i]) continue;
            int join = FindJoinFlow(blocks, i, blocks[br], joinBlocked);
            if (join < 0) continue;
            joinedFlow[i] = join;
            consumed[join] = true;
            joinBlocked[join] = true;
        }

        // Each rendered block is followed by a spacer paragraph, whatever its type.
        for (int i = 0; i < blocks.Count; i++)
        {
            if (consumed[i]) continue;
            var cur = blocks[i];
            TranscriptBlock? attached = attachedBranch[i] >= 0 ? blocks[attachedBranch[i]] : null;
            TranscriptBlock? join = joinedFlow[i] >= 0 ? blocks[joinedFlow[i]] : null;

            switch (cur.Type)
            {
                case "columns":
                    if (cur.Cols.Count > 0)
                        body.AppendChild(MakeColumnsTable(cur.Cols));
                    break;
                case "flow":
                    if (cur.Nodes.Count == 0) break;
                    // The join layout needs both the branch and the joined flow. Otherwise the
                    // flow is laid out with its branch, if any, plus the node texts of every other
                    // flow.
                    if (join is not null && attached is not null)
                        body.AppendChild(DiagramParagraph(LayoutJoin(cur, attached, join), ref drawingId));
                    else
                        body.AppendChild(DiagramParagraph(LayoutFlow(cur, attached, FlowNodeTexts(blocks, cur)), ref drawingId));
                    break;
                case "branch":
                    if (HasBranchContent(cur))
                        body.AppendChild(DiagramParagraph(
                            LayoutBranch(cur, FlowNodeTexts(blocks, null)), ref drawingId));
                    break;
                case "table":
                    if (cur.Rows.Count > 0 && HasAnyCell(cur.Rows))
                        body.AppendChild(MakeTable(cur.Rows));
                    break;
                case "formula":
                    if (!string.IsNullOrWhiteSpace(cur.Text))
                        body.AppendChild(BodyParagraph(cur.Text, cur.Color));
                    break;
                case "sketch":
                    // Sketch blocks take page images in order. Once the images run out, png is
                    // null and the placeholder text is used.
                    byte[]? png = sketchUsed < page.SketchPngs.Count ? page.SketchPngs[sketchUsed++] : null;
                    AppendSketchImage(main, body, png, cur.Text, noSketch, cur.Color, ref drawingId);
                    break;
                default:
                    foreach (string line in cur.Lines)
                        body.AppendChild(BodyParagraph(line, cur.Color));
                    break;
            }

            body.AppendChild(SpacerParagraph());
        }
    }

    private static bool TryParseBlocks(string raw, out List<TranscriptBlock> blocks)
    {
        blocks = new List<TranscriptBlock>();
        if (!MeetingTranscriptJson.TryOpenBlocks(raw, out JsonDocument? doc, out JsonElement arr)
            || doc is null) return false;

        // Disposing the JsonDocument invalidates arr. ParseBlock reads every value it needs into
        // plain strings and lists before that happens.
        using (doc)
        {
            foreach (JsonElement el in arr.EnumerateArray())
            {
                TranscriptBlock? b = ParseBlock(el);
                if (b is not null) blocks.Add(b);
            }
        }

        // An array with no usable blocks counts as failure, which sends Write to the plain-line
        // fallback.
        return blocks.Count > 0;
    }

    /// <summary>
    /// Returns null for non-objects and for blocks with nothing to draw, so callers only ever see
    /// blocks with content.
    /// </summary>
    private static TranscriptBlock? ParseBlock(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;

        // Lower-casing makes "Flow" and "FLOW" match. A missing type gives an empty string, which
        // falls to the default case.
        string type = ReadString(el, "type").ToLowerInvariant();
        var block = new TranscriptBlock { Type = type };
        switch (type)
        {
            case "columns":
                block.Cols = ReadStringMatrix(el, "cols");
                break;
            case "flow":
                block.Vertical = IsVerticalDir(ReadString(el, "dir"));
                ReadFlowNodes(el, block);
                block.Labels = ReadStringList(el, "labels");
                break;
            case "branch":
                block.From = ReadString(el, "from");
                block.Arms = ReadStringList(el, "arms");
                block.Labels = ReadStringList(el, "labels");
                break;
            case "table":
                block.Rows = ReadStringMatrix(el, "rows");
                break;
            case "formula":
                block.Text = ReadString(el, "text");
                block.Color = NormalizeInkColor(ReadString(el, "color"));
                break;
            // The caption is read from label, then caption, then text, taking the first that is
            // not blank.
            case "sketch":
                block.Text = ReadString(el, "label");
                if (string.IsNullOrWhiteSpace(block.Text)) block.Text = ReadString(el, "caption");
                if (string.IsNullOrWhiteSpace(block.Text)) block.Text = ReadString(el, "text");
                block.Color = NormalizeInkColor(ReadString(el, "color"));
                break;
            // Unknown or missing types become text blocks. They read a lines array, or a single
            // text value when lines is empty.
            default:
                block.Type = "text";
                block.Lines = ReadStringList(el, "lines");
                if (block.Lines.Count == 0)
                {
                    string s = ReadString(el, "text");
                    if (!string.IsNullOrWhiteSpace(s)) block.Lines.Add(s);
                }
                block.Color = NormalizeInkColor(ReadString(el, "color"));
                break;
        }

        // A sketch is never dropped even with no caption, so it still takes its image slot in
        // order.
        bool empty = block.Type switch
        {
            "columns" => block.Cols.Count == 0,
            "flow" => block.Nodes.Count == 0,
            "branch" => !HasBranchContent(block),
            "table" => block.Rows.Count == 0,
            "formula" => string.IsNullOrWhiteSpace(block.Text),
            "sketch" => false,
            _ => block.Lines.Count == 0
        };
        return empty ? null : block;
    }

    /// <summary>
    /// Returns the index of an unused branch whose from matches a node of this flow, or -1. It
    /// checks the very next block first, then later blocks, then earlier ones.
    /// </summary>
    private static int FindAttachableBranch(
        IReadOnlyList<TranscriptBlock> blocks, int flowIndex, bool[] used)
    {
        var flow = blocks[flowIndex];
        int n = blocks.Count;

        TranscriptBlock? UnusedAt(int j) => j < n && !used[j] ? blocks[j] : null;

        if (BranchFromNodeOnFlow(flow, UnusedAt(flowIndex + 1))) return flowIndex + 1;

        for (int j = flowIndex + 2; j < n; j++)
        {
            if (!used[j] && BranchFromNodeOnFlow(flow, blocks[j])) return j;
        }

        for (int j = 0; j < flowIndex; j++)
        {
            if (!used[j] && BranchFromNodeOnFlow(flow, blocks[j])) return j;
        }

        return -1;
    }

    /// <summary>
    /// Only a horizontal flow with no leading label can join. The branch must have exactly one
    /// non-blank arm. For example, flow A→B→C with a branch from B to ["D"] joins a later
    /// horizontal flow D→E.
    /// </summary>
    private static int FindJoinFlow(
        IReadOnlyList<TranscriptBlock> blocks, int fromFlowIndex, TranscriptBlock branch, bool[] used)
    {
        var from = blocks[fromFlowIndex];
        if (from.Vertical) return -1;
        if (!string.IsNullOrWhiteSpace(from.LeadingLabel)) return -1;

        string target = FirstNonEmpty(branch.Arms);
        if (target.Length == 0 || CountNonEmpty(branch.Arms) != 1) return -1;

        int n = blocks.Count;
        // Searches forward from the source flow, then from the start. The source flow itself is
        // never checked.
        for (int j = fromFlowIndex + 1; j < n; j++)
        {
            if (!used[j] && IsJoinTargetFlow(blocks[j], target)) return j;
        }

        for (int j = 0; j < fromFlowIndex; j++)
        {
            if (!used[j] && IsJoinTargetFlow(blocks[j], target)) return j;
        }

        return -1;
    }

    private static bool IsJoinTargetFlow(TranscriptBlock block, string target)
    {
        if (block.Type != "flow" || block.Vertical || block.Nodes.Count == 0) return false;
        if (!string.IsNullOrWhiteSpace(block.LeadingLabel)) return false;
        return IndexOfNode(block, target) >= 0;
    }

    /// <summary>
    /// Compares trimmed texts ordinally and returns the first matching node index. A blank target
    /// always gives -1.
    /// </summary>
    private static int IndexOfNode(TranscriptBlock flow, string text)
    {
        string t = (text ?? string.Empty).Trim();
        if (t.Length == 0) return -1;
        for (int i = 0; i < flow.Nodes.Count; i++)
        {
            string n = (flow.Nodes[i] ?? string.Empty).Trim();
            if (string.Equals(n, t, StringComparison.Ordinal)) return i;
        }

        return -1;
    }

    private static string FirstNonEmpty(IReadOnlyList<string>? list)
    {
        if (list is null) return string.Empty;
        foreach (string s in list)
        {
            // Returns the value trimmed, so it matches IndexOfNode's trimmed comparison.
            if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
        }

        return string.Empty;
    }

    private static int CountNonEmpty(IReadOnlyList<string>? list)
    {
        int n = 0;
        if (list is null) return 0;
        foreach (string s in list)
        {
            if (!string.IsNullOrWhiteSpace(s)) n++;
        }

        return n;
    }

    /// <summary>
    /// 分支挂在本流程上:block.from 非空且命中其中一个节点。
    /// </summary>
    private static bool BranchFromNodeOnFlow(TranscriptBlock flow, TranscriptBlock? next)
    {
        // A branch with a blank from never attaches to any flow; AppendBlocks draws it on its own.
        if (next is null || next.Type != "branch" || flow.Nodes.Count == 0) return false;

        string from = (next.From ?? string.Empty).Trim();
        if (from.Length > 0) return IndexOfNode(flow, from) >= 0;

        return false;
    }

    private static bool HasBranchContent(TranscriptBlock block)
    {
        // Any arm entry counts as content, even a blank one, but labels count only when at least
        // one is not blank.
        if (!string.IsNullOrWhiteSpace(block.From) || block.Arms.Count > 0) return true;
        return HasAnyLabel(block.Labels);
    }

    private static bool HasAnyLabel(IReadOnlyList<string>? labels)
    {
        if (labels is null) return false;
        foreach (string s in labels)
        {
            if (!string.IsNullOrWhiteSpace(s)) return true;
        }

        return false;
    }

    /// <summary>把所有流程块(除 except 外)的节点文本集中起来。</summary>
    private static HashSet<string> FlowNodeTexts(
        IReadOnlyList<TranscriptBlock> blocks, TranscriptBlock? except)
    {
        // Trimmed, non-blank node texts from every flow block except the one passed, with
        // duplicates removed by ordinal comparison.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (TranscriptBlock b in blocks)
        {
            if (b.Type != "flow" || ReferenceEquals(b, except)) continue;
            foreach (string n in b.Nodes)
            {
                string t = (n ?? string.Empty).Trim();
                if (t.Length > 0) set.Add(t);
            }
        }

        return set;
    }

    /// <summary>
    /// Any value not in this list, including an empty one, means a horizontal flow.
    /// </summary>
    private static bool IsVerticalDir(string dir)
    {
        string d = dir.Trim().ToLowerInvariant();
        return d is "v" or "vertical" or "vert" or "竖" or "竖向";
    }

    /// <summary>
    /// A missing property, null, object or array gives an empty string. Strings are trimmed, and
    /// numbers and booleans become their text form.
    /// </summary>
    private static string ReadString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out JsonElement p)) return string.Empty;
        return p.ValueKind == JsonValueKind.String
            ? (p.GetString() ?? string.Empty).Trim()
            : p.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                ? p.ToString()
                : string.Empty;
    }
}
