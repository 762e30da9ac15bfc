/*
 * Turns flow-chart JSON into Word tables. ReadFlowNodes first fills a TranscriptBlock's parallel
 * Nodes, Shapes, Colors and NodeRuns lists, and the layout methods then index those lists by the
 * same position. Horizontal layouts put node i at column 2*i, shifted by one when there is a
 * leading arrow, with labelled arrow cells between nodes. That fixed spacing lets branch rows and
 * join rows place a cell under a chosen node. Branch arms are drawn as a nested grid of down
 * arrows and boxed arm names, and names found in a caller-supplied skip set are left blank.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml.Wordprocessing;

namespace CalmeFen;

internal static partial class MeetingDocxWriter
{
    /// <summary>
    /// Strings are trimmed, and null entries become "" so later items keep their index. Objects
    /// contribute their string "text" member. Any other element is dropped, which shifts later
    /// items down. A missing or non-array property gives an empty list.
    /// </summary>
    private static List<string> ReadStringList(JsonElement el, string name)
    {
        var list=new List<string>();
        if(!el.TryGetProperty(name,out var a) || a.ValueKind!=JsonValueKind.Array) return list;
        foreach(var x in a.EnumerateArray()){
            if(x.ValueKind==JsonValueKind.String) list.Add((x.GetString()??"").Trim());
            else if(x.ValueKind==JsonValueKind.Null) list.Add("");
            else if(x.ValueKind==JsonValueKind.Object && x.TryGetProperty("text",out var t) && t.ValueKind==JsonValueKind.String) list.Add((t.GetString()??"").Trim());
        }
        return list;
    }

    /// <summary>
    /// An array row keeps one cell per element, with non-string cells as "". A bare string row
    /// becomes a one-cell row. Rows that yield no cells, such as empty arrays, numbers or objects,
    /// are dropped, so row positions can differ from the JSON.
    /// </summary>
    private static List<List<string>> ReadStringMatrix(JsonElement el, string name)
    {
        var rows=new List<List<string>>();
        if(!el.TryGetProperty(name,out var a) || a.ValueKind!=JsonValueKind.Array) return rows;
        foreach(var row in a.EnumerateArray()){
            var cells=new List<string>();
            if(row.ValueKind==JsonValueKind.Array){
                foreach(var c in row.EnumerateArray()) cells.Add(c.ValueKind==JsonValueKind.String?(c.GetString()??"").Trim():"");
            } else if(row.ValueKind==JsonValueKind.String){
                cells.Add((row.GetString()??"").Trim());
            }
            if(cells.Count>0) rows.Add(cells);
        }
        return rows;
    }

    /// <summary>
    /// Each accepted node adds exactly one entry to every one of the four lists, which keeps index
    /// i aligned across them; numeric or boolean nodes are skipped entirely. The defaults are
    /// "rect", no colour and no runs, and only the object form can set shape and colour inline.
    /// </summary>
    private static void ReadFlowNodes(JsonElement el, TranscriptBlock block)
    {
        block.Nodes=new List<string>();
        block.Shapes=new List<string>();
        block.Colors=new List<string>();
        block.NodeRuns=new List<List<InkRun>>();
        if(!el.TryGetProperty("nodes",out var nodes) || nodes.ValueKind!=JsonValueKind.Array) return;
        foreach(var n in nodes.EnumerateArray()){
            if(n.ValueKind==JsonValueKind.String){
                block.Nodes.Add((n.GetString()??"").Trim());
                block.Shapes.Add("rect");
                block.Colors.Add("");
                block.NodeRuns.Add(new List<InkRun>());
            } else if(n.ValueKind==JsonValueKind.Null){
                block.Nodes.Add("");
                block.Shapes.Add("rect");
                block.Colors.Add("");
                block.NodeRuns.Add(new List<InkRun>());
            } else if(n.ValueKind==JsonValueKind.Array){
                // An array node is a sequence of ink runs, and their joined text becomes the node
                // text.
                var runs=ReadInkRunList(n);
                var text=JoinRunText(runs);
                block.Nodes.Add(text);
                block.Shapes.Add("rect");
                block.Colors.Add("");
                block.NodeRuns.Add(CompleteNodeRuns(text,runs));
            } else if(n.ValueKind==JsonValueKind.Object){
                var runs=ReadInkRuns(n);
                var text=ReadString(n,"text");
                // Explicit text wins, and runs supply the text only when it is blank.
                // CompleteNodeRuns then pads the runs to cover the rest of the explicit text.
                if(string.IsNullOrWhiteSpace(text) && runs.Count>0) text=JoinRunText(runs);
                block.Nodes.Add(text);
                block.Shapes.Add(NormalizeShape(ReadString(n,"shape")));
                block.Colors.Add(NormalizeInkColor(ReadString(n,"color")));
                block.NodeRuns.Add(CompleteNodeRuns(text,runs));
            }
        }
        // Top-level "shapes" and "colors" arrays override inline values by position after all
        // nodes are read. Blank shapes and invalid colours leave the existing entry alone, and
        // entries beyond the node count are ignored.
        var shapes=ReadStringList(el,"shapes");
        for(int i=0;i<shapes.Count && i<block.Shapes.Count;i++) if(!string.IsNullOrWhiteSpace(shapes[i])) block.Shapes[i]=NormalizeShape(shapes[i]);
        var colors=ReadStringList(el,"colors");
        for(int i=0;i<colors.Count && i<block.Nodes.Count;i++){
            var c=NormalizeInkColor(colors[i]);
            if(c.Length>0) block.Colors[i]=c;
        }
        ApplyFlowLevelRuns(el,block);
    }

    /// <summary>
    /// A node that already has runs, from its own definition or from an earlier entry here, is left
    /// unchanged, so the first matching entry wins. Out-of-range or unreadable indexes are skipped.
    /// A blank node text is replaced by the joined run text.
    /// </summary>
    private static void ApplyFlowLevelRuns(JsonElement el, TranscriptBlock block)
    {
        if(!el.TryGetProperty("runs",out var arr) || arr.ValueKind!=JsonValueKind.Array) return;
        foreach(var item in arr.EnumerateArray()){
            if(item.ValueKind!=JsonValueKind.Object) continue;
            var idx=ReadRunIndex(item);
            if(idx<0 || idx>=block.NodeRuns.Count || block.NodeRuns[idx].Count>0) continue;
            var runs=ReadInkRuns(item);
            if(runs.Count==0) continue;
            // Padding uses the node text as it was before the replacement below, so a blank node
            // keeps its runs exactly as given.
            block.NodeRuns[idx]=CompleteNodeRuns(block.Nodes[idx],runs);
            if(string.IsNullOrWhiteSpace(block.Nodes[idx])) block.Nodes[idx]=JoinRunText(runs);
        }
    }

    /// <summary>
    /// Takes the first of "index", "i" and "node" that holds an integer or an integer string; a
    /// name that is present but unparseable falls through to the next one. Example:
    /// {"i":"x","node":2} gives 2. The result -1 fails the callers' range check.
    /// </summary>
    private static int ReadRunIndex(JsonElement el)
    {
        foreach(var name in new[]{"index","i","node"}){
            if(!el.TryGetProperty(name,out var v)) continue;
            if(v.ValueKind==JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
            if(v.ValueKind==JsonValueKind.String && int.TryParse(v.GetString(),out var s)) return s;
        }
        return -1;
    }

    /// <summary>
    /// "runs" takes precedence over "parts"; when neither is an array the result is empty.
    /// </summary>
    private static List<InkRun> ReadInkRuns(JsonElement item)
    {
        if(item.TryGetProperty("runs",out var runs) && runs.ValueKind==JsonValueKind.Array) return ReadInkRunList(runs);
        if(item.TryGetProperty("parts",out var parts) && parts.ValueKind==JsonValueKind.Array) return ReadInkRunList(parts);
        return new List<InkRun>();
    }

    private static string JoinRunText(List<InkRun> runs)
    {
        if(runs==null || runs.Count==0) return "";
        var sb=new StringBuilder();
        foreach(var r in runs) sb.Append(r.Text);
        return sb.ToString();
    }

    /// <summary>
    /// Adds uncoloured runs for the text before and after the first place where the joined run text
    /// occurs, so the runs cover the whole node text. Example: text "Start here now" with one run
    /// "here" gives "Start ", "here", " now". Runs come back unchanged when they already match,
    /// when the text is empty, or when the joined text is not found.
    /// </summary>
    private static List<InkRun> CompleteNodeRuns(string text, List<InkRun> runs)
    {
        // Never returns null: a null list becomes a new empty list.
        if(runs==null || runs.Count==0) return runs ?? new List<InkRun>();
        if(string.IsNullOrEmpty(text)) return runs;
        var core=JoinRunText(runs);
        if(core.Length==0 || string.Equals(core,text,StringComparison.Ordinal)) return runs;
        var start=text.IndexOf(core,StringComparison.Ordinal);
        if(start<0) return runs;
        var completed=new List<InkRun>(runs.Count+2);
        if(start>0) completed.Add(new InkRun{Text=text.Substring(0,start)});
        completed.AddRange(runs);
        var end=start+core.Length;
        if(end<text.Length) completed.Add(new InkRun{Text=text.Substring(end)});
        return completed;
    }

    /// <summary>
    /// Strings become uncoloured runs untrimmed, and objects need a non-empty "text" and get a
    /// normalised "color". Empty items and other kinds are skipped, so run positions need not match
    /// the JSON.
    /// </summary>
    private static List<InkRun> ReadInkRunList(JsonElement arr)
    {
        var runs=new List<InkRun>();
        foreach(var r in arr.EnumerateArray()){
            if(r.ValueKind==JsonValueKind.String){
                var s=r.GetString()??"";
                if(s.Length>0) runs.Add(new InkRun{Text=s});
            } else if(r.ValueKind==JsonValueKind.Object){
                var t=ReadString(r,"text");
                if(t.Length==0) continue;
                runs.Add(new InkRun{Text=t,Color=NormalizeInkColor(ReadString(r,"color"))});
            }
        }
        return runs;
    }

    /// <summary>
    /// An out-of-range index or a missing list yields an empty run list instead of throwing;
    /// ShapeAt and ColorAt follow the same pattern.
    /// </summary>
    private static List<InkRun> RunsAt(TranscriptBlock flow, int i)
    {
        if(flow.NodeRuns==null || i<0 || i>=flow.NodeRuns.Count) return new List<InkRun>();
        return flow.NodeRuns[i] ?? new List<InkRun>();
    }

    /// <summary>
    /// The shape is normalised again when read, so raw values stored in Shapes elsewhere still map
    /// to a known shape.
    /// </summary>
    private static string ShapeAt(IReadOnlyList<string> shapes,int i)
    {
        if(shapes==null || i<0 || i>=shapes.Count) return "rect";
        return NormalizeShape(shapes[i]);
    }

    private static string ColorAt(IReadOnlyList<string> colors,int i)
    {
        if(colors==null || i<0 || i>=colors.Count) return "";
        return NormalizeInkColor(colors[i]);
    }

    /// <summary>
    /// Result is six upper-case hex digits, or "" when that cannot be reached. A leading "#" and
    /// then "0x" are removed, an eight-digit value keeps its last six digits, and a three-digit
    /// value has each digit doubled. Examples: "#0f8" gives "00FF88", "0x80FF0000" gives "FF0000",
    /// and "red" gives "".
    /// </summary>
    private static string NormalizeInkColor(string raw)
    {
        if(string.IsNullOrWhiteSpace(raw)) return "";
        var s=raw.Trim();
        if(s.StartsWith("#",StringComparison.Ordinal)) s=s.Substring(1);
        if(s.StartsWith("0x",StringComparison.OrdinalIgnoreCase)) s=s.Substring(2);
        if(s.Length==8) s=s.Substring(s.Length-6);
        if(s.Length==3) s=string.Concat(s[0],s[0],s[1],s[1],s[2],s[2]);
        if(s.Length!=6) return "";
        foreach(var ch in s)
            if(!((ch>='0'&&ch<='9')||(ch>='a'&&ch<='f')||(ch>='A'&&ch<='F')))
                return "";
        return s.ToUpperInvariant();
    }

    /// <summary>
    /// Names are compared case-insensitively after trimming, and synonyms, including some
    /// non-English words and the letter "o", map onto "circle", "triangle" or "diamond". Anything
    /// else, including null or blank, becomes "rect".
    /// </summary>
    private static string NormalizeShape(string raw)
    {
        var s=(raw??"").Trim().ToLowerInvariant();
        if(s=="circle"||s=="oval"||s=="ellipse"||s=="round"||s=="圆形"||s=="o"||s=="圆"||s=="圈")
            return "circle";
        if(s=="triangle"||s=="tri"||s=="delta"||s=="三角"||s=="三角形")
            return "triangle";
        if(s=="diamond"||s=="rhombus"||s=="菱"||s=="菱形")
            return "diamond";
        return "rect";
    }

    private static Table MakeFlowTable(TranscriptBlock block,TranscriptBlock branch,HashSet<string> skipArmNodes,ref uint drawingId)
    {
        return block.Vertical ? MakeVerticalFlow(block,branch,skipArmNodes,ref drawingId) : MakeHorizontalFlow(block,branch,skipArmNodes,ref drawingId);
    }

    /// <summary>
    /// Node cells 2000 wide alternate with arrow cells 700 wide, and Labels[i] goes on the arrow
    /// after node i. A non-blank LeadingLabel adds an arrow column in front. Example: three nodes
    /// with a leading label give 6 columns: arrow, node, arrow, node, arrow, node.
    /// </summary>
    private static Table MakeHorizontalFlow(TranscriptBlock block,TranscriptBlock branch,HashSet<string> skipArmNodes,ref uint drawingId)
    {
        bool lead=!string.IsNullOrWhiteSpace(block.LeadingLabel);
        int cols=Math.Max(1,block.Nodes.Count*2-1)+(lead?1:0);
        var t=NewOpenTable(cols,"2000","700",lead);
        var r=new TableRow();
        if(lead) r.AppendChild(ArrowCell("→",block.LeadingLabel,"700",false));
        for(int i=0;i<block.Nodes.Count;i++){
            r.AppendChild(ShapeCell(block.Nodes[i],ShapeAt(block.Shapes,i),"2000",ref drawingId));
            if(i<block.Nodes.Count-1){
                // Missing labels give unlabelled arrows, and extra labels are ignored.
                var lab=i<block.Labels.Count?block.Labels[i]:"";
                r.AppendChild(ArrowCell("→",lab,"700",false));
            }
        }
        t.AppendChild(r);
        AppendBranchUnderLastNode(t,cols,lead,block.Nodes.Count,"2000","700",branch,skipArmNodes);
        return t;
    }

    /// <summary>
    /// The down arrow sits under the top flow's last node and over the bottom node named by the
    /// branch's first non-empty arm. When no such node is found, it sits over the bottom flow's
    /// last node. Only one of the two flows gets leading empty columns.
    /// </summary>
    private static Table MakeJoinTable(TranscriptBlock top,TranscriptBlock branch,TranscriptBlock bottom,ref uint drawingId)
    {
        int topCol=HNodeCol(top,top.Nodes.Count-1);
        int targetIdx=IndexOfNode(bottom,FirstNonEmpty(branch.Arms));
        if(targetIdx<0) targetIdx=bottom.Nodes.Count-1;
        int targetCol=HNodeCol(bottom,targetIdx);

        // Example: the top flow has two nodes, so its last node is at column 2, and the target is
        // bottom node 3 at column 6. That gives topPad=4, botPad=0, total=max(4+3,0+7)=7, and the
        // arrow goes in column 6.
        int topPad=Math.Max(0,targetCol-topCol);
        int botPad=Math.Max(0,topCol-targetCol);
        int total=Math.Max(topPad+HFlowCols(top),botPad+HFlowCols(bottom));
        int verticalCol=topPad+topCol;

        var t=NewOpenTable(total,"2000","700",false);

        // Top flow
        var tr1=new TableRow();
        AppendHFlowCells(tr1,top,topPad,total,"2000","700",ref drawingId);
        t.AppendChild(tr1);

        // Vertical arrow row
        var tr2=new TableRow();
        // Only the first branch label is shown on the join arrow.
        string branchLabel=branch.Labels.Count>0?branch.Labels[0]:"";
        for(int i=0;i<total;i++){
            // Both pads are even because node columns are, so even columns hold nodes in all three
            // rows and can always take node width.
            string w=(i%2==1)?"700":"2000";
            if(i==verticalCol) tr2.AppendChild(ArrowCell("↓",branchLabel,w,true));
            else tr2.AppendChild(EmptyCell(w));
        }
        t.AppendChild(tr2);

        // Bottom flow
        var tr3=new TableRow();
        AppendHFlowCells(tr3,bottom,botPad,total,"2000","700",ref drawingId);
        t.AppendChild(tr3);
        return t;
    }

    private static int HFlowCols(TranscriptBlock flow)
    {
        return Math.Max(1,flow.Nodes.Count*2-1);
    }

    /// <summary>
    /// Node i sits at column 2*i in a flow without a leading arrow, and negative indexes clamp to
    /// column 0.
    /// </summary>
    private static int HNodeCol(TranscriptBlock flow,int nodeIndex)
    {
        return Math.Max(0,nodeIndex)*2;
    }

    /// <summary>
    /// Emits exactly total cells, with empty ones outside the flow's span starting at pad. Inside
    /// the span, even local offsets are nodes and odd ones are arrows, and the arrow after node k
    /// is labelled Labels[k]. Widths follow the absolute column's parity, so pad must be even for
    /// node cells to get node width.
    /// </summary>
    private static void AppendHFlowCells(TableRow tr,TranscriptBlock flow,int pad,int total,string nodeW,string arrowW,ref uint drawingId)
    {
        int hcols=HFlowCols(flow);
        for(int i=0;i<total;i++){
            int local=i-pad;
            string colW=(i%2==1)?arrowW:nodeW;
            if(local<0 || local>=hcols){
                tr.AppendChild(EmptyCell(colW));
                continue;
            }
            if(local%2==0){
                int n=local/2;
                tr.AppendChild(ShapeCell(flow.Nodes[n],ShapeAt(flow.Shapes,n),nodeW,ref drawingId));
            } else {
                int connector=local/2;
                string lab=connector<flow.Labels.Count?flow.Labels[connector]:"";
                tr.AppendChild(ArrowCell("→",lab,arrowW,false));
            }
        }
    }

    /// <summary>
    /// Everything is stacked in a single 2400-wide column: an optional leading arrow row, then node
    /// rows alternating with labelled down-arrow rows, and finally the nested branch arms table.
    /// </summary>
    private static Table MakeVerticalFlow(TranscriptBlock block,TranscriptBlock branch,HashSet<string> skipArmNodes,ref uint drawingId)
    {
        var t=NewGridTable(1,"2400");
        bool lead=!string.IsNullOrWhiteSpace(block.LeadingLabel);
        if(lead){
            var r0=new TableRow(); r0.AppendChild(ArrowCell("↓",block.LeadingLabel,"2400",true)); t.AppendChild(r0);
        }
        for(int i=0;i<block.Nodes.Count;i++){
            var r=new TableRow(); r.AppendChild(ShapeCell(block.Nodes[i],ShapeAt(block.Shapes,i),"2400",ref drawingId)); t.AppendChild(r);
            if(i<block.Nodes.Count-1){
                var lab=i<block.Labels.Count?block.Labels[i]:"";
                var ra=new TableRow(); ra.AppendChild(ArrowCell("↓",lab,"2400",true)); t.AppendChild(ra);
            }
        }
        if(ShouldDrawBranchArms(branch)){
            var rb=new TableRow();
            rb.AppendChild(WrapTableCell(MakeBranchArmsTable(branch.Arms,branch.Labels,skipArmNodes),"2400"));
            t.AppendChild(rb);
        }
        return t;
    }

    /// <summary>
    /// The last node's column is (nodeCount-1)*2, plus one when there is a leading arrow; with a
    /// leading label and three nodes that is column 5. Every other cell in the new row is empty.
    /// </summary>
    private static void AppendBranchUnderLastNode(Table table,int cols,bool lead,int nodeCount,string nodeW,string arrowW,TranscriptBlock branch,HashSet<string> skipArmNodes)
    {
        if(!ShouldDrawBranchArms(branch) || nodeCount<1) return;
        int nodeCol=(lead?1:0)+(nodeCount-1)*2;
        var branchCell=WrapTableCell(MakeBranchArmsTable(branch.Arms,branch.Labels,skipArmNodes),nodeW);
        var row=new TableRow();
        for(int c=0;c<cols;c++){
            if(c==nodeCol){
                row.AppendChild(branchCell);
            } else {
                // A leading arrow shifts nodes to odd columns, which puts arrows on even ones, and
                // a one-column table has no arrow column.
                bool isArrowCol=lead?(c%2==0):(cols>1 && c%2==1);
                row.AppendChild(EmptyCell(isArrowCol?arrowW:nodeW));
            }
        }
        table.AppendChild(row);
    }

    private static bool ShouldDrawBranchArms(TranscriptBlock branch)
    {
        if(branch==null) return false;
        return branch.Arms.Count>0 || HasAnyLabel(branch.Labels);
    }

    /// <summary>
    /// Adds a header row above the arm rows, holding "from" in a boxed cell that spans all arm
    /// columns; a blank source is shown as a single space.
    /// </summary>
    private static Table MakeBranchTable(string from,IReadOnlyList<string> arms,IReadOnlyList<string> labels,HashSet<string> skipArmNodes)
    {
        int arrowCount=Math.Max(1,Math.Max(arms.Count,labels.Count));
        var t=NewGridTable(arrowCount,"1400");
        var tr=new TableRow();
        var cell=BoxedCell(string.IsNullOrWhiteSpace(from)?" ":from,"1400");
        if(arrowCount>1){
            var tcp=cell.GetFirstChild<TableCellProperties>();
            // The span is added only when BoxedCell supplies cell properties.
            if(tcp!=null) tcp.AppendChild(new GridSpan{Val=arrowCount});
        }
        tr.AppendChild(cell);
        t.AppendChild(tr);
        AppendBranchArmRows(t,arms,labels,"1400",skipArmNodes);
        return t;
    }

    private static Table MakeBranchArmsTable(IReadOnlyList<string> arms,IReadOnlyList<string> labels,HashSet<string> skipArmNodes)
    {
        int arrowCount=Math.Max(1,Math.Max(arms.Count,labels.Count));
        var t=NewGridTable(arrowCount,"1400");
        AppendBranchArmRows(t,arms,labels,"1400",skipArmNodes);
        return t;
    }

    /// <summary>
    /// A row of down arrows, one per column with Labels[i], comes first. A row of boxed arm names
    /// follows only if some arm is non-blank and not in skipArmNodes, with empty cells for blank or
    /// skipped arms. Nothing is added when arms is empty and HasAnyLabel finds no label.
    /// </summary>
    private static void AppendBranchArmRows(Table table,IReadOnlyList<string> arms,IReadOnlyList<string> labels,string width,HashSet<string> skipArmNodes)
    {
        // Uses the same formula as the callers' grid column counts, so each row fills the grid.
        int armCount=Math.Max(1,Math.Max(arms.Count,labels.Count));
        if(arms.Count==0 && !HasAnyLabel(labels)) return;
        var labelRow=new TableRow();
        for(int i=0;i<armCount;i++){
            string lab=i<labels.Count?labels[i]:"";
            labelRow.AppendChild(ArrowCell("↓",lab,width,true));
        }
        table.AppendChild(labelRow);
        bool anyArm=false;
        for(int i=0;i<armCount;i++){
            var a=i<arms.Count?arms[i]:"";
            if(SkipDuplicateArm(skipArmNodes,a)) continue;
            if(i<arms.Count && !string.IsNullOrWhiteSpace(arms[i])){ anyArm=true; break; }
        }
        if(!anyArm) return;
        var armRow=new TableRow();
        for(int i=0;i<armCount;i++){
            string a=i<arms.Count?arms[i]:"";
            if(string.IsNullOrWhiteSpace(a) || SkipDuplicateArm(skipArmNodes,a)){
                armRow.AppendChild(EmptyCell(width));
                continue;
            }
            armRow.AppendChild(BoxedCell(a,width));
        }
        table.AppendChild(armRow);
    }

    /// <summary>
    /// Trims the arm name and looks it up with the set's own comparer; blank names and a null set
    /// never match.
    /// </summary>
    private static bool SkipDuplicateArm(HashSet<string> skipArmNodes,string arm)
    {
        var key=(arm??"").Trim();
        return key.Length>0 && skipArmNodes!=null && skipArmNodes.Contains(key);
    }
}
