using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen.DesktopAnnotation;

/// <summary>A small busy indicator over the board while a desktop snip is being placed on its page.</summary>
internal sealed class DesktopSnippingProgressWindow : Window
{
    public DesktopSnippingProgressWindow(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x2C, 0x2C, 0x2C)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = new ProgressBar { IsIndeterminate = true, Width = 160, Height = 6 }
        };
    }
}
