using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CalmeFen.HidDevice;

/// <summary>
/// The Wi-Fi network this PC is on and its saved key, read with netsh: the SSID from
/// "netsh wlan show interfaces", the key from the profile exported with key=clear (XML, the same
/// in every language). Empty values when there is no WLAN or no saved key.
/// </summary>
internal static class LocalWlanCredentials
{
    internal readonly record struct Result(string Ssid, string Password);

    public static Result TryReadCurrent()
    {
        try
        {
            var ssid = ReadConnectedSsid();
            if (string.IsNullOrWhiteSpace(ssid))
                return new Result(string.Empty, string.Empty);
            return new Result(ssid, ReadSavedKey(ssid) ?? string.Empty);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("LocalWlanCredentials", ex);
            return new Result(string.Empty, string.Empty);
        }
    }

    private static string? ReadConnectedSsid()
    {
        var text = RunNetsh("wlan show interfaces");
        // "    SSID                   : name" (BSSID lines start with B, so the anchor keeps them out).
        var m = Regex.Match(text ?? string.Empty, @"^\s*SSID\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static string? ReadSavedKey(string ssid)
    {
        var folder = Path.Combine(Path.GetTempPath(), "CalmeFen-wlan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            RunNetsh($"wlan export profile name=\"{ssid.Replace("\"", string.Empty)}\" key=clear folder=\"{folder}\"");
            foreach (var file in Directory.EnumerateFiles(folder, "*.xml"))
            {
                var key = XDocument.Load(file).Descendants().FirstOrDefault(e => e.Name.LocalName == "keyMaterial");
                if (key != null)
                    return key.Value;
            }
            return null;
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    private static string? RunNetsh(string arguments)
    {
        var psi = new ProcessStartInfo("netsh", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using var p = Process.Start(psi);
        if (p == null)
            return null;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(5000);
        return output;
    }
}
