/*
 * Builds a modal prompt through MeetingGlassDialog.CreateResult and returns the user's choice. The
 * OK variant has one button. The Yes/No variant adds a No button to the same footer panel as the
 * first button. Esc and No both just close the window, so any choice but Yes returns No.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalmeFen;

/// <summary>
/// OK and Yes/No prompts in the meeting's glass style (<see cref="MeetingGlassDialog"/>), for use
/// while a meeting window is up.
/// </summary>
internal static class MeetingGlassPrompt
{
    public static MessageBoxResult ShowOk(Window owner, string title, string message) =>
        Show(owner, title, message, yesNo: false, null, null);

    public static MessageBoxResult ShowYesNo(Window owner, string title, string message) =>
        Show(owner, title, message, yesNo: true, null, null);

    /// <summary>
    /// Places the prompt beside <paramref name="cardDip"/> (the owner's card, screen DIP), level
    /// with <paramref name="anchorDip"/> (the item it asks about), on the side with more room.
    /// </summary>
    public static MessageBoxResult ShowYesNo(Window owner, string title, string message, Rect anchorDip, Rect cardDip) =>
        Show(owner, title, message, yesNo: true, anchorDip, cardDip);

    static MessageBoxResult Show(Window owner, string title, string message, bool yesNo, Rect? anchorDip, Rect? cardDip)
    {
        // This default stands whenever the window closes by anything other than the first button:
        // Esc, the No button or the title bar.
        var result = yesNo ? MessageBoxResult.No : MessageBoxResult.OK;
        var body = new TextBlock
        {
            Text = message,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = MeetingGlassDialog.LabelBrush,
        };
        var first = new Button { Content = Localizer.GetString(yesNo ? "common.yes" : "common.ok") };
        var win = MeetingGlassDialog.CreateResult(owner, title, body, first);
        first.Click += (_, _) =>
        {
            result = yesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
            win.Close();
        };
        // The No button is added only when the dialog has placed the first button in a Panel.
        if (yesNo && first.Parent is Panel footer)
        {
            var no = new Button
            {
                Content = Localizer.GetString("common.no"),
                Style = win.TryFindResource("MeetingGlassChipButtonStyle") as Style,
                MinWidth = first.MinWidth,
                Height = first.Height,
                Padding = first.Padding,
                Focusable = false,
                Margin = new Thickness(12, 0, 0, 0),
            };
            no.Click += (_, _) => win.Close();
            footer.Children.Add(no);
        }
        win.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                win.Close();
            }
        };
        // Manual placement needs the window's actual size, so it is done on Loaded. For example,
        // on a 1920-wide screen with the card at 1200..1600, there are 320 DIP free on the right
        // and 1200 on the left, so the prompt goes left of the card. Its top is centred on the
        // anchor and clamped to the screen's height.
        if (anchorDip is { IsEmpty: false } anchor && cardDip is { IsEmpty: false } card)
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Loaded += (_, _) =>
            {
                // Uses the virtual screen, which spans all monitors, and falls back to the work
                // area when that reports no width.
                var area = SystemParameters.VirtualScreenWidth > 0
                    ? new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                        SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                    : SystemParameters.WorkArea;
                bool right = area.Right - card.Right >= card.Left - area.Left;
                win.Left = right ? card.Right : card.Left - win.ActualWidth;
                double top = anchor.Top + (anchor.Height - win.ActualHeight) / 2;
                win.Top = Math.Max(area.Top, Math.Min(top, area.Bottom - win.ActualHeight));
            };
        }
        win.ShowDialog();
        return result;
    }
}
