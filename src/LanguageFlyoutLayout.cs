/*
 * Sizes and places a language flyout. SizeButton gives each option button fixed spacing and
 * replaces plain string content with a wrapping TextBlock, keeping the text as the automation
 * name. Arrange picks a column count for the options grid, adding columns until the measured
 * height fits the root or the column limit is reached. It then returns a top-left margin that puts
 * the flyout below the trigger, above it, or clamped inside the root.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalmeFen;

internal static class LanguageFlyoutLayout
{
    private const double Pad = 4, RowHeight = 36, PreferredColumnWidth = 128, MinColumnWidth = 108;

    internal static void SizeButton(Button button)
    {
        button.MinHeight = 34; button.Margin = new Thickness(2,1,2,1); button.Padding = new Thickness(8,4,8,4);
        if (button.Content is not string text) return;
        AutomationProperties.SetName(button, text);
        button.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
    }

    internal static Thickness Arrange(FrameworkElement root, Button trigger, Border chrome, UniformGrid options)
    {
        var anchor = trigger.TransformToAncestor(root).TransformBounds(new Rect(new Point(), trigger.RenderSize));
        double maxWidth = Math.Max(1, root.ActualWidth - Pad * 2), maxHeight = Math.Max(1, root.ActualHeight - Pad * 2);
        // Example: 10 options in a root 500 wide give maxWidth 492 and 492 / 108 = 4, so at most 4
        // columns.
        int maxColumns = Math.Min(Math.Max(1, options.Children.Count), Math.Max(1, (int)(maxWidth / MinColumnWidth)));
        int rowsPerColumn = Math.Max(1, (int)((maxHeight - chrome.Padding.Top - chrome.Padding.Bottom - chrome.BorderThickness.Top - chrome.BorderThickness.Bottom) / RowHeight));
        // Starts from at least 3 columns, unless maxColumns is smaller.
        int columns = Math.Min(maxColumns, Math.Max(3, (options.Children.Count + rowsPerColumn - 1) / rowsPerColumn));
        chrome.MinWidth = 0;
        double desiredHeight;
        do
        {
            options.Columns = columns; chrome.Width = Math.Min(maxWidth, columns * PreferredColumnWidth);
            chrome.Measure(new Size(chrome.Width, double.PositiveInfinity));
            desiredHeight = chrome.DesiredSize.Height;
            if (desiredHeight <= maxHeight || columns == maxColumns) break;
            columns++;
        } while (true);
        double x = Math.Clamp(anchor.Left, Pad, Math.Max(Pad, root.ActualWidth - chrome.Width - Pad));
        double open = anchor.Bottom + Pad, close = anchor.Top - desiredHeight - Pad;
        // Opens below the trigger if it fits, otherwise above it, otherwise below clamped inside
        // the root.
        double y = open + desiredHeight <= root.ActualHeight - Pad
            ? open
            : close >= Pad ? close : Math.Clamp(open, Pad, Math.Max(Pad, root.ActualHeight - desiredHeight - Pad));
        return new Thickness(x, y, 0, 0);
    }
}
