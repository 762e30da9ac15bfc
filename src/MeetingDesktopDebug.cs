/*
 * Writes timestamped diagnostic lines about the desktop snapshot to the Trace listeners while
 * Enabled is set, optionally followed by the current stack trace.
 */
using System;
using System.Text;

namespace CalmeFen;

/// <summary>桌面快照诊断：开关与日志行格式化。</summary>
internal static class MeetingDesktopDebug
{
    internal static bool Enabled { get; set; }

    internal static void Log(string message, bool includeStack = false)
    {
        // Returns before building any string when disabled.
        if (!Enabled) return;
        try
        {
            var sb = new StringBuilder();
            // Each line starts with the local time, including milliseconds, in brackets.
            sb.Append('[').Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("] ");
            sb.Append(message);
            if (includeStack)
            {
                sb.AppendLine();
                sb.Append(Environment.StackTrace);
            }
            System.Diagnostics.Trace.WriteLine(sb.ToString());
        }
        catch
        {
            // 诊断失败不影响主流程
        }
    }
}
