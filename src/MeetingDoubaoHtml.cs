/*
 * Pulls the HTML out of a model reply between the last usable [[start]]/[[end]] pair and turns it
 * into one JSON body per page, shaped as {"blocks":[...]} with text, formula, flow, branch, table
 * and sketch blocks. A small tag scanner walks the HTML and keeps a stack of frames for the
 * recognised tags. Text between tags goes into the innermost frame, or into a loose buffer that
 * becomes a text block. Closing a frame either hands its data to an enclosing frame (node to flow,
 * cell to row, arm to branch) or emits a block on the current page. Flows that carry edges are
 * rebuilt as a graph and split into linear chains plus one branch block per extra fork arm.
 * Malformed input never throws here; it just yields fewer or no blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalmeFen;

/// <summary>
/// 豆包回复里只认定界分隔内的 HTML，转为每页的块模型 JSON。
/// 解析失败就当没有块。
/// </summary>
internal static class MeetingDoubaoHtml
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The reply must wrap the HTML between these two markers. TrySlice takes the pair that ends
    /// last and still yields non-empty content.
    /// </summary>
    private const string OpenMark = "[[start]]";
    private const string CloseMark = "[[end]]";

    /// <summary>定界分隔内是否已有闭合且含标签的 HTML</summary>
    internal static bool HasClosedHtml(string text)
    {
        // Needs a non-empty slice with at least one '<' after fence stripping and entity decoding,
        // so plain prose between the markers does not count.
        return TrySlice(text, out var html) && html.Contains('<', StringComparison.Ordinal);
    }

    /// <summary>定界分隔内的 HTML 切片</summary>
    internal static bool TryMarkedInner(string text, out string inner)
    {
        // The slice may contain no tags at all; callers that need markup should use HasClosedHtml
        // instead.
        return TrySlice(text, out inner);
    }

    /// <summary>
    /// 当前是否已有「完整且异于基线文本」的 HTML。
    /// </summary>
    internal static bool HasNewClosedHtml(string baseline, string text)
    {
        // A slice counts only if it holds markup; otherwise the reply has nothing new to offer.
        if (!TrySlice(text, out var html) || html.IndexOf('<') < 0)
        {
            return false;
        }

        // A baseline with no usable slice means any tagged slice in the current text is new.
        if (!TrySlice(baseline, out var baseHtml))
        {
            return true;
        }

        // Ordinal comparison of the two slices, taken after each has been normalised by TrySlice,
        // so differences in line endings or code fences alone do not count as new.
        return !string.Equals(html, baseHtml, StringComparison.Ordinal);
    }

    internal static bool TryToPageBodies(string reply, int pageCount, out List<string> bodies)
    {
        bodies = new List<string>();
        // Zero or negative page counts still produce one body, so a single-page result always has
        // a slot.
        if (pageCount < 1)
        {
            pageCount = 1;
        }

        if (!TrySlice(reply, out var html))
        {
            return false;
        }

        // bodies always has exactly pageCount entries here, and pages that got no blocks are empty
        // strings.
        if (!TryParsePages(html, pageCount, out bodies))
        {
            return false;
        }

        // Succeeds only when at least one page body was filled; a reply whose tags produced no
        // blocks reports failure.
        foreach (var body in bodies)
        {
            if (body.Length > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works backwards from the end: it finds the last end marker, then the nearest start marker
    /// before it. If the content between them is empty after cleanup, it retries with the pair
    /// before that start. Example: "[[start]]```html\n&lt;p&gt;a&lt;/p&gt;\n```[[end]]" keeps only
    /// "&lt;p&gt;a&lt;/p&gt;" once the fence lines are dropped.
    /// </summary>
    private static bool TrySlice(string text, out string html)
    {
        html = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Line endings are unified first so both the fence filter and the output see only '\n'.
        var text2 = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var searchEnd = text2.Length;
        while (searchEnd > 0)
        {
            // Limiting the search to searchEnd - 1 keeps each retry before the start marker of the
            // pair that just failed.
            var closeAt = text2.LastIndexOf(CloseMark, searchEnd - 1, StringComparison.Ordinal);
            if (closeAt < 0)
            {
                return false;
            }

            // A close marker with no start marker before it ends the search; the reply is treated
            // as having no HTML.
            var openAt = text2.LastIndexOf(OpenMark, closeAt, StringComparison.Ordinal);
            if (openAt < 0)
            {
                return false;
            }

            var raw = text2.Substring(openAt + OpenMark.Length, closeAt - openAt - OpenMark.Length);
            var kept = new List<string>();
            // Any line whose trimmed form starts with ``` is a code fence and is dropped,
            // including fence lines with a language tag.
            foreach (var line in raw.Split('\n', StringSplitOptions.None))
            {
                if (!line.Trim().StartsWith("```", StringComparison.Ordinal))
                {
                    kept.Add(line);
                }
            }

            html = string.Join("\n", kept).Trim();
            // Decodes only when no '<' exists but an escaped one does, and at most twice:
            // "&amp;lt;p&amp;gt;" becomes "&lt;p&gt;" and then "<p>". HTML that already contains
            // '<' is not decoded here.
            if (html.IndexOf('<') < 0 &&
                (html.Contains("&lt;", StringComparison.OrdinalIgnoreCase) ||
                 html.Contains("&amp;lt;", StringComparison.OrdinalIgnoreCase)))
            {
                html = WebUtility.HtmlDecode(html);
                if (html.IndexOf('<') < 0 && html.Contains("&lt;", StringComparison.OrdinalIgnoreCase))
                {
                    html = WebUtility.HtmlDecode(html);
                }
            }

            // Empty content makes the loop move to an earlier pair instead of failing at once.
            if (html.Length > 0)
            {
                return true;
            }

            // Setting searchEnd to openAt makes the next close-marker search start before this
            // start marker.
            searchEnd = openAt;
        }

        return false;
    }

    /// <summary>
    /// Single pass over the HTML. Text is routed to the innermost frame or to the loose buffer.
    /// Each recognised opening tag pushes a Frame, and closing tags pop frames through CloseTop.
    /// Article tags only switch the current page. At the end every frame still open is closed, so
    /// unclosed tags still emit their blocks. Pages are then mapped onto pageCount slots by their
    /// number.
    /// </summary>
    private static bool TryParsePages(string html, int pageCount, out List<string> bodies)
    {
        var pages = new List<PageAcc>();
        PageAcc? current = null;
        var stack = new List<Frame>();
        var loose = new StringBuilder();

        // Lazily creates a page for content that appears before any article tag. Once any page is
        // current it stays current until an article tag switches it.
        PageAcc EnsurePage()
        {
            if (current is not null)
            {
                return current;
            }

            current = new PageAcc { Number = pages.Count + 1 };
            pages.Add(current);
            return current;
        }

        // Pops the innermost frame and routes its data by kind. Find searches only the frames that
        // remain, so each handler sees the nearest enclosing flow, arm, row, table or branch.
        // Frames with no such ancestor are dropped by the Attach methods.
        void CloseTop()
        {
            if (stack.Count == 0)
            {
                return;
            }

            var f = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            switch (f.Kind)
            {
                case Kind.P:
                    EmitP(EnsurePage(), f);
                    break;
                case Kind.Node:
                    // A node is recorded both in its flow and, when nested in an arm, in that arm,
                    // so ArmTarget can fall back to it.
                    AttachNode(Find(stack, Kind.Flow), f);
                    NoteNestedNode(Find(stack, Kind.Arm), f);
                    break;
                case Kind.Arrow:
                {
                    var arm = Find(stack, Kind.Arm);
                    // arm 外的 arrow 为顺序连线；arm 内须已有 node 才算顺序连线
                    var sequential = arm is null || arm.NodeTexts.Count > 0;
                    AttachArrow(Find(stack, Kind.Flow), f, sequential);
                    break;
                }
                case Kind.Cell:
                    // Cells outside any tr go straight to the table's Cells, which EmitTable uses
                    // as a single row only when no tr rows exist.
                    AttachCell(Find(stack, Kind.Tr) ?? Find(stack, Kind.Table), f);
                    break;
                case Kind.Tr:
                    AttachRow(Find(stack, Kind.Table), f);
                    break;
                case Kind.Table:
                    EmitTable(EnsurePage(), f);
                    break;
                case Kind.Flow:
                    EmitFlow(EnsurePage(), f);
                    break;
                case Kind.Arm:
                    AttachArm(Find(stack, Kind.Branch), f);
                    break;
                case Kind.Branch:
                    // A branch inside a flow with a from attribute becomes graph edges; otherwise
                    // it is emitted on its own as a branch block.
                    if (!FoldBranch(Find(stack, Kind.Flow), f))
                    {
                        EmitBranch(EnsurePage(), f);
                    }

                    break;
                case Kind.Figure:
                    EmitFigure(EnsurePage(), f);
                    break;
            }
        }

        // Turns buffered loose text into a text block. Called before each recognised opening tag,
        // so loose text keeps its order relative to the blocks that follow.
        void Flush()
        {
            var text = loose.ToString().Trim();
            loose.Clear();
            if (text.Length > 0)
            {
                EnsurePage().AddText(Decode(text));
            }
        }

        var i = 0;
        while (i < html.Length)
        {
            // Plain text up to the next '<' is routed as a single run.
            if (html[i] != '<')
            {
                var next = html.IndexOf('<', i);
                if (next < 0)
                {
                    next = html.Length;
                }

                AppendText(stack, loose, html.Substring(i, next - i));
                i = next;
                continue;
            }

            // Comments are skipped to the next "-->", and an unterminated comment swallows the
            // rest of the input.
            if (i + 3 < html.Length && html[i + 1] == '!' && html[i + 2] == '-' && html[i + 3] == '-')
            {
                var close = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                i = close < 0 ? html.Length : close + 3;
                continue;
            }

            // A '<' that does not start a well-formed tag (no name, or no closing '>') is kept as
            // literal text, and scanning resumes on the next character.
            if (!TryReadTag(html, i, out var tag, out var after))
            {
                AppendText(stack, loose, "<");
                i++;
                continue;
            }

            i = after;
            // Checked before the closing flag, so both <br> and </br> add a line break to the
            // current text.
            if (tag.Name.Equals("br", StringComparison.OrdinalIgnoreCase))
            {
                AppendText(stack, loose, "\n");
                continue;
            }

            // A closing tag pops every frame above and including the nearest frame with that name.
            // A closing tag with no open match is ignored.
            if (tag.Closing)
            {
                CloseNamed(stack, CloseTop, tag.Name);
                continue;
            }

            var kind = KindOf(tag.Name);
            // Unknown tags are dropped, but their inner text still flows into the enclosing frame
            // or the loose buffer.
            if (kind == Kind.Skip)
            {
                continue;
            }

            Flush();
            // Articles are never pushed onto the stack, so a closing article tag matches nothing
            // and the page stays current until the next opening article.
            if (kind == Kind.Article)
            {
                OpenArticle(pages, ref current, tag.Attr);
                continue;
            }

            var frame = new Frame
            {
                Name = tag.Name,
                Kind = kind,
                Attr = tag.Attr,
            };
            stack.Add(frame);
            // Self-closing tags are pushed and closed at once, so attribute-only elements such as
            // <node id="a" /> or <figure box="..." /> still emit.
            if (tag.SelfClosing)
            {
                CloseTop();
            }
        }

        // Unclosed frames are closed innermost first, in the same order as explicit closing tags.
        while (stack.Count > 0)
        {
            CloseTop();
        }

        Flush();

        bodies = new List<string>(pageCount);
        for (var j = 0; j < pageCount; j++)
        {
            bodies.Add(string.Empty);
        }

        var any = false;
        foreach (var accPage in pages)
        {
            if (accPage.Blocks.Count == 0)
            {
                continue;
            }

            // Page numbers are 1-based. Example: with pageCount 3, a page numbered 2 lands in
            // bodies[1].
            var index = accPage.Number - 1;
            if (index < 0 || index >= pageCount)
            {
                // An out-of-range number is kept only when it is the sole page; it then goes to
                // slot 0. Example: data-page="5" with pageCount 3 and no other pages still fills
                // bodies[0]. With several pages, such a page is dropped.
                index = pages.Count == 1 ? 0 : -1;
            }

            if (index < 0)
            {
                continue;
            }

            var body = new JsonObject
            {
                ["blocks"] = accPage.Blocks,
            };
            bodies[index] = body.ToJsonString(JsonOpts);
            any = true;
        }

        return any;
    }

    /// <summary>
    /// Takes the page number from data-page, else page, else the next sequential number. An
    /// existing page with the same number is reused, so repeated articles for one page append to
    /// the same block list.
    /// </summary>
    private static void OpenArticle(List<PageAcc> pages, ref PageAcc? current, Dictionary<string, string> attr)
    {
        var num = pages.Count + 1;
        // TryAttrInt rejects values below 1, so data-page="0" falls through to the page attribute
        // and then to the default.
        if (TryAttrInt(attr, "data-page", out var dp) ||
            TryAttrInt(attr, "page", out dp))
        {
            num = dp;
        }

        foreach (var accPage in pages)
        {
            if (accPage.Number == num)
            {
                current = accPage;
                return;
            }
        }

        current = new PageAcc { Number = num };
        pages.Add(current);
    }

    /// <summary>
    /// Used for both p and formula tags. The text is decoded and trimmed, and whitespace-only
    /// paragraphs emit nothing.
    /// </summary>
    private static void EmitP(PageAcc page, Frame frame)
    {
        var text = Decode(frame.Text.ToString()).Trim();
        if (text.Length == 0)
        {
            return;
        }

        var kind = Attr(frame, "data-kind");
        if (kind.Length == 0)
        {
            kind = Attr(frame, "kind");
        }

        // Either the tag name or a kind or data-kind attribute equal to "formula"
        // (case-insensitive) makes a single formula block. Otherwise the text is split into a
        // line-based text block.
        if (frame.Name.Equals("formula", StringComparison.OrdinalIgnoreCase) ||
            kind.Equals("formula", StringComparison.OrdinalIgnoreCase))
        {
            page.Blocks.Add(new JsonObject
            {
                ["type"] = "formula",
                ["text"] = text,
            });
            return;
        }

        page.AddText(text);
    }

    /// <summary>
    /// Appends the node to the flow's parallel lists (NodeTexts, NodeIds, Shapes). It also turns a
    /// pending sequential arrow into an edge from the previous node, and records the arrow text as
    /// the label for the gap before this node.
    /// </summary>
    private static void AttachNode(Frame? flow, Frame node)
    {
        if (flow is null)
        {
            return;
        }

        // 顺序连线：上一个节点与本节点之间记一条边
        if (flow.SeqArrow && flow.NodeTexts.Count > 0)
        {
            // Example: <node>A</node><arrow>yes</arrow><node>B</node> adds the edge (A, B, "yes"),
            // with each end being the id if set or else the text. Identical from/to pairs are not
            // added twice.
            var fromToken = LastNodeToken(flow);
            var toToken = NodeToken(node);
            if (fromToken.Length > 0 && toToken.Length > 0 && !HasEdge(flow, fromToken, toToken))
            {
                flow.Edges.Add((fromToken, toToken, flow.SeqLabel));
            }
        }

        // Pending arrow state is cleared for each node, so an arrow only links the two nodes it
        // sits between.
        flow.SeqArrow = false;
        flow.SeqLabel = string.Empty;

        // 节点之间的箭头文字，与节点同序记入 Labels
        if (flow.NodeTexts.Count > 0)
        {
            // Labels gets one entry per gap between consecutive nodes, so its count stays
            // NodeTexts.Count - 1; gaps with no arrow get "".
            flow.Labels.Add(flow.ArrowSeen ? flow.ArrowText : string.Empty);
        }

        flow.ArrowSeen = false;
        flow.ArrowText = string.Empty;
        // Node text, id and shape are added together so the three lists stay index-aligned; nodes
        // with no shape get "rect".
        flow.NodeTexts.Add(Decode(node.Text.ToString()).Trim());
        flow.NodeIds.Add(Attr(node, "id").Trim());
        var shape = Attr(node, "shape");
        if (shape.Length == 0)
        {
            shape = Attr(node, "data-shape");
        }

        flow.Shapes.Add(shape.Length == 0 ? "rect" : shape);
    }

    /// <summary>
    /// Arrows with both from and to become explicit edges, and can be forward or back edges. Arrows
    /// without them only mark a pending connection that the next node resolves in AttachNode.
    /// </summary>
    private static void AttachArrow(Frame? flow, Frame arrow, bool sequential)
    {
        if (flow is null)
        {
            return;
        }

        var from = Attr(arrow, "from").Trim();
        var to = Attr(arrow, "to").Trim();
        var text = Decode(arrow.Text.ToString()).Trim();
        // An arrow with only one of from or to is treated like a bare arrow.
        if (from.Length > 0 && to.Length > 0)
        {
            // 依赖边（前向或反馈回边）：from/to 指向图中 id 或节点文本
            if (!HasEdge(flow, from, to))
            {
                flow.Edges.Add((from, to, text));
            }
            return;
        }

        // The arrow text is kept for the Labels list even when the arrow does not create an edge.
        flow.ArrowSeen = true;
        flow.ArrowText = text;
        // An arrow that opens an arm before any node in it does not link the node outside the arm
        // to the arm's first node.
        if (!sequential)
        {
            return;
        }

        flow.SeqArrow = true;
        flow.SeqLabel = text;
    }

    /// <summary>
    /// The id wins over the text, matching how FindGraphNode resolves edge ends.
    /// </summary>
    private static string NodeToken(Frame node)
    {
        var id = Attr(node, "id").Trim();
        return id.Length > 0 ? id : Decode(node.Text.ToString()).Trim();
    }

    /// <summary>
    /// Mirrors NodeToken for the most recent node, using the stored id or text at the same index.
    /// </summary>
    private static string LastNodeToken(Frame flow)
    {
        var index = flow.NodeTexts.Count - 1;
        if (index < 0)
        {
            return string.Empty;
        }

        return index < flow.NodeIds.Count && flow.NodeIds[index].Length > 0
            ? flow.NodeIds[index]
            : flow.NodeTexts[index];
    }

    /// <summary>
    /// Nodes with no edges, or edges that resolve to no nodes, fall back to one flow block in
    /// document order. Otherwise TryEmitGraph splits the graph.
    /// </summary>
    private static void EmitFlow(PageAcc page, Frame flow)
    {
        if (flow.NodeTexts.Count == 0)
        {
            return;
        }

        // 有依赖边：按图拆成流程块与分支块
        if (flow.Edges.Count > 0 && TryEmitGraph(page, flow))
        {
            return;
        }

        // The fallback block uses the Labels collected between nodes, padded with "" so there are
        // always node count minus one labels.
        var nodes = new JsonArray();
        for (var i = 0; i < flow.NodeTexts.Count; i++)
        {
            nodes.Add(new JsonObject
            {
                ["text"] = flow.NodeTexts[i],
                ["shape"] = i < flow.Shapes.Count ? flow.Shapes[i] : "rect",
            });
        }

        var labels = new JsonArray();
        for (var i = 0; i < Math.Max(0, flow.NodeTexts.Count - 1); i++)
        {
            labels.Add(i < flow.Labels.Count ? flow.Labels[i] : string.Empty);
        }

        var dir = Attr(flow, "dir");
        if (dir.Length == 0)
        {
            dir = Attr(flow, "data-dir");
        }

        page.Blocks.Add(new JsonObject
        {
            ["type"] = "flow",
            ["dir"] = dir,
            ["nodes"] = nodes,
            ["labels"] = labels,
        });
    }

    /// <summary>arm 内的 node 同时记入该 arm（保文档序）</summary>
    private static void NoteNestedNode(Frame? arm, Frame node)
    {
        if (arm is null)
        {
            return;
        }

        // Only id and text are kept for arms; shape is not needed to pick an arm target.
        arm.NodeIds.Add(Attr(node, "id").Trim());
        arm.NodeTexts.Add(Decode(node.Text.ToString()).Trim());
    }

    /// <summary>arm 的去向：内文优先；否则 arm 上的 to 或内层 node 文本/id</summary>
    private static string ArmTarget(Frame arm)
    {
        var text = Decode(arm.Text.ToString()).Trim();
        if (text.Length > 0)
        {
            return text;
        }

        var to = Decode(Attr(arm, "to")).Trim();
        if (to.Length > 0)
        {
            return to;
        }

        // Falls back to the first nested node with an id, then the first with text, so an arm
        // holding only nodes still names a target.
        for (var i = 0; i < arm.NodeIds.Count; i++)
        {
            if (arm.NodeIds[i].Length > 0)
            {
                return arm.NodeIds[i];
            }
        }

        for (var i = 0; i < arm.NodeTexts.Count; i++)
        {
            if (arm.NodeTexts[i].Length > 0)
            {
                return arm.NodeTexts[i];
            }
        }

        return string.Empty;
    }

    /// <summary>flow 内带 from 的 branch 并入依赖图，不单独输出分支块</summary>
    private static bool FoldBranch(Frame? flow, Frame branch)
    {
        if (flow is null)
        {
            return false;
        }

        // A branch without from cannot be joined to the graph, so it is emitted on its own as a
        // standalone block.
        var from = Attr(branch, "from").Trim();
        if (from.Length == 0)
        {
            return false;
        }

        var added = false;
        for (var i = 0; i < branch.Arms.Count; i++)
        {
            var to = branch.Arms[i].Trim();
            if (to.Length == 0)
            {
                continue;
            }

            var label = i < branch.ArmLabels.Count ? branch.ArmLabels[i] : string.Empty;
            if (!HasEdge(flow, from, to))
            {
                flow.Edges.Add((from, to, label));
            }

            // Reports success when any non-blank arm exists, even if every edge was a duplicate,
            // so the branch is not also emitted as a block.
            added = true;
        }

        return added;
    }

    /// <summary>
    /// Linear scan with ordinal comparison; it prevents duplicate token pairs within one flow.
    /// </summary>
    private static bool HasEdge(Frame flow, string from, string to)
    {
        foreach (var e in flow.Edges)
        {
            if (string.Equals(e.From, from, StringComparison.Ordinal) &&
                string.Equals(e.To, to, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// One resolved outgoing edge in TryEmitGraph, holding the target node index and the edge
    /// label.
    /// </summary>
    private sealed class OutEdge
    {
        public int To;
        public string Label = string.Empty;
    }

    /// <summary>从图边输出：单链一块；分叉处主干一块，其余各路各带一个分支块与一块流程</summary>
    private static bool TryEmitGraph(PageAcc page, Frame flow)
    {
        // Builds the out-lists and in-degree counts by node index from the string edges.
        var n = flow.NodeTexts.Count;
        var outs = new List<OutEdge>[n];
        var ins = new int[n];
        for (var i = 0; i < n; i++)
        {
            outs[i] = new List<OutEdge>();
        }

        var edgeCount = 0;
        foreach (var e in flow.Edges)
        {
            var from = FindGraphNode(flow, e.From);
            var to = FindGraphNode(flow, e.To);
            // Ends that match no node, self-loops and repeat edges between the same two indexes
            // are skipped, so out-lists hold distinct targets.
            if (from < 0 || to < 0 || from == to || HasOut(outs[from], to))
            {
                continue;
            }

            outs[from].Add(new OutEdge { To = to, Label = e.Text ?? string.Empty });
            ins[to]++;
            edgeCount++;
        }

        // With no resolvable edge, EmitFlow falls back to document order.
        if (edgeCount == 0)
        {
            return false;
        }

        var used = new bool[n];
        // Tried first so that a graph that is one path, even with a back edge, stays a single
        // block.
        if (TryEmitSinglePath(page, flow, outs, ins))
        {
            return true;
        }

        // Forks are handled first in index order; each marks the nodes it emits as used so later
        // passes skip them.
        for (var i = 0; i < n; i++)
        {
            if (used[i] || outs[i].Count < 2)
            {
                continue;
            }

            EmitFork(page, flow, i, outs, ins, used);
        }

        // Chains are then started from remaining nodes with no incoming edge.
        for (var i = 0; i < n; i++)
        {
            if (used[i] || ins[i] != 0)
            {
                continue;
            }

            EmitChain(page, flow, i, outs, ins, used);
        }

        // Whatever is left, such as nodes on a pure cycle, is emitted as chains starting from the
        // lowest unused index.
        for (var i = 0; i < n; i++)
        {
            if (!used[i])
            {
                EmitChain(page, flow, i, outs, ins, used);
            }
        }

        return true;
    }

    /// <summary>全线出度≤1、唯一入度 0 起点：可能汇合，但只产出一块线性流程（避免拆成多块）</summary>
    private static bool TryEmitSinglePath(PageAcc page, Frame flow, List<OutEdge>[] outs, int[] ins)
    {
        // Fails on any node with two or more out edges or when the number of start nodes
        // (in-degree 0) is not exactly one. It then walks from that start and accepts only if the
        // walk visits all n nodes.
        var n = outs.Length;
        var start = 0;
        var starts = 0;
        for (var i = 0; i < n; i++)
        {
            if (outs[i].Count > 1)
            {
                return false;
            }

            if (ins[i] == 0)
            {
                starts++;
                start = i;
            }
        }

        if (starts != 1)
        {
            return false;
        }

        var order = new List<int>();
        var labels = new List<string>();
        var seen = new bool[n];
        // Example: A→B→C with a back edge C→B. The walk visits A, B, C and stops at the already
        // seen B. The C→B label is collected, but AddFlowBlock keeps only the first two labels.
        for (var i = start; i >= 0 && !seen[i]; i = outs[i][0].To)
        {
            seen[i] = true;
            order.Add(i);
            if (outs[i].Count == 0)
            {
                break;
            }

            labels.Add(outs[i][0].Label);
        }

        // A node the walk cannot reach, such as a second node pointing into the path, makes this
        // fail.
        if (order.Count != n)
        {
            return false;
        }

        AddFlowBlock(page, flow, order, labels);
        return true;
    }

    /// <summary>
    /// Emits a main block made of the straight run leading into the fork, the fork itself and one
    /// continuation. Each other out-edge then gets a branch block plus a flow block for its chain.
    /// Example: A→B, B→C "yes", B→D "no", D→E. The main block is [A,B,C]; then a branch {from B,
    /// arms [D], labels ["no"]} and a flow [D,E].
    /// </summary>
    private static void EmitFork(PageAcc page, Frame flow, int fork, List<OutEdge>[] outs, int[] ins,
        bool[] used)
    {
        var pre = new List<int>();
        var cur = fork;
        // Walks backwards while the current node has exactly one predecessor. That predecessor
        // must have a single out edge, be unused and not revisit the run or the fork.
        while (true)
        {
            var pred = -1;
            var preds = 0;
            for (var k = 0; k < outs.Length; k++)
            {
                foreach (var oe in outs[k])
                {
                    if (oe.To == cur)
                    {
                        pred = k;
                        preds++;
                    }
                }
            }

            if (preds != 1 || outs[pred].Count != 1 || used[pred] || pre.Contains(pred) || pred == fork)
            {
                break;
            }

            pre.Insert(0, pred);
            cur = pred;
        }

        // 分叉点的一路（优先无出边的终点）接在主干之后并入同一块
        var mergeFirst = -1;
        var forkToLabel = string.Empty;
        foreach (var oe in outs[fork])
        {
            if (outs[oe.To].Count == 0)
            {
                mergeFirst = oe.To;
                forkToLabel = oe.Label;
                break;
            }
        }

        // When no target is a terminal node, the first out-edge in edge order continues the main
        // block.
        if (mergeFirst < 0 && outs[fork].Count > 0)
        {
            mergeFirst = outs[fork][0].To;
            forkToLabel = outs[fork][0].Label;
        }

        // The main block starts as pre plus the fork, with one label per edge taken from the
        // out-lists.
        var precedenceOrder = new List<int>(pre) { fork };
        var precedenceLabels = new List<string>();
        for (var k = 0; k < pre.Count; k++)
        {
            var from = pre[k];
            var to = k + 1 < pre.Count ? pre[k + 1] : fork;
            precedenceLabels.Add(LabelOf(outs, from, to));
        }

        // The continuation follows single out edges. It stops before any node with several
        // incoming edges, any used node or any node already in the block.
        if (mergeFirst >= 0)
        {
            precedenceLabels.Add(forkToLabel);
            for (var cur2 = mergeFirst; cur2 >= 0 && !precedenceOrder.Contains(cur2) && !used[cur2];)
            {
                precedenceOrder.Add(cur2);
                if (outs[cur2].Count != 1)
                {
                    break;
                }

                var next = outs[cur2][0].To;
                if (next < 0 || precedenceOrder.Contains(next) || used[next] || ins[next] != 1)
                {
                    break;
                }

                precedenceLabels.Add(outs[cur2][0].Label);
                cur2 = next;
            }
        }

        AddFlowBlock(page, flow, precedenceOrder, precedenceLabels);
        foreach (var i in precedenceOrder)
        {
            used[i] = true;
        }

        // Nodes already used, including the continuation just emitted, get no branch block, so an
        // edge back into earlier output is not shown as a branch.
        foreach (var oe in outs[fork])
        {
            if (oe.To == mergeFirst || used[oe.To])
            {
                continue;
            }

            var branch = new List<int>();
            var labels = new List<string>();
            for (var walk = oe.To; walk >= 0 && !used[walk] && !branch.Contains(walk);)
            {
                branch.Add(walk);
                if (outs[walk].Count != 1)
                {
                    break;
                }

                var next = outs[walk][0].To;
                if (next < 0 || used[next] || branch.Contains(next) || ins[next] != 1)
                {
                    break;
                }

                labels.Add(outs[walk][0].Label);
                walk = next;
            }

            if (branch.Count == 0)
            {
                continue;
            }

            // The branch block names the fork and the first node of the arm by their text. That
            // first node also heads the flow block that follows.
            page.Blocks.Add(BranchBlock(flow.NodeTexts[fork], flow.NodeTexts[branch[0]], oe.Label));
            AddFlowBlock(page, flow, branch, labels);
            foreach (var i in branch)
            {
                used[i] = true;
            }
        }
    }

    /// <summary>
    /// Emits one flow block from start, following single out edges. It stops before merge points
    /// (in-degree other than 1), used nodes and repeats, so each node appears in exactly one chain
    /// block.
    /// </summary>
    private static void EmitChain(PageAcc page, Frame flow, int start, List<OutEdge>[] outs, int[] ins,
        bool[] used)
    {
        if (start < 0 || used[start])
        {
            return;
        }

        var order = new List<int>();
        var labels = new List<string>();
        for (var i = start; i >= 0 && !used[i] && !order.Contains(i);)
        {
            order.Add(i);
            if (outs[i].Count != 1)
            {
                break;
            }

            var next = outs[i][0].To;
            if (next < 0 || used[next] || order.Contains(next) || ins[next] != 1)
            {
                break;
            }

            labels.Add(outs[i][0].Label);
            i = next;
        }

        AddFlowBlock(page, flow, order, labels);
        foreach (var i in order)
        {
            used[i] = true;
        }
    }

    /// <summary>
    /// Builds a flow block from node indexes. Labels beyond indexes.Count - 1 are dropped and
    /// missing ones become "". The direction comes from the flow's dir or data-dir attribute.
    /// </summary>
    private static void AddFlowBlock(PageAcc page, Frame flow, List<int> indexes, List<string> labels)
    {
        if (indexes.Count == 0)
        {
            return;
        }

        var nodes = new JsonArray();
        foreach (var idx in indexes)
        {
            nodes.Add(new JsonObject
            {
                ["text"] = flow.NodeTexts[idx],
                ["shape"] = idx < flow.Shapes.Count ? flow.Shapes[idx] : "rect",
            });
        }

        var jl = new JsonArray();
        for (var i = 0; i < Math.Max(0, indexes.Count - 1); i++)
        {
            jl.Add(i < labels.Count ? labels[i] : string.Empty);
        }

        var dir = Attr(flow, "dir");
        if (dir.Length == 0)
        {
            dir = Attr(flow, "data-dir");
        }

        page.Blocks.Add(new JsonObject
        {
            ["type"] = "flow",
            ["dir"] = dir,
            ["nodes"] = nodes,
            ["labels"] = jl,
        });
    }

    /// <summary>
    /// Branch block for one fork arm, with a single arm and label.
    /// </summary>
    private static JsonObject BranchBlock(string from, string arm, string label)
    {
        return new JsonObject
        {
            ["type"] = "branch",
            ["from"] = from,
            ["arms"] = new JsonArray { arm },
            ["labels"] = new JsonArray { label ?? string.Empty },
        };
    }

    /// <summary>
    /// Matches trimmed tokens against ids first, over all nodes, then against node texts. When two
    /// nodes share a text, the first one in document order wins.
    /// </summary>
    private static int FindGraphNode(Frame flow, string token)
    {
        var key = (token ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return -1;
        }

        for (var i = 0; i < flow.NodeIds.Count && i < flow.NodeTexts.Count; i++)
        {
            if (string.Equals(flow.NodeIds[i], key, StringComparison.Ordinal))
            {
                return i;
            }
        }

        for (var i = 0; i < flow.NodeTexts.Count; i++)
        {
            if (string.Equals(flow.NodeTexts[i], key, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A branch whose arms all resolved to blank targets produces no block.
    /// </summary>
    private static bool HasArmText(Frame branch)
    {
        foreach (var to in branch.Arms)
        {
            if (!string.IsNullOrWhiteSpace(to))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasOut(List<OutEdge> outs, int to)
    {
        foreach (var o in outs)
        {
            if (o.To == to)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the label of the edge from one node to another, or "" if no such edge exists.
    /// </summary>
    private static string LabelOf(List<OutEdge>[] outs, int from, int to)
    {
        foreach (var o in outs[from])
        {
            if (o.To == to)
            {
                return o.Label;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Cell text is decoded and trimmed; empty cells are still kept so columns stay aligned.
    /// </summary>
    private static void AttachCell(Frame? row, Frame cell)
    {
        if (row is null)
        {
            return;
        }

        row.Cells.Add(Decode(cell.Text.ToString()).Trim());
    }

    /// <summary>
    /// Rows without cells are dropped. The row's own Cells list is stored, not copied.
    /// </summary>
    private static void AttachRow(Frame? table, Frame row)
    {
        if (table is null || row.Cells.Count == 0)
        {
            return;
        }

        table.Rows.Add(row.Cells);
    }

    private static void EmitTable(PageAcc page, Frame table)
    {
        // Covers tables written with cells but no tr tags; those cells become one row.
        if (table.Rows.Count == 0 && table.Cells.Count > 0)
        {
            table.Rows.Add(table.Cells);
        }

        if (table.Rows.Count == 0)
        {
            return;
        }

        var rows = new JsonArray();
        foreach (var cells in table.Rows)
        {
            var arr = new JsonArray();
            foreach (var c in cells)
            {
                arr.Add(c);
            }

            rows.Add(arr);
        }

        page.Blocks.Add(new JsonObject
        {
            ["type"] = "table",
            ["rows"] = rows,
        });
    }

    /// <summary>
    /// Arm target and label are appended together so Arms and ArmLabels stay index-aligned.
    /// </summary>
    private static void AttachArm(Frame? branch, Frame arm)
    {
        if (branch is null)
        {
            return;
        }

        branch.Arms.Add(ArmTarget(arm));
        var label = Attr(arm, "label");
        branch.ArmLabels.Add(label.Length == 0 ? string.Empty : Decode(label).Trim());
    }

    /// <summary>
    /// Outputs all arms, blank ones included, as long as at least one arm has text.
    /// </summary>
    private static void EmitBranch(PageAcc page, Frame branch)
    {
        if (!HasArmText(branch))
        {
            return;
        }

        var arms = new JsonArray();
        var labels = new JsonArray();
        for (var i = 0; i < branch.Arms.Count; i++)
        {
            arms.Add(branch.Arms[i]);
            labels.Add(i < branch.ArmLabels.Count ? branch.ArmLabels[i] : string.Empty);
        }

        var from = Attr(branch, "from");
        page.Blocks.Add(new JsonObject
        {
            ["type"] = "branch",
            ["from"] = Decode(from).Trim(),
            ["arms"] = arms,
            ["labels"] = labels,
        });
    }

    /// <summary>
    /// Emits a sketch block when a normalised box can be read, from box, data-box or a purely
    /// numeric body. Otherwise it emits the figure text as a text line, or nothing when there is no
    /// text.
    /// </summary>
    private static void EmitFigure(PageAcc page, Frame figure)
    {
        var text = Decode(figure.Text.ToString()).Trim();
        if (text.Length == 0)
        {
            text = Decode(Attr(figure, "label")).Trim();
        }

        // The raw box attribute is not entity-decoded; TryReadNormBox only picks out number runs.
        var boxRaw = Attr(figure, "box");
        if (boxRaw.Length == 0)
        {
            boxRaw = Attr(figure, "data-box");
        }

        var hasBox = TryReadNormBox(boxRaw, out var bx, out var by, out var bw, out var bh);
        // A body with four numbers and no letters is taken as the box, and the text is cleared so
        // the numbers do not double as the label.
        if (!hasBox && TryReadNormBox(text, out bx, out by, out bw, out bh, digitsOnly: true))
        {
            hasBox = true;
            text = string.Empty;
        }

        if (!hasBox)
        {
            if (text.Length == 0)
            {
                return;
            }

            // Box-less figures become text lines marked with the figure prefix, unless the text
            // already starts with it.
            if (!text.StartsWith("图", StringComparison.Ordinal))
            {
                text = "图：" + text;
            }

            page.AddText(text);
            return;
        }

        var arr = new JsonArray
        {
            bx,
            by,
            bw,
            bh,
        };
        page.Blocks.Add(new JsonObject
        {
            ["type"] = "sketch",
            ["box"] = arr,
            ["label"] = text,
        });
    }

    /// <summary>
    /// 归一化框：前四个数依次为 x y w h。
    /// 兼容 [0,1]、百分数 50、千分位 500（仅数字写法）。
    /// </summary>
    private static bool TryReadNormBox(string raw, out double x, out double y, out double w, out double h,
        bool digitsOnly = false)
    {
        // Reads the first four numbers in any separator format as x, y, w and h, and picks a scale
        // from the largest value. It rejects negatives, values above 1000 and boxes whose width or
        // height ends up at or below 0.01.
        x = y = w = h = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // With digitsOnly, any letter (CJK included, per char.IsLetter) disqualifies the text, so
        // a caption with digits in it is not taken as a box.
        if (digitsOnly)
        {
            foreach (var ch in raw)
            {
                if (char.IsLetter(ch))
                {
                    return false;
                }
            }
        }

        var nums = new List<double>(4);
        // Numbers are maximal runs of digits and dots. A run like "1.2.3" fails to parse and adds
        // nothing, and numbers past the fourth are ignored.
        for (var i = 0; i < raw.Length && nums.Count < 4;)
        {
            if (!IsBoxNumberStart(raw, i))
            {
                i++;
                continue;
            }

            var start = i;
            if (raw[i] == '-')
            {
                i++;
            }

            while (i < raw.Length && (char.IsDigit(raw[i]) || raw[i] == '.'))
            {
                i++;
            }

            if (i == start || (raw[start] == '-' && i == start + 1))
            {
                i = Math.Max(i, start + 1);
                continue;
            }

            var slice = raw.Substring(start, i - start);
            if (double.TryParse(slice, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            {
                nums.Add(n);
            }
        }

        if (nums.Count < 4)
        {
            return false;
        }

        var maxV = 0d;
        foreach (var n in nums)
        {
            if (n < 0)
            {
                return false;
            }

            if (n > maxV)
            {
                maxV = n;
            }
        }

        // 只兼容 0~1 / 0~100 / 0~1000 三套刻度
        var scale = 1.0;
        // Values up to 1.05 count as fractions, so a slight overshoot is clamped instead of being
        // read as percent.
        if (maxV > 1.05 && maxV <= 100)
        {
            scale = 100;
        }
        else if (maxV > 100 && maxV <= 1000)
        {
            scale = 1000;
        }
        else if (maxV > 1000)
        {
            return false;
        }

        // Example: "10 20 50 90" has a maximum of 90, so the scale is 100. That gives x 0.1, y
        // 0.2, w 0.5, h 0.9; then y + h exceeds 1, so h becomes 0.8.
        x = Math.Clamp(nums[0] / scale, 0, 1);
        y = Math.Clamp(nums[1] / scale, 0, 1);
        w = nums[2] / scale;
        h = nums[3] / scale;
        // Width and height are cut back so the box never extends past the right or bottom edge.
        if (x + w > 1)
        {
            w = 1 - x;
        }

        if (y + h > 1)
        {
            h = 1 - y;
        }

        return w > 0.01 && h > 0.01;
    }

    /// <summary>
    /// A '-' or '.' only starts a number when a digit follows, so dashes and full stops used as
    /// separators are skipped.
    /// </summary>
    private static bool IsBoxNumberStart(string raw, int i)
    {
        var ch = raw[i];
        if (char.IsDigit(ch))
        {
            return true;
        }

        if (ch == '-' && i + 1 < raw.Length && char.IsDigit(raw[i + 1]))
        {
            return true;
        }

        return ch == '.' && i + 1 < raw.Length && char.IsDigit(raw[i + 1]);
    }

    /// <summary>
    /// Text goes to the innermost frame, whatever its kind, or to the loose buffer when no frame is
    /// open.
    /// </summary>
    private static void AppendText(List<Frame> stack, StringBuilder loose, string text)
    {
        if (text.Length == 0)
        {
            return;
        }

        if (stack.Count == 0 || stack[^1].Kind == Kind.Article)
        {
            loose.Append(text);
            return;
        }

        stack[^1].Text.Append(text);
    }

    /// <summary>
    /// Case-insensitive name match. When the same tag is nested, the innermost frame of that name
    /// is closed, along with everything above it.
    /// </summary>
    private static void CloseNamed(List<Frame> stack, Action closeTop, string name)
    {
        for (var i = stack.Count - 1; i >= 0; i--)
        {
            if (!stack[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            while (stack.Count > i)
            {
                closeTop();
            }

            return;
        }
    }

    /// <summary>
    /// Returns the innermost frame of the kind, or null.
    /// </summary>
    private static Frame? Find(List<Frame> stack, Kind kind)
    {
        for (var i = stack.Count - 1; i >= 0; i--)
        {
            if (stack[i].Kind == kind)
            {
                return stack[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Parses one tag starting at '&lt;' and reports the index after '&gt;'. Attribute values may
    /// be double-quoted, single-quoted, unquoted or absent (empty string). A '&gt;' inside a quoted
    /// value belongs to the value. Returns false when no name follows, or when the input ends
    /// before '&gt;'.
    /// </summary>
    private static bool TryReadTag(string html, int at, out Tag tag, out int after)
    {
        tag = default;
        after = at;
        var i = at + 1;
        if (i >= html.Length)
        {
            return false;
        }

        var closing = false;
        // A closing tag still has its attributes parsed; they are simply unused.
        if (html[i] == '/')
        {
            closing = true;
            i++;
        }

        var nameStart = i;
        while (i < html.Length && IsNameChar(html[i]))
        {
            i++;
        }

        if (i == nameStart)
        {
            return false;
        }

        var name = html.Substring(nameStart, i - nameStart);
        var attr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var selfClosing = false;
        // Any '/' after the name marks the tag as self-closing, and characters that cannot start
        // an attribute name are skipped one at a time.
        while (i < html.Length && html[i] != '>')
        {
            if (char.IsWhiteSpace(html[i]))
            {
                i++;
                continue;
            }

            if (html[i] == '/')
            {
                selfClosing = true;
                i++;
                continue;
            }

            var nameS = i;
            while (i < html.Length && IsNameChar(html[i]))
            {
                i++;
            }

            if (i == nameS)
            {
                i++;
                continue;
            }

            var key = html.Substring(nameS, i - nameS);
            while (i < html.Length && char.IsWhiteSpace(html[i]))
            {
                i++;
            }

            if (i < html.Length && html[i] == '=')
            {
                i++;
                while (i < html.Length && char.IsWhiteSpace(html[i]))
                {
                    i++;
                }

                if (i < html.Length && (html[i] == '"' || html[i] == '\''))
                {
                    var quote = html[i];
                    i++;
                    var valStart = i;
                    while (i < html.Length && html[i] != quote)
                    {
                        i++;
                    }

                    attr[key] = html.Substring(valStart, i - valStart);
                    if (i < html.Length)
                    {
                        i++;
                    }
                }
                else
                {
                    // Unquoted values stop at whitespace, '>' or '/'.
                    var valStart = i;
                    while (i < html.Length && !char.IsWhiteSpace(html[i]) && html[i] != '>' && html[i] != '/')
                    {
                        i++;
                    }

                    attr[key] = html.Substring(valStart, i - valStart);
                }
            }
            else
            {
                // Keys are case-insensitive, and a repeated attribute keeps its last value.
                attr[key] = string.Empty;
            }
        }

        // Running off the end without '>' rejects the tag, and the caller then treats '<' as text.
        if (i >= html.Length || html[i] != '>')
        {
            return false;
        }

        after = i + 1;
        tag = new Tag(name, closing, selfClosing, attr);
        return true;
    }

    private static bool IsNameChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ':';
    }

    /// <summary>
    /// Matching is case-insensitive; p and formula share Kind.P, and td and th share Kind.Cell.
    /// </summary>
    private static Kind KindOf(string name)
    {
        if (name.Equals("article", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Article;
        }

        if (name.Equals("p", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("formula", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.P;
        }

        if (name.Equals("flow", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Flow;
        }

        if (name.Equals("node", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Node;
        }

        if (name.Equals("arrow", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Arrow;
        }

        if (name.Equals("table", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Table;
        }

        if (name.Equals("tr", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Tr;
        }

        if (name.Equals("td", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("th", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Cell;
        }

        if (name.Equals("branch", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Branch;
        }

        if (name.Equals("arm", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Arm;
        }

        if (name.Equals("figure", StringComparison.OrdinalIgnoreCase))
        {
            return Kind.Figure;
        }

        return Kind.Skip;
    }

    private static string Attr(Frame frame, string name)
    {
        return frame.Attr.TryGetValue(name, out var v) ? v : string.Empty;
    }

    /// <summary>
    /// Values below 1 count as failure, so page numbers are always at least 1.
    /// </summary>
    private static bool TryAttrInt(Dictionary<string, string> attr, string name, out int value)
    {
        value = 0;
        if (attr.TryGetValue(name, out var raw) &&
            int.TryParse(raw?.Trim(), out value))
        {
            return value >= 1;
        }

        return false;
    }

    /// <summary>
    /// Null becomes empty before decoding entities.
    /// </summary>
    private static string Decode(string text)
    {
        return WebUtility.HtmlDecode(text ?? string.Empty);
    }

    /// <summary>
    /// One parsed tag: name, closing and self-closing flags, and attributes keyed
    /// case-insensitively.
    /// </summary>
    private readonly struct Tag(
        string name,
        bool closing,
        bool selfClosing,
        Dictionary<string, string> attr)
    {
        public string Name { get; } = name;
        public bool Closing { get; } = closing;
        public bool SelfClosing { get; } = selfClosing;
        public Dictionary<string, string> Attr { get; } = attr;
    }

    /// <summary>
    /// Skip marks unknown tags, which are never pushed; Article switches pages and is never pushed
    /// either.
    /// </summary>
    private enum Kind
    {
        Skip,
        Article,
        P,
        Flow,
        Node,
        Arrow,
        Table,
        Tr,
        Cell,
        Branch,
        Arm,
        Figure,
    }

    /// <summary>
    /// One open element. Only the fields its kind uses get filled: flows use the node, label and
    /// edge lists; arms use NodeIds and NodeTexts; tables and rows use Rows and Cells; branches use
    /// Arms and ArmLabels.
    /// </summary>
    private sealed class Frame
    {
        public Kind Kind;
        public string Name = string.Empty;
        public StringBuilder Text = new();
        public Dictionary<string, string> Attr = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Text of the latest bare arrow since the previous node; it becomes that gap's label.
        /// </summary>
        public string ArrowText = string.Empty;
        public bool ArrowSeen;
        /// <summary>
        /// A pending sequential edge and its label, resolved by the next node.
        /// </summary>
        public string SeqLabel = string.Empty;
        public bool SeqArrow;
        /// <summary>节点显示文本（文档序）</summary>
        public readonly List<string> NodeTexts = [];
        /// <summary>id 与 NodeTexts 同序；未写 id 的为空串</summary>
        public readonly List<string> NodeIds = [];
        /// <summary>
        /// Shape per node, index-aligned with NodeTexts.
        /// </summary>
        public readonly List<string> Shapes = [];
        public readonly List<string> Labels = [];
        /// <summary>边的两端为节点 id 或节点文本；可环</summary>
        public readonly List<(string From, string To, string Text)> Edges = [];
        /// <summary>
        /// Table rows; each entry is a row frame's Cells list.
        /// </summary>
        public readonly List<List<string>> Rows = [];
        public readonly List<string> Cells = [];
        /// <summary>
        /// Arm targets of a branch, index-aligned with ArmLabels.
        /// </summary>
        public readonly List<string> Arms = [];
        public readonly List<string> ArmLabels = [];
    }

    /// <summary>
    /// Blocks collected for one page number, in document order.
    /// </summary>
    private sealed class PageAcc
    {
        public int Number;
        public readonly JsonArray Blocks = [];

        /// <summary>
        /// Splits the text on line breaks and keeps trimmed non-empty lines. Text that is blank on
        /// every line adds no block.
        /// </summary>
        public void AddText(string text)
        {
            var lines = new JsonArray();
            foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal)
                         .Replace('\r', '\n')
                         .Split('\n', StringSplitOptions.None))
            {
                var t = line.Trim();
                if (t.Length > 0)
                {
                    lines.Add(t);
                }
            }

            if (lines.Count == 0)
            {
                return;
            }

            Blocks.Add(new JsonObject
            {
                ["type"] = "text",
                ["lines"] = lines,
            });
        }
    }
}
