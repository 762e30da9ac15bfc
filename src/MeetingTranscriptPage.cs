using System.Collections.Generic;

namespace CalmeFen;

/// <summary>
/// One meeting page as the .docx writer takes it: its heading, the transcript reply (RawText, read
/// as JSON blocks) with its plain-line fallback, and the page's sketch and signature PNGs.
/// </summary>
internal sealed class MeetingTranscriptPage
{
    public string Heading { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public List<string> Lines { get; set; } = new();
    public List<byte[]> SketchPngs { get; set; } = new();
    public List<byte[]> SignaturePngs { get; set; } = new();
}

/// <summary>
/// One parsed transcript block (text, formula, table, columns, flow, branch or sketch). Nodes,
/// Shapes, Colors and NodeRuns run in parallel for a flow.
/// </summary>
internal sealed class TranscriptBlock
{
    public string Type { get; set; } = "text";
    public string Text { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public List<string> Lines { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
    public List<List<string>> Cols { get; set; } = new();
    public bool Vertical { get; set; }
    public string LeadingLabel { get; set; } = string.Empty;
    public List<string> Nodes { get; set; } = new();
    public List<string> Shapes { get; set; } = new();
    public List<string> Colors { get; set; } = new();
    public List<List<InkRun>> NodeRuns { get; set; } = new();
    public List<string> Labels { get; set; } = new();
    public string From { get; set; } = string.Empty;
    public List<string> Arms { get; set; } = new();
}

/// <summary>A diagram laid out in EMU: placed node shapes and the arrows between them.</summary>
internal sealed class DiagLayout
{
    public List<PlacedNode> Nodes { get; } = new();
    public List<DiagEdge> Edges { get; } = new();
    public long Width { get; set; }
    public long Height { get; set; }
}

/// <summary>An arrow from (X1,Y1) to (X2,Y2), in EMU, with an optional label.</summary>
internal sealed class DiagEdge
{
    public long X1 { get; set; }
    public long Y1 { get; set; }
    public long X2 { get; set; }
    public long Y2 { get; set; }
    public string Label { get; set; } = string.Empty;
}

/// <summary>A node shape placed at X,Y with size Cx by Cy, in EMU.</summary>
internal sealed class PlacedNode
{
    public string Text { get; set; } = string.Empty;
    public string Shape { get; set; } = "rect";
    public string Color { get; set; } = string.Empty;
    public List<InkRun> Runs { get; set; } = new();
    public long X { get; set; }
    public long Y { get; set; }
    public long Cx { get; set; }
    public long Cy { get; set; }
    public long Right => X + Cx;
    public long Bottom => Y + Cy;
    public long CxCenter => X + Cx / 2;
    public long CyCenter => Y + Cy / 2;
}
