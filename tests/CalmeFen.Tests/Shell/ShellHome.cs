using System.IO;

namespace CalmeFen.Tests.Shell;

/// <summary>Points the program's settings home at a fresh temporary folder through its own switch, and back.</summary>
internal sealed class ShellHome : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "calmefen-shell-" + Guid.NewGuid().ToString("N"));

    public ShellHome()
    {
        Environment.SetEnvironmentVariable(AppSettings.HomeVariable, Dir);
        AppSettings.ApplyIsolatedDebugHomeIfRequested();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppSettings.HomeVariable, null);
        AppSettings.ApplyIsolatedDebugHomeIfRequested();
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}

/// <summary>The settings home, the Localizer and the crash log are process-wide: these tests run alone.</summary>
[CollectionDefinition("Shell", DisableParallelization = true)]
public class ShellCollection { }
