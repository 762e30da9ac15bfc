using System.IO;
using CalmeFen.Ink;

namespace CalmeFen.Tests.Meeting;

/// <summary>The stores live under LocalApplicationData, pointed at a temporary folder for these tests.</summary>
[Collection("LocalAppData")]
public class MeetingStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calmefen-meeting-").FullName;
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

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
        File.WriteAllText(AppLocalDataPaths.Combine("meeting-session.json"), "{\"Pages\":[{\"Strokes\":[");
        Assert.Null(MeetingSessionSnapshotStore.TryLoad());
        Assert.False(MeetingSessionSnapshotStore.HasInk());
    }
}
