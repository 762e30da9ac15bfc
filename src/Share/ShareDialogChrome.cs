using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CalmeFen.Share;

/// <summary>
/// The plain dialog chrome of the share flow and of the app's other small dialogs: a borderless
/// white card window with a draggable title row, the progress window, rounded clips, and the
/// cursor handling a modal dialog needs over the board.
/// </summary>
internal static class ShareDialogChrome
{
    private const double CardRadius = 8;

    /// <summary>Clips the element to its bounds with rounded corners; does nothing before layout.</summary>
    internal static void ApplyRoundedClip(FrameworkElement element, double radius)
    {
        if (element.ActualWidth <= 0 || element.ActualHeight <= 0)
            return;
        var clip = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
        clip.Freeze();
        element.Clip = clip;
    }

    /// <summary>A left press on the title row drags the window; presses on its buttons keep their own click.</summary>
    internal static void WireTitleBarDrag(Window window, UIElement titleBar)
    {
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            for (var d = e.OriginalSource as DependencyObject; d != null && !ReferenceEquals(d, titleBar);
                 d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is ButtonBase)
                    return;
            }
            if (e.ButtonState != MouseButtonState.Pressed)
                return;
            try
            {
                window.DragMove();
            }
            catch (InvalidOperationException)
            {
                // The button was already released.
            }
        };
    }

    /// <summary>
    /// The board sets the process-wide Mouse.OverrideCursor over its ink (arrow, or none for touch);
    /// a modal dialog clears it whenever it shows or is activated, so its own cursors apply.
    /// </summary>
    internal static void WireModalDialogCursorManagement(Window window)
    {
        static void Clear()
        {
            try
            {
                Mouse.OverrideCursor = null;
            }
            catch
            {
                // best effort: the dialog still works under another cursor
            }
        }

        window.Loaded += (_, _) => Clear();
        window.Activated += (_, _) => Clear();
        window.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
                Clear();
        };
    }

    /// <summary>Applies the style resource <paramref name="styleKey"/> when the button or the app has it.</summary>
    internal static bool TryApplyButtonStyle(Button button, string styleKey)
    {
        if ((button.TryFindResource(styleKey) ?? Application.Current?.TryFindResource(styleKey)) is not Style style)
            return false;
        button.Style = style;
        return true;
    }

    /// <summary>
    /// A borderless card dialog: the title row (drag to move), the body, and the buttons right-aligned
    /// below it. Buttons keep their own click handlers.
    /// </summary>
    internal static Window CreateThresholdStyleDialogWindow(Window owner, string title, UIElement body, IReadOnlyList<Button> buttons)
    {
        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22)),
            TextWrapping = TextWrapping.Wrap,
            Padding = new Thickness(20, 16, 20, 8),
        };
        var titleRow = new Border { Background = Brushes.Transparent, Child = titleBlock };

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 16, 20, 16),
        };
        foreach (var b in buttons)
        {
            b.MinWidth = Math.Max(b.MinWidth, 88);
            b.Margin = new Thickness(8, 0, 0, 0);
            footer.Children.Add(b);
        }

        var layout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(titleRow, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(titleRow);
        layout.Children.Add(footer);
        layout.Children.Add(new Border { Margin = new Thickness(20, 0, 20, 0), Child = body });

        var card = new Border
        {
            CornerRadius = new CornerRadius(CardRadius),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            BorderThickness = new Thickness(1),
            MinWidth = 320,
            MaxWidth = 520,
            Margin = new Thickness(16),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.3 },
            Child = layout,
        };

        var win = new Window
        {
            Title = title,
            Owner = owner,
            FlowDirection = Localizer.UiFlowDirection,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Content = card,
            UseLayoutRounding = true,
        };
        WireTitleBarDrag(win, titleRow);
        WireModalDialogCursorManagement(win);
        return win;
    }

    /// <summary>
    /// A progress card: the title over a bar (and the page count once reported), with Cancel when <paramref name="onCancel"/> is given.
    /// Closing is refused until <paramref name="canClose"/> says yes, unless the user cancelled.
    /// The bar is indeterminate until the reporter handed to <paramref name="progressReporterReady"/>
    /// is called with (done, total).
    /// </summary>
    internal static Window CreateShareProgressWindow(
        Window owner,
        string title,
        Func<bool> canClose,
        Action? onCancel,
        Action<Action<int, int>>? progressReporterReady)
    {
        var bar = new ProgressBar { IsIndeterminate = true, Height = 6, MinWidth = 280, Margin = new Thickness(0, 4, 0, 0) };
        var status = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var body = new StackPanel { Children = { bar, status } };
        var cancel = onCancel != null ? new Button { Content = Localizer.GetString("dialog.cancel"), IsCancel = true } : null;
        var win = CreateThresholdStyleDialogWindow(owner, title, body, cancel != null ? new[] { cancel } : Array.Empty<Button>());

        var userCancelled = false;
        win.Closing += (_, e) =>
        {
            if (!userCancelled && !canClose())
                e.Cancel = true;
        };
        if (cancel != null)
        {
            cancel.Click += (_, _) =>
            {
                if (userCancelled)
                    return;
                userCancelled = true;
                try { onCancel!(); }
                catch (Exception ex) { CrashLogger.LogException("ShareDialogChrome: cancel", ex); }
                win.Close();
            };
        }

        progressReporterReady?.Invoke((done, total) =>
        {
            void Apply()
            {
                if (total <= 0)
                    return;
                bar.IsIndeterminate = false;
                bar.Maximum = total;
                bar.Value = Math.Clamp(done, 0, total);
                status.Text = done + " / " + total;
            }

            if (win.Dispatcher.CheckAccess())
                Apply();
            else
                win.Dispatcher.BeginInvoke(Apply);
        });
        return win;
    }

    /// <summary>Lets the progress window close, closes it and forgets it; safe to call twice.</summary>
    internal static void CloseProgressWindow(ref Window? window, ref bool allowClose)
    {
        allowClose = true;
        var w = window;
        window = null;
        if (w == null)
            return;
        try
        {
            w.Close();
        }
        catch (InvalidOperationException)
        {
            // already closing
        }
    }
}
