/*
 * Writes meeting transcripts to .docx with MeetingDocxWriter.Write and reopens the result with the
 * Open XML SDK to inspect it. A page's RawText may hold a JSON block list, with or without a code
 * fence, made of text, table, flow, branch and sketch blocks. Page 2's unparseable RawText leaves
 * its Lines to be rendered instead, and a page with only a heading is left out. Flows become
 * drawing-canvas shapes. The tests check that every node and branch arm is drawn even when flows
 * join, and that a vertical branch arm does not overlap the node beneath it.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Wps = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;

namespace CalmeFen.Tests.Meeting;

public class MeetingDocxWriterTests : IDisposable
{
    // A 1x1 PNG; the writer reads its size from the IHDR chunk.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Each test instance gets its own uniquely named temp folder, which Dispose deletes with
    /// everything in it. The folder is never created here, so Write has to create missing folders
    /// itself, including the nested out folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calmefen-docx-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void MeetingWithTwoPagesTranscriptAndSignatureOpensWithItsContent()
    {
        // Three pages. The first is a fenced JSON block list plus a sketch image. The second has
        // non-JSON RawText, pipe-table Lines and a signature. The third has a heading only.
        var pages = new List<MeetingTranscriptPage>
        {
            new()
            {
                Heading = "Page 1",
                RawText = "```json\n{\"blocks\":[" +
                          "{\"type\":\"text\",\"lines\":[\"Agenda agreed\"],\"color\":\"#f00\"}," +
                          "{\"type\":\"table\",\"rows\":[[\"Owner\",\"Task\"],[\"Ann\",\"Budget\"]]}," +
                          "{\"type\":\"flow\",\"dir\":\"h\",\"nodes\":[\"Plan\",{\"text\":\"Build\",\"shape\":\"circle\"}],\"labels\":[\"then\"]}," +
                          "{\"type\":\"sketch\",\"box\":[0,0,1,1],\"label\":\"Floor plan\"}]}\n```",
                SketchPngs = { Png },
            },
            new()
            {
                Heading = "Page 2",
                RawText = "not json at all",
                Lines = { "Decisions", "| 1) | Item | Due |", "|---|---|---|", "| | Print | Friday |" },
                SignaturePngs = { Png },
            },
            new() { Heading = "Empty page" },
        };
        var path = Path.Combine(_dir, "out", "meeting.docx");

        MeetingDocxWriter.Write(path, "Weekly meeting", pages);

        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        // Descendants walks the whole body, so this holds paragraphs inside tables and shapes too.
        // The document title comes first.
        var texts = body.Descendants<Paragraph>().Select(p => p.InnerText).ToList();
        Assert.Equal("Weekly meeting", texts[0]);
        Assert.Contains("Page 1", texts);
        Assert.Contains("Page 2", texts);
        Assert.DoesNotContain("Empty page", texts);
        var agenda = body.Descendants<Run>().First(r => r.InnerText == "Agenda agreed");
        // The three-digit #f00 is written as the six uppercase hex digits Word expects for a run
        // color.
        Assert.Equal("FF0000", agenda.RunProperties!.Color!.Val!.Value);

        // Page 1: the table block, the sketch beside its caption; page 2: the pipe table with its
        // row caption peeled into a paragraph above it.
        var tables = body.Elements<Table>().ToList();
        // Elements, not Descendants, so only tables that sit directly in the body are counted.
        Assert.Equal(3, tables.Count);
        Assert.Equal(new[] { "Owner", "Task", "Ann", "Budget" },
            tables[0].Descendants<TableCell>().Select(c => c.InnerText));
        Assert.Contains("Floor plan", tables[1].InnerText);
        // The header row's first cell becomes its own paragraph. The table keeps only the columns
        // after it, so the blank cell beneath it goes too.
        Assert.Contains("1)", texts);
        Assert.Equal(new[] { "Item", "Due", "Print", "Friday" },
            tables[2].Descendants<TableCell>().Select(c => c.InnerText));

        // The flow becomes a drawing canvas of two node shapes, one arrow and its label.
        var shapes = body.Descendants<Wps.WordprocessingShape>().ToList();
        Assert.Equal(4, shapes.Count);
        Assert.Contains(shapes, s => s.InnerText == "Build");
        Assert.Contains(shapes, s => s.InnerText == "then");

        // One sketch and one signature picture, each pointing at its own PNG part.
        var pics = body.Descendants<Pic.Picture>().ToList();
        Assert.Equal(2, pics.Count);
        var parts = doc.MainDocumentPart.ImageParts.ToList();
        Assert.Equal(2, parts.Count);
        foreach (var pic in pics)
        {
            // A picture's blip embed is a relationship id. Resolving it must reach an image part
            // whose bytes equal the PNG that was passed in.
            var part = (ImagePart)doc.MainDocumentPart.GetPartById(pic.BlipFill!.Blip!.Embed!.Value!);
            using var s = part.GetStream();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            Assert.Equal(Png, ms.ToArray());
        }

        var ids = body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties>()
            .Select(d => d.Id!.Value).ToList();
        // Drawing DocProperties ids must not repeat across the document, so the sketch, the
        // signature and the canvas each get their own.
        Assert.Equal(ids.Count, ids.Distinct().Count());
    }

    [Fact]
    public void FlowWithItsOwnBranchKeepsItWhenAnotherFlowsBranchArmNamesOneOfItsNodes()
    {
        // The first flow carries a two-arm branch; the second flow's single arm names the first
        // flow's "Review" node, so the second flow looks for a join target.
        var pages = new List<MeetingTranscriptPage>
        {
            new()
            {
                Heading = "Process",
                RawText = "{\"blocks\":[" +
                          "{\"type\":\"flow\",\"dir\":\"h\",\"nodes\":[\"Start\",\"Review\"]}," +
                          "{\"type\":\"branch\",\"from\":\"Review\",\"arms\":[\"Approve\",\"Reject\"]}," +
                          "{\"type\":\"flow\",\"dir\":\"h\",\"nodes\":[\"Draft\",\"Send\"]}," +
                          "{\"type\":\"branch\",\"from\":\"Send\",\"arms\":[\"Review\"]}]}",
            },
        };
        // Written straight into the test folder, which Write has to create.
        var path = Path.Combine(_dir, "join.docx");

        MeetingDocxWriter.Write(path, "Flows", pages);

        using var doc = WordprocessingDocument.Open(path, false);
        var shapes = doc.MainDocumentPart!.Document!.Body!.Descendants<Wps.WordprocessingShape>()
            .Select(s => s.InnerText).ToList();
        // If joining the second flow's arm into Review replaced the first flow's own branch,
        // Approve or Reject would be missing here.
        foreach (var node in new[] { "Start", "Review", "Draft", "Send", "Approve", "Reject" })
            Assert.Contains(node, shapes);
    }

    [Fact]
    public void VerticalFlowBranchFromAMiddleNodeDoesNotCoverTheNodesBelow()
    {
        var pages = new List<MeetingTranscriptPage>
        {
            new()
            {
                Heading = "Steps",
                RawText = "{\"blocks\":[" +
                          "{\"type\":\"flow\",\"dir\":\"v\",\"nodes\":[\"Plan\",\"Check\",\"Ship\"]}," +
                          "{\"type\":\"branch\",\"from\":\"Check\",\"arms\":[\"Redo\"]}]}",
            },
        };
        var path = Path.Combine(_dir, "vertical.docx");

        MeetingDocxWriter.Write(path, "Flows", pages);

        using var doc = WordprocessingDocument.Open(path, false);
        // Takes the offset and extent of the Redo arm and the Ship node and turns them into left,
        // top, right and bottom edges in EMUs.
        var boxes = doc.MainDocumentPart!.Document!.Body!.Descendants<Wps.WordprocessingShape>()
            .Where(s => s.InnerText is "Redo" or "Ship")
            .ToDictionary(s => s.InnerText, s =>
            {
                var xf = s.Descendants<DocumentFormat.OpenXml.Drawing.Transform2D>().Single();
                return (X: xf.Offset!.X!.Value, Y: xf.Offset.Y!.Value, R: xf.Offset.X.Value + xf.Extents!.Cx!.Value,
                    B: xf.Offset.Y.Value + xf.Extents.Cy!.Value);
            });
        var arm = boxes["Redo"];
        var below = boxes["Ship"];
        // Two boxes are apart when one lies wholly to the left of, right of, above or below the
        // other. Boxes that only share an edge still count as apart.
        bool apart = arm.R <= below.X || below.R <= arm.X || arm.B <= below.Y || below.B <= arm.Y;
        Assert.True(apart);
    }
}
