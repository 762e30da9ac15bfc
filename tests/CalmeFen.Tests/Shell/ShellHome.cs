using System.IO;
namespace CalmeFen.Tests.Shell;

/// <summary>Points the program's settings home at a fresh temporary folder, once per test run.</summary>
internal static class ShellHome
{
    static readonly Lazy<string> Home = new(() =>
    {
        var dir = Path.Combine(Path.GetTempPath(), "calmefen-shell-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable(AppSettings.HomeVariable, dir);
        AppSettings.ApplyIsolatedDebugHomeIfRequested();
        return dir;
    });

    public static string Ensure() => Home.Value;
}

[CollectionDefinition("Shell")]
public class ShellCollection { }
