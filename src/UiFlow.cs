using System.Windows;

namespace CalmeFen;

/// <summary>
/// Keeps windows in the reading direction of the current language (right to left for Arabic).
/// </summary>
public static class UiFlow
{
    static bool _registered;

    /// <summary>Every window that loads from now on takes <see cref="Localizer.UiFlowDirection"/>.</summary>
    public static void Register()
    {
        if (_registered)
            return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => MirrorTree((Window)s)));
    }

    /// <summary>Applies the current direction to the open windows after a language change.</summary>
    public static void RefreshOpenWindows()
    {
        // Before Register no window follows the language, and Application is left untouched.
        if (_registered)
            RefreshWindowsOf();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void RefreshWindowsOf()
    {
        var app = Application.Current;
        if (app == null)
            return;
        foreach (Window w in app.Windows)
            MirrorTree(w);
    }

    /// <summary>Gives <paramref name="root"/> and the tree below it the current direction.</summary>
    public static void MirrorTree(FrameworkElement root) => root.FlowDirection = Localizer.UiFlowDirection;
}
