using System.IO;
using System.Windows;
using System.Windows.Input;

namespace CalmeFen.Pages;

/// <summary>
/// Diagnostic log of finger, pen and mouse scrolling in the page preview column. Off unless
/// <see cref="Enabled"/> is set; lines go to page-preview-scroll.log in the log directory. Move
/// lines are thinned to one every <see cref="MoveLogIntervalMs"/> unless forced.
/// </summary>
internal static class PagePreviewScrollDebug
{
    public const int MoveLogIntervalMs = 100;

    private static readonly object Gate = new();
    private static string? _logPath;
    private static long _lastMoveTicks;
    private static bool _slopHoldLogged;

    public static bool Enabled { get; set; }

    /// <summary>The same folder as the crash log (the share folder, or UserFile on the desktop).</summary>
    public static void SetLogDirectory(string? directory)
    {
        lock (Gate)
        {
            _logPath = Path.Combine(
                CrashLogger.ResolveShareOutputDirectory(directory),
                "page-preview-scroll.log");
        }
    }

    public static void Log(string line)
    {
        if (!Enabled)
            return;
        lock (Gate)
        {
            try
            {
                var path = _logPath ?? AppLocalDataPaths.Combine("page-preview-scroll.log");
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // A diagnostic log never breaks scrolling.
            }
        }
    }

    public static void LogMove(string line, bool force)
    {
        if (!Enabled)
            return;
        var now = Environment.TickCount64;
        if (!force && now - Interlocked.Read(ref _lastMoveTicks) < MoveLogIntervalMs)
            return;
        Interlocked.Exchange(ref _lastMoveTicks, now);
        Log(line);
    }

    /// <summary>Logs the slop hold once per gesture.</summary>
    public static void LogSlopHoldOnce(string line)
    {
        if (!Enabled || _slopHoldLogged)
            return;
        _slopHoldLogged = true;
        Log(line);
    }

    public static void OnGestureEnded()
    {
        _slopHoldLogged = false;
        Interlocked.Exchange(ref _lastMoveTicks, 0);
    }

    public static string Pt(Point p) => $"({p.X:F1},{p.Y:F1})";

    /// <summary>Whether a mouse event is real or promoted from touch or pen.</summary>
    public static string MouseClass(MouseEventArgs e) =>
        e.StylusDevice == null ? "mouse"
        : e.StylusDevice.TabletDevice?.Type == TabletDeviceType.Touch ? "touch-promoted"
        : "pen-promoted";
}
