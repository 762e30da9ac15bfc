/*
 * Round-trips the board document file and the classroom snapshot. Each test points XDG_DATA_HOME
 * at its own temporary folder and restores it afterwards. Equality is judged by comparing the JSON
 * of the objects.
 */
using System.IO;
using System.Text.Json;
using CalmeFen.Ink;

namespace CalmeFen.Tests.Ink;

/// <summary>
/// The saved forms of a board: the .xsboard document and the classroom snapshot. They run on the
/// data types alone (strokes as points), since Stroke itself needs the desktop graphics stack.
/// </summary>
[Collection(LocalAppDataCollection.Name)]
public class BoardDocumentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("calmefen-ink-").FullName;
    /// <summary>
    /// The old value may be null; setting null back removes the variable again.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>
    /// This is set in the constructor, so it takes effect before any store call.
    /// </summary>
    public BoardDocumentTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The sample covers a stroke point with and without pressure, a shape group id, text and image
    /// items, a page holding only a background image, and a board-in-board with an empty page. Text
    /// and image ids are new on each call, so results are compared with the same instance, not a
    /// second sample.
    /// </summary>
    private static DocumentDto SampleDocument() => new()
    {
        Pages =
        [
            new PageDto
            {
                Strokes =
                [
                    new StrokeDto
                    {
                        Points = [new StrokePointDto { X = 1, Y = 2, P = 0.4f }, new StrokePointDto { X = 3, Y = 4 }],
                        ColorArgb = 0xFF112233, Width = 3, Height = 3, SignatureClientId = "phone-1",
                        ShapeGroupId = Guid.Parse("0e5b3c7a-1111-4a2b-9c3d-222233334444")
                    }
                ],
                CanvasWidthDip = 1920,
                CanvasHeightDip = 1080,
                Texts = [new PageTextDto { Id = Guid.NewGuid(), Text = "x²", CenterX = 50, FontSize = 28, FontBold = true, ColorArgb = 0xFFFF0000 }],
                Images = [new PageImageDto { Id = Guid.NewGuid(), PngBase64 = "iVBORw0KGgo=", Width = 64, Height = 32, AngleDegrees = 15, IsAboveInk = true }]
            },
            new PageDto { BackgroundImagePngBase64 = "iVBORw0KGgo=" }
        ],
        BoardInBoard = new BoardInBoardDto
        {
            CurrentPageIndex = 1,
            CanvasWidthDip = 640,
            Pages = [[], [new StrokeDto { Points = [new StrokePointDto { X = 9, Y = 9 }] }]]
        }
    };

    /// <summary>
    /// Serializing both sides gives a deep comparison without equality members on the DTOs. An
    /// object-typed argument is serialized by its runtime type.
    /// </summary>
    private static string Json(object o) => JsonSerializer.Serialize(o);

    [Fact]
    public void ABoardDocumentIsWrittenAndReadBackWhole()
    {
        var path = Path.Combine(_dir, "lesson" + BoardDocumentFormats.PrimaryExtension);
        var doc = SampleDocument();

        XsboardStrokeSerializer.WriteDocument(path, doc);
        var back = XsboardStrokeSerializer.ReadDocument(path);

        Assert.Equal(Json(doc), Json(back));
        // After writing, no file with a .tmp suffix is left next to the target.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void AFileThatIsNotABoardDocumentIsRefused()
    {
        var path = Path.Combine(_dir, "broken.xsboard");
        // JSON null is refused with InvalidDataException, while cut-off JSON surfaces as
        // JsonException from the parser.
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => XsboardStrokeSerializer.ReadDocument(path));
        File.WriteAllText(path, "{\"Pages\": [");
        Assert.Throws<JsonException>(() => XsboardStrokeSerializer.ReadDocument(path));
    }

    [Fact]
    public void TheClassroomSnapshotIsSavedAndRestored()
    {
        var snapshot = new ClassroomSessionSnapshotStore.SnapshotDto { CurrentIndex = 1, Document = SampleDocument() };

        ClassroomSessionSnapshotStore.Save(snapshot);
        Assert.True(ClassroomSessionSnapshotStore.FileExists());
        var back = ClassroomSessionSnapshotStore.TryLoad();

        Assert.Equal(Json(snapshot), Json(back!));
        Assert.True(ClassroomSessionSnapshotStore.HasContent());
        // Once the file is deleted, TryLoad returns null rather than throwing.
        ClassroomSessionSnapshotStore.Delete();
        Assert.False(ClassroomSessionSnapshotStore.FileExists());
        Assert.Null(ClassroomSessionSnapshotStore.TryLoad());
    }

    [Fact]
    public void ACorruptSnapshotLoadsAsNothing()
    {
        ClassroomSessionSnapshotStore.Save(new ClassroomSessionSnapshotStore.SnapshotDto { Document = SampleDocument() });
        // The store's file is classroom-session.json under the redirected data folder.
        var path = AppLocalDataPaths.Combine("classroom-session.json");
        Assert.True(File.Exists(path));
        // Unlike ReadDocument, a damaged snapshot does not throw: TryLoad gives null and
        // HasContent false.
        File.WriteAllText(path, "{\"Document\": {\"Pages\": [{\"Strokes\": 7");

        Assert.Null(ClassroomSessionSnapshotStore.TryLoad());
        Assert.False(ClassroomSessionSnapshotStore.HasContent());
    }

    [Fact]
    public void ASnapshotCountsOnlyPagesOrInsetInkThatHoldSomething()
    {
        static ClassroomSessionSnapshotStore.SnapshotDto With(DocumentDto d) => new() { Document = d };

        Assert.False(ClassroomSessionSnapshotStore.SnapshotHasContent(With(new DocumentDto { Pages = [] })));
        // A page without strokes and an inset stroke without points still count as empty.
        Assert.False(ClassroomSessionSnapshotStore.SnapshotHasContent(With(new DocumentDto
        {
            Pages = [new PageDto { Strokes = [] }],
            BoardInBoard = new BoardInBoardDto { Pages = [[new StrokeDto { Points = [] }]] }
        })));
        // A single inset stroke point is enough, even with no pages.
        Assert.True(ClassroomSessionSnapshotStore.SnapshotHasContent(With(new DocumentDto
        {
            Pages = [],
            BoardInBoard = new BoardInBoardDto { Pages = [[new StrokeDto { Points = [new StrokePointDto()] }]] }
        })));
        // A text item alone counts as content.
        Assert.True(ClassroomSessionSnapshotStore.SnapshotHasContent(With(new DocumentDto
        {
            Pages = [new PageDto { Texts = [new PageTextDto()] }]
        })));
    }
}

/// <summary>
/// Tests that point LocalApplicationData (XDG_DATA_HOME) at a temporary folder; they run alone,
/// since the variable is process-wide.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class LocalAppDataCollection
{
    /// <summary>
    /// Both the CollectionDefinition here and the Collection attribute on BoardDocumentTests use
    /// this name. If they differ, the tests no longer run alone.
    /// </summary>
    public const string Name = "LocalAppData";
}
