/*
 * Tests settings and localisation. An older settings file is migrated, saved and read back, the
 * Localizer switches languages and falls back to the key, every bundled language covers every key
 * with the same placeholders, and the crash log has a fixed layout. The current language is global
 * state, so tests that change it load "zh" again at the end. The Shell collection keeps these
 * tests from running alongside other tests that move the settings home.
 */
using System.IO;
using System.Text.Json;

namespace CalmeFen.Tests.Shell;

[Collection("Shell")]
public class SettingsAndLanguageTests
{
    [Fact]
    public void OlderSettingsFileIsMigratedSavedAndReadBack()
    {
        using var shellHome = new ShellHome();
        var home = shellHome.Dir;
        var path = AppConfigPaths.ResolveSavePath();
        // The save path must lie inside the temporary home, so the test never touches real
        // settings.
        Assert.StartsWith(home, path);
        // This file has no ConfigVersion and holds a six-digit pen colour. Migration gives that
        // colour a full alpha byte and leaves the eight-digit laser colour as it is.
        File.WriteAllText(path, """{ "Language": "en", "MainPenColor": "#102030", "LaserColor": "#FF0000FF", "EraserRadius": 40 }""");

        var loadPath = AppConfigPaths.ResolveLoadPath();
        Assert.Equal(path, loadPath);
        var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(loadPath!))!;
        // Migrate returns true because it changed the config. On the saved result it returns
        // false, so running it twice changes nothing.
        Assert.True(AppConfigMigration.Migrate(config));
        Assert.Equal(AppConfigMigration.CurrentVersion, config.ConfigVersion);
        Assert.Equal("#FF102030", config.MainPenColor);
        Assert.Equal("#FF0000FF", config.LaserColor);

        File.WriteAllText(path, JsonSerializer.Serialize(config));
        var again = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(AppConfigPaths.ResolveLoadPath()!))!;
        Assert.False(AppConfigMigration.Migrate(again));
        Assert.Equal("#FF102030", again.MainPenColor);
        // A field that migration does not touch survives the save and reload.
        Assert.Equal(40, again.EraserRadius);

        // The splash reads the language from the same file before the main window exists.
        Localizer.LoadForStartupSplash();
        Assert.Equal("en", Localizer.CurrentLanguage);
        // Sets the language back to zh for the tests that follow.
        Localizer.Load("zh");
    }

    [Fact]
    public void LocalizerSwitchesLanguageAndFallsBackToTheKey()
    {
        Localizer.Load("en");
        Assert.Equal("en", Localizer.CurrentLanguage);
        Assert.Equal("OK", Localizer.GetString("common.ok"));
        // The code "ZH " is trimmed and lower-cased. Keys are looked up without regard to case.
        Localizer.Load("ZH ");
        Assert.Equal("zh", Localizer.CurrentLanguage);
        Assert.Equal("确定", Localizer.GetString("COMMON.OK"));
        // A missing key comes back unchanged.
        Assert.Equal("no.such.key", Localizer.GetString("no.such.key"));
        // An unsupported code leaves the current language as it was.
        Localizer.Load("xx");
        Assert.Equal("zh", Localizer.CurrentLanguage);
    }

    [Fact]
    public void EverySupportedLanguageHoldsEveryKey()
    {
        Localizer.Load("zh");
        // The keys of the embedded zh file serve as the reference set that every language is
        // checked against.
        var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(
            typeof(Localizer).Assembly.GetManifestResourceStream(
                typeof(Localizer).Assembly.GetManifestResourceNames().Single(n => n.EndsWith("Strings.zh.json")))!)!.Keys;
        // A translation whose {n} differs from the source text would make string.Format throw.
        static string Holes(string s) => string.Join(",", System.Text.RegularExpressions.Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Order());
        // Placeholders are sorted and joined, so "{1} of {0}" gives "{0},{1}". A translation may
        // reorder them, but it must use the same set.
        var holes = keys.ToDictionary(k => k, k => Holes(Localizer.GetString(k)));
        Dictionary<string, string> Values(string code) { Localizer.Load(code); return keys.ToDictionary(k => k, Localizer.GetString); }
        var en = Values("en");
        var zh = Values("zh");
        foreach (var code in Localizer.SupportedLanguages)
        {
            var values = Values(code);
            Assert.Equal(code, Localizer.CurrentLanguage);
            // A value equal to its key means the lookup fell back, so the key is missing from that
            // language.
            Assert.All(keys, k => Assert.NotEqual(k, values[k]));
            Assert.All(keys, k => Assert.Equal(holes[k], Holes(values[k])));
            // A file still holding the English text (zht: the Simplified Chinese) is not translated.
            // Besides the languages' own names, words such as "Wi-Fi" or "PDF" stay the same, at most a
            // tenth of the values; Traditional Chinese writes many short words as Simplified does, so
            // zht may share a third.
            var source = code == "zht" ? zh : en;
            if (code != "en")
                Assert.True(keys.Count(k => !k.StartsWith("menu.lang_") && values[k] == source[k]) * (code == "zht" ? 3 : 10) <= keys.Count, code);
        }
        Localizer.Load("zh");
    }

    [Fact]
    public void CrashLoggerWritesEnvironmentHeaderThenEntry()
    {
        using var shellHome = new ShellHome();
        var dir = Path.Combine(shellHome.Dir, "log");
        CrashLogger.SetLogDirectory(dir);
        // The header records startWithDesktopMode as desktopModeArg=True.
        CrashLogger.PrepareRuntimeContextForErrorLog(dir, startWithDesktopMode: true);
        try { throw new InvalidOperationException("boom", new IOException("disk")); }
        catch (Exception ex) { CrashLogger.LogException("Test: context", ex); }

        var lines = File.ReadAllLines(Path.Combine(dir, "crash.log"));
        Assert.Contains("[Env]", lines[0]);
        Assert.Contains(lines, l => l.Contains("desktopModeArg=True"));
        // An index above 0 shows that the entry comes after the [Env] header line.
        var entry = Array.FindIndex(lines, l => l.EndsWith("[ERR] Test: context"));
        Assert.True(entry > 0);
        // The message goes on the next line, indented two spaces. The inner exception's message is
        // logged on a line that begins with "  Inner:".
        Assert.Equal("  Message: boom", lines[entry + 1]);
        Assert.Contains(lines, l => l.StartsWith("  Inner: disk"));
    }
}
