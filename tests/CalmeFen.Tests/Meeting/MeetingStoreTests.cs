using System.IO;
using CalmeFen.Ink;

namespace CalmeFen.Tests.Meeting;

/// <summary>Points the program's local data folder (LocalApplicationData) at a temporary folder on Linux.</summary>
internal static class MeetingDataHome
{
    private static readonly Lazy<string> Home = new(() =>
    {
        if (OperatingSystem.IsLinux())
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",
                Path.Combine(Path.GetTempPath(), "calmefen-meeting-" + Guid.NewGuid().ToString("N")));
        return AppLocalDataPaths.GetRootDirectory();
    });

    public static string Ensure() => Home.Value;
}

[CollectionDefinition("MeetingData")]
public class MeetingDataCollection { }

[Collection("MeetingData")]
public class MeetingStoreTests
{
    [Fact]
    public void SessionSnapshotIsSavedReadBackAndDeleted()
    {
        var home = MeetingDataHome.Ensure();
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
        Assert.True(File.Exists(Path.Combine(home, "meeting-session.json")));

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
        var home = MeetingDataHome.Ensure();
        File.WriteAllText(Path.Combine(home, "meeting-session.json"), "{\"Pages\":[{\"Strokes\":[");
        Assert.Null(MeetingSessionSnapshotStore.TryLoad());
        Assert.False(MeetingSessionSnapshotStore.HasInk());
        MeetingSessionSnapshotStore.Delete();
    }
}
