using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalmeFen;

/// <summary>A short message that shows near the bottom of its owner and closes by itself.</summary>
internal static class AppToast
{
    public const int DefaultDurationMs = 2500;
    /// <summary>Longer, for messages that ask the user to notice a change.</summary>
    public const int WarningDurationMs = 4500;

    public static void Show(Window? owner, string message, int durationMs = DefaultDurationMs)
    {
        var toast = new Window
        {
            Owner = owner is { IsLoaded: true } ? owner : null,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            FlowDirection = Localizer.UiFlowDirection,
            Content = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x20, 0x20, 0x20)),
                Padding = new Thickness(18, 10, 18, 10),
                MaxWidth = 520,
                Child = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        toast.Loaded += (_, _) =>
        {
            // Centred horizontally, 64 DIP above the bottom of the owner (or the work area).
            Rect area = toast.Owner is { } o && o.WindowState != WindowState.Minimized
                ? new Rect(o.Left, o.Top, o.ActualWidth, o.ActualHeight)
                : SystemParameters.WorkArea;
            if (toast.Owner?.WindowState == WindowState.Maximized)
                area = SystemParameters.WorkArea;
            toast.Left = area.Left + (area.Width - toast.ActualWidth) / 2;
            toast.Top = area.Bottom - toast.ActualHeight - 64;
        };
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(500, durationMs)) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            toast.Close();
        };
        toast.Show();
        timer.Start();
    }
}
