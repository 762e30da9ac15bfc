/*
 * Helpers that turn Bloom expand-layer input state into readable text for debugging: element tags,
 * points, rectangles, contact ids and routed-event details. Each describer is a pure formatter
 * that tolerates null input. The pointer logger builds its text only while Enabled is true and
 * sends it through Log.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CalmeFen.DesktopAnnotation;

/// <summary>
/// Bloom 展开层输入调试辅助：生成控件、坐标与路由事件的描述文本。默认关闭。
/// </summary>
internal static class DesktopAnnotationInputDebug
{
    internal const string Prefix = "[DesktopAnnotInput]";
    internal static bool Enabled { get; set; }
    internal static void Log(string source, string message)
    {
        // Returns at once while logging is switched off, so callers can log unconditionally.
        if (!Enabled) return;
    }

    // ---------------- Bloom-expand shortcuts ----------------
    internal static void LogBloom(string message) => Log("BloomExpand", message);
    /// <summary>
    /// Gives the element's Name, or "(null)" when no button is passed.
    /// </summary>
    internal static string Btn(Button? b) => (b as FrameworkElement)?.Name ?? "(null)";
    internal static string Pt(System.Windows.Point p) => $"({p.X:F1},{p.Y:F1})";
    /// <summary>
    /// A null contact id is shown as "-".
    /// </summary>
    internal static string Contact(object? id) => (id?.ToString()) ?? "-";
    internal static string Routed(RoutedEventArgs e)
    {
        return $"Handled={e.Handled}, OriginalSource={DescribeSource(e.OriginalSource)}";
    }

    /// <summary>
    /// A FrameworkElement shows as "TypeName:Name", with nothing after the colon when its name is
    /// empty; any other source shows only its type name.
    /// </summary>
    internal static string DescribeSource(object? src)
    {
        if (src is null) return "null";
        if (src is FrameworkElement fe)
            return fe.GetType().Name + ":" + (fe.Name ?? "");
        return src.GetType().Name;
    }

    // ---------------- Element and rectangle descriptions ----------------
    internal static string RectTag(int l, int t, int r, int b)
        => $"L={l} T={t} R={r} B={b} W={r - l} H={b - t}";
    internal static string Vis(Visibility v) => v.ToString();
    internal static string FeTag(FrameworkElement? fe)
    {
        if (fe is null) return "(null)";
        // An empty name is shown as "(noname)" so the tag still has a readable slot.
        string n = string.IsNullOrEmpty(fe.Name) ? "(noname)" : fe.Name;
        return $"{fe.GetType().Name}:{n} "
            + $"vis={Vis(fe.Visibility)} op={fe.Opacity:F2} hit={fe.IsHitTestVisible} "
            + $"sz={fe.ActualWidth:F0}x{fe.ActualHeight:F0} z={Panel.GetZIndex(fe)}";
    }

    /// <summary>
    /// 在 Window 根上挂预览+冒泡：用于「笔/指长按后 Down 有没有到达 XAML 树」。
    /// </summary>
    internal static void LogWindowPointer(string source, Window window, string phase, System.Windows.Input.InputEventArgs e, System.Windows.Point? posInWindow = null)
    {
        // Checked here as well, so no strings are built when logging is off.
        if (!Enabled) return;
        string posTag = posInWindow.HasValue ? Pt(posInWindow.Value) : "-";
        // A stylus id is tried first, then a touch id; events with neither, such as mouse events,
        // show "-".
        string contact = (e as StylusEventArgs)?.StylusDevice?.Id is int s ? $"Stylus:{s}"
            : (e as TouchEventArgs)?.TouchDevice?.Id is int t ? $"Touch:{t}"
            : "-";
        Log(source, $"{phase} contact={contact} posWin={posTag} {Routed(e)}");
    }
}
