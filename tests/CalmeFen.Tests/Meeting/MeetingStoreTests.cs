/*
 * Exercises the JSON stores in the app's local data folder. The constructor points that folder at
 * a fresh temporary directory through XDG_DATA_HOME, and Dispose restores it. The session snapshot
 * store saves pages of strokes, reads them back and reports whether any stroke exists; a missing
 * or truncated file reads as nothing saved. The setup store normalizes a hand-written file on read
 * and writes changes to boards, addresses and the edge rail position back into that same file.
 */
using System.IO;
using System.Text.Json;
using CalmeFen.Ink;

namespace CalmeFen.Tests.Meeting;

/// <summary>The stores live under LocalApplicationData, pointed at a temporary folder for these tests.</summary>
[Collection("LocalAppData")]
public class MeetingStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an empty folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calmefen-meeting-").FullName;
    /// <summary>
    /// The earlier value, possibly null, which Dispose puts back.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>
    /// Environment variables are process-wide. That is why the class joins the LocalAppData
    /// collection, whose tests do not run in parallel.
    /// </summary>
    public MeetingStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void SessionSnapshotIsSavedReadBackAndDeleted()
    {
        var stroke = new StrokeDto
        {
            ColorArgb = 0xFF102030,
            Width = 3,
            Points = new List<StrokePointDto> { new() { X = 10, Y = 20, P = 0.7f }, new() { X = 30, Y = 40 } },
        };
        // The empty page carries a canvas size. The other page carries a projection size and a
        // stroke whose second point never sets P.
        MeetingSessionSnapshotStore.Save(new MeetingSessionSnapshotStore.SnapshotDto
        {
            CurrentIndex = 1,
            Pages = new List<PageDto>
            {
                new() { Strokes = new List<StrokeDto>(), CanvasWidthDip = 1920, CanvasHeightDip = 1080 },
                new() { Strokes = new List<StrokeDto> { stroke }, ProjectionWidthDip = 1280, ProjectionHeightDip = 720 },
            },
        });
        Assert.True(File.Exists(AppLocalDataPaths.Combine("meeting-session.json")));

        var back = MeetingSessionSnapshotStore.TryLoad();
        Assert.NotNull(back);
        Assert.True(MeetingSessionSnapshotStore.HasInk());
        Assert.Equal(1, back!.CurrentIndex);
        Assert.Equal(2, back.Pages!.Count);
        Assert.Equal(1920f, back.Pages[0].CanvasWidthDip);
        Assert.Equal(720f, back.Pages[1].ProjectionHeightDip);
        var s = Assert.Single(back.Pages[1].Strokes!);
        Assert.Equal(0xFF102030u, s.ColorArgb);
        // The point saved without P reads back with a pressure of 0.5.
        Assert.Equal(new[] { (10f, 20f, 0.7f), (30f, 40f, 0.5f) }, s.Points!.Select(p => (p.X, p.Y, p.P)));

        // A snapshot whose pages hold no strokes is no ink to restore.
        MeetingSessionSnapshotStore.Save(new MeetingSessionSnapshotStore.SnapshotDto
        {
            Pages = new List<PageDto> { new() { Strokes = new List<StrokeDto>() }, new() },
        });
        Assert.False(MeetingSessionSnapshotStore.HasInk());

        MeetingSessionSnapshotStore.Delete();
        Assert.Null(MeetingSessionSnapshotStore.TryLoad());
        Assert.False(MeetingSessionSnapshotStore.HasInk());
    }

    [Fact]
    public void DamagedSessionSnapshotReadsAsNone()
    {
        // JSON cut off in the middle of an array. Loading returns null instead of throwing, and
        // HasInk reports false.
        File.WriteAllText(AppLocalDataPaths.Combine("meeting-session.json"), "{\"Pages\":[{\"Strokes\":[");
        Assert.Null(MeetingSessionSnapshotStore.TryLoad());
        Assert.False(MeetingSessionSnapshotStore.HasInk());
    }

    [Fact]
    public void SetupStoreNormalizesWhatItReadsAndWritesChangesBack()
    {
        var path = AppLocalDataPaths.Combine("meeting-setup.json");
        // The file holds an out-of-range EdgeRailY and an oversized preview width. Its board list
        // has a case-duplicate name plus USB and Other. Its addresses include a padded host, a
        // zero port, a board not in the list and a case-duplicate name.
        File.WriteAllText(path, """
            { "EdgeRailY": 1.7, "PagePreviewWidth": 600,
              "WifiBoards": ["Jaltavel-A1", "jaltavel-a1", "USB", "Other"],
              "WifiBoardAddresses": [
                { "Name": "Jaltavel-A1", "Host": " 192.168.1.20 ", "Port": 0 },
                { "Name": "Jaltavel-B2", "Host": "192.168.1.30", "Port": 27015 },
                { "Name": "jaltavel-a1", "Host": "10.0.0.9", "Port": 1 } ] }
            """);

        // 1.7 is clamped down to 1.0.
        Assert.Equal(1.0, MeetingSetupStore.LoadEdgeRailY());
        Assert.Equal(MeetingSetupStore.PagePreviewWidthMax, MeetingSetupStore.LoadPagePreviewWidth());
        // Only the first spelling of a name survives, USB and Other are dropped, and later lookups
        // ignore case.
        Assert.Equal(new[] { "Jaltavel-A1" }, MeetingSetupStore.WifiBoardNames());
        Assert.True(MeetingSetupStore.HasWifiBoard("JALTAVEL-a1"));
        Assert.True(MeetingSetupStore.TryGetBoardAddress("jaltavel-A1", out var host, out var port));
        // The first address entry for the name wins. Its host is trimmed and its zero port reads
        // back as 27015. The later lowercase entry is ignored.
        Assert.Equal(("192.168.1.20", 27015), (host, port));
        // Jaltavel-B2 has an address entry but is not a remembered board, so it has no address.
        Assert.False(MeetingSetupStore.TryGetBoardAddress("Jaltavel-B2", out _, out _));

        // An address is kept only for a remembered board, and never a loopback one.
        MeetingSetupStore.RememberBoardAddress("Jaltavel-B2", "192.168.1.31", 9000);
        Assert.False(MeetingSetupStore.HasWifiBoard("Jaltavel-B2"));
        MeetingSetupStore.RememberBoard("Jaltavel-B2");
        // Once the board is remembered, the same call is kept. The loopback address for
        // Jaltavel-A1 is not stored, so A1 keeps its earlier address.
        MeetingSetupStore.RememberBoardAddress("Jaltavel-B2", "192.168.1.31", 9000);
        MeetingSetupStore.RememberBoardAddress("Jaltavel-A1", "127.0.0.1", 9000);
        // The edge rail layout store writes into the same setup file, as the read below shows.
        MeetingEdgeRailLayoutStore.SaveY(0.25);
        Assert.Equal(0.25, MeetingEdgeRailLayoutStore.LoadY());

        using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
        {
            var root = doc.RootElement;
            Assert.Equal(0.25, root.GetProperty("EdgeRailY").GetDouble());
            // The clamped preview width, 480, is written back, so PagePreviewWidthMax equals 480.
            Assert.Equal(480, root.GetProperty("PagePreviewWidth").GetDouble());
            Assert.Equal(new[] { "Jaltavel-A1", "Jaltavel-B2" },
                root.GetProperty("WifiBoards").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal(new[] { "Jaltavel-A1 192.168.1.20:27015", "Jaltavel-B2 192.168.1.31:9000" },
                root.GetProperty("WifiBoardAddresses").EnumerateArray().Select(e =>
                    $"{e.GetProperty("Name").GetString()} {e.GetProperty("Host").GetString()}:{e.GetProperty("Port").GetInt32()}"));
        }

        // Forgetting a board ignores case and removes its stored address with it.
        MeetingSetupStore.ForgetBoard("jaltavel-a1");
        Assert.Equal(new[] { "Jaltavel-B2" }, MeetingSetupStore.WifiBoardNames());
        Assert.False(MeetingSetupStore.TryGetBoardAddress("Jaltavel-A1", out _, out _));
        Assert.DoesNotContain("Jaltavel-A1", File.ReadAllText(path));
    }
}
