/*
 * Tests how AI answer models are chosen and stored. Keys are normalised and mapped to built-in
 * site URLs and toolbar labels. User-added sites live in a JSON store, and these tests write
 * entries, read them back, update them and remove them. Other tests feed the store bad entries,
 * unreadable files and files that must not be overwritten. The store file sits under the settings
 * home that ShellHome moves, so it is deleted before and after each test.
 */
using System.IO;
using CalmeFen.AiAnswer;

namespace CalmeFen.Tests.Tools;

public class AiAnswerModelOptionsTests
{
    [Fact]
    public void BuiltInKeysNormaliseAndMapToTheirSites()
    {
        // A blank key becomes Doubao, the default. Built-in names are matched without regard to
        // case, while other keys are only trimmed.
        Assert.Equal(AiAnswerModelOptions.Doubao, AiAnswerModelOptions.NormalizeKey("  "));
        Assert.Equal(AiAnswerModelOptions.ChatGpt, AiAnswerModelOptions.NormalizeKey("ChatGPT"));
        Assert.Equal("MyCustomId", AiAnswerModelOptions.NormalizeKey(" MyCustomId "));

        Assert.True(AiAnswerModelOptions.IsBuiltInKey("DOUBAO_APP"));
        // A 32-character hex id, like the ids of custom entries, is not a built-in key.
        Assert.False(AiAnswerModelOptions.IsBuiltInKey("0123456789abcdef0123456789abcdef"));
        Assert.True(AiAnswerModelOptions.IsDoubaoAppKey("Doubao_App"));
        Assert.False(AiAnswerModelOptions.IsDoubaoAppKey(AiAnswerModelOptions.Doubao));

        Assert.Equal(AiAnswerModelOptions.ChatGptWebUrl, AiAnswerModelOptions.GetUrl("chatgpt"));
        // A key with no built-in site falls back to the Doubao web URL. A null key also maps to
        // the Doubao label.
        Assert.Equal(AiAnswerModelOptions.DoubaoWebUrl, AiAnswerModelOptions.GetUrl("custom"));
        Assert.Equal("toolbar.ai_model_doubao_app", AiAnswerModelOptions.GetToolbarModelLocalizationKey("doubao_app"));
        Assert.Equal("toolbar.ai_model_doubao", AiAnswerModelOptions.GetToolbarModelLocalizationKey(null));
    }
}

/// <summary>The store lives in the settings home, which the shell tests point at a temporary folder.</summary>
[Collection("Shell")]
public class AiCustomModelStoreTests : IDisposable
{
    private readonly CalmeFen.Tests.Shell.ShellHome _home = new();
    private readonly string _file;

    public AiCustomModelStoreTests()
    {
        _file = AppLocalDataPaths.Combine("ai-models.json");
        File.Delete(_file);
    }

    public void Dispose()
    {
        File.Delete(_file);
        _home.Dispose();
    }

    [Fact]
    public void EntriesAreWrittenReadBackUpdatedAndRemoved()
    {
        var added = AiCustomModelStore.Add("  My Assistant Site  ", " https://ai.example.org/chat ");
        // Ids are 32 characters long. The name is trimmed and then cut to 10 characters, so "My
        // Assistant Site" becomes "My Assista".
        Assert.Equal(32, added.Id.Length);
        Assert.Equal("My Assista", added.Name);

        var loaded = Assert.Single(AiCustomModelStore.Load());
        // Entries compare by their values, so the entry read back equals the one that was added.
        Assert.Equal(added, loaded);
        Assert.Equal("https://ai.example.org/chat", loaded.Url);
        // Lookup by id ignores case.
        Assert.True(AiCustomModelStore.TryGet(added.Id.ToUpperInvariant(), out var got));
        Assert.Equal(added, got);

        // A URL without a scheme is accepted. It is stored as typed and read back with https
        // added.
        Assert.True(AiCustomModelStore.Update(added.Id, "Other", "other.example.org"));
        // Updating an unknown id returns false instead of adding an entry.
        Assert.False(AiCustomModelStore.Update("nope", "x", "https://x.example"));
        // The file keeps the URL as typed; reading normalises it.
        Assert.Equal("https://other.example.org", Assert.Single(AiCustomModelStore.Load()).Url);

        Assert.True(AiCustomModelStore.Remove(added.Id));
        Assert.False(AiCustomModelStore.Remove(added.Id));
        Assert.Empty(AiCustomModelStore.Load());
    }

    [Fact]
    public void BadEntriesAndDamagedFilesAreRejected()
    {
        // Of these five items, one reuses a built-in id, one has a blank name, one uses ftp and
        // one has no URL. Only the last survives, trimmed and given https.
        File.WriteAllText(_file, """
            {"items":[
              {"id":"doubao","name":"Shadow","url":"https://evil.example"},
              {"id":"a1","name":" ","url":"https://a.example"},
              {"id":"a2","name":"Ftp","url":"ftp://files.example"},
              {"id":"a3","name":"NoUrl"},
              {"id":" a4 ","name":" Good ","url":"good.example/x"}
            ]}
            """);
        var entry = Assert.Single(AiCustomModelStore.Load());
        Assert.Equal(new AiCustomModelStore.Entry("a4", "Good", "https://good.example/x"), entry);
        // A built-in id written into the file is never returned as a custom entry.
        Assert.False(AiCustomModelStore.TryGet("doubao", out _));

        Assert.False(AiCustomModelStore.TryNormalizeUrl("javascript://alert(1)", out _));
        // A scheme with no host is rejected.
        Assert.False(AiCustomModelStore.TryNormalizeUrl("https://", out _));

        File.WriteAllText(_file, "{ not json");
        // When the file cannot be parsed, Load returns an empty list instead of throwing.
        Assert.Empty(AiCustomModelStore.Load());
    }

    [Fact]
    public void AFileThatCannotBeReadIsNotOverwritten()
    {
        // The null item means the file cannot be read for writing. Add and Update throw instead of
        // rewriting it, so the entry it holds is kept.
        const string damaged = """{"items":[null,{"id":"a1","name":"Kept","url":"https://a.example"}]}""";
        File.WriteAllText(_file, damaged);

        Assert.ThrowsAny<Exception>(() => AiCustomModelStore.Add("New", "https://new.example"));
        Assert.ThrowsAny<Exception>(() => AiCustomModelStore.Update("a1", "Other", "https://b.example"));
        Assert.Equal(damaged, File.ReadAllText(_file));
    }
}
