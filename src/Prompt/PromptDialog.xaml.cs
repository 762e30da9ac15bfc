/*
 * Builds a themed prompt window whose buttons are created in code rather than taken from markup.
 * Each static factory follows the same order: create the dialog, set title and message, clear
 * ButtonPanelHost, add buttons, apply the status icon, center on the owner or the screen, release
 * stylus capture, then call ShowDialog. Each button's click handler stores its value in one of
 * three result properties and closes the window. The caller reads the property that matches the
 * factory it used. CreateSingleButton stops before showing, and ShowActionOk reports through a
 * local flag instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.Ink;
using CalmeFen.PageTexts;

namespace CalmeFen.Prompt;

public partial class PromptDialog : Window
{
    /// <summary>
    /// Each property keeps its enum default when the window closes without a button click, and a
    /// dialog's buttons set only the property its factory returns.
    /// </summary>
    public MessageBoxResult MessageResult { get; private set; }
    public PromptSaveResult SaveTripleResult { get; private set; }
    public CoursewareOpenChoice CoursewareChoice { get; private set; }

    /// <summary>
    /// ClickGuard is attached to the button host before any factory fills it. Icon loading waits
    /// for Loaded, when the template elements are ready.
    /// </summary>
    public PromptDialog()
    {
        InitializeComponent();
        ClickGuard.AttachDialog(this, ButtonPanelHost);
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Stylus capture is released again once the window is loaded. If the icon fails to load or
    /// returns null, the icon element is collapsed so no blank box is left in the title bar.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        try
        {
            var icon = LoadAppIconImageSource();
            if (icon != null)
                TitleBarAppIcon.Source = icon;
            else
                TitleBarAppIcon.Visibility = Visibility.Collapsed;
        }
        catch
        {
            TitleBarAppIcon.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The rounded clip is rebuilt on every resize so content cannot draw past the 12-unit corners;
    /// a zero-size pass is skipped.
    /// </summary>
    private void OuterBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not FrameworkElement border || border.ActualWidth <= 0 || border.ActualHeight <= 0)
            return;
        border.Clip = new RectangleGeometry(new Rect(border.RenderSize), 12, 12);
    }

    /// <summary>
    /// ShowStatusMark and ShowStatusLetter each make one of the two status elements visible and
    /// collapse the other, so only one is ever visible.
    /// </summary>
    private void ShowStatusMark(string icon, double size, Brush foreground)
    {
        StatusIconGlyph.Visibility = Visibility.Collapsed;
        StatusIconMark.Visibility = Visibility.Visible;
        StatusIconMark.Icon = icon;
        StatusIconMark.FontSize = size;
        StatusIconMark.Foreground = foreground;
    }

    /// <summary>
    /// A null text keeps the glyph's current text, so a call that only changes size does not clear
    /// it.
    /// </summary>
    private void ShowStatusLetter(string? text = null, double size = 20)
    {
        StatusIconMark.Visibility = Visibility.Collapsed;
        StatusIconGlyph.Visibility = Visibility.Visible;
        StatusIconGlyph.FontFamily = new FontFamily("Segoe UI");
        StatusIconGlyph.FontWeight = FontWeights.Bold;
        StatusIconGlyph.Foreground = Brushes.White;
        StatusIconGlyph.FontSize = size;
        if (text != null)
            StatusIconGlyph.Text = text;
    }

    /// <summary>
    /// Tone wins over image: Success and Blocked return early with a fixed mark and background.
    /// Because MessageBoxImage aliases share values, Asterisk, Hand, Stop and Exclamation land in
    /// the Information, Error and Warning cases below.
    /// </summary>
    private void ApplyStatusIcon(MessageBoxImage image, PromptVisualTone tone)
    {
        if (tone == PromptVisualTone.Success)
        {
            StatusIconBorder.Visibility = Visibility.Visible;
            StatusIconBorder.Background = new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10));
            ShowStatusMark("check", 18, Brushes.White);
            return;
        }

        if (tone == PromptVisualTone.Blocked)
        {
            StatusIconBorder.Visibility = Visibility.Visible;
            StatusIconBorder.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23));
            ShowStatusMark("dismiss", 16, Brushes.White);
            return;
        }

        // Switches to the letter element first, so the None and default branches leave it as the
        // active element inside a collapsed border.
        ShowStatusLetter(size: 20);

        switch (image)
        {
            case MessageBoxImage.None:
                StatusIconBorder.Visibility = Visibility.Collapsed;
                break;
            case MessageBoxImage.Question:
                StatusIconBorder.Visibility = Visibility.Visible;
                StatusIconBorder.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
                ShowStatusLetter("?", 20);
                break;
            case MessageBoxImage.Information:
                StatusIconBorder.Visibility = Visibility.Visible;
                StatusIconBorder.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
                ShowStatusMark("info", 18, Brushes.White);
                break;
            case MessageBoxImage.Warning:
                StatusIconBorder.Visibility = Visibility.Visible;
                StatusIconBorder.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
                ShowStatusMark("warning", 22, Brushes.Black);
                break;
            case MessageBoxImage.Error:
                StatusIconBorder.Visibility = Visibility.Visible;
                StatusIconBorder.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23));
                ShowStatusLetter("!", size: 22);
                break;
            default:
                StatusIconBorder.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private static ImageSource? LoadAppIconImageSource() => AppBrandIcon.TryLoadImageSource();

    /// <summary>
    /// DragMove can throw when a drag cannot start, for example when the left button is no longer
    /// down; the failure leaves the window where it is.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            DragMove();
        }
        catch
        {
            // Ignore drag errors if not possible
        }
    }

    /// <summary>
    /// Enter triggers the IsDefault button and Esc triggers the IsCancel button. For YesNo, No is
    /// both, so Enter and Esc both return No. For YesNoCancel, Cancel is both.
    /// </summary>
    public static MessageBoxResult ShowMessage(
        Window? owner, string message, string title, MessageBoxButton button,
        MessageBoxImage image = MessageBoxImage.None, PromptVisualTone tone = PromptVisualTone.Standard)
    {
        var dialog = new PromptDialog();
        dialog.Title = title;
        dialog.TitleTextBlock.Text = title;
        dialog.MessageTextBlock.Text = message;

        // The host is emptied so that only the buttons added below appear.
        dialog.ButtonPanelHost.Children.Clear();

        switch (button)
        {
            case MessageBoxButton.OK:
                dialog.AddResultButton(Localizer.GetString("common.ok"), MessageBoxResult.OK, isDefault: true, isCancel: true);
                break;
            case MessageBoxButton.OKCancel:
                dialog.AddResultButton(Localizer.GetString("common.ok"), MessageBoxResult.OK, isDefault: true);
                dialog.AddResultButton(Localizer.GetString("common.cancel"), MessageBoxResult.Cancel, isCancel: true);
                break;
            case MessageBoxButton.YesNo:
                dialog.AddResultButton(Localizer.GetString("common.yes"), MessageBoxResult.Yes);
                dialog.AddResultButton(Localizer.GetString("common.no"), MessageBoxResult.No, isDefault: true, isCancel: true);
                break;
            case MessageBoxButton.YesNoCancel:
                dialog.AddResultButton(Localizer.GetString("common.yes"), MessageBoxResult.Yes);
                dialog.AddResultButton(Localizer.GetString("common.no"), MessageBoxResult.No);
                dialog.AddResultButton(Localizer.GetString("common.cancel"), MessageBoxResult.Cancel, isDefault: true, isCancel: true);
                break;
        }

        dialog.ApplyStatusIcon(image, tone);

        if (owner != null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // While an element holds the stylus, pen input is routed to that element. Releasing
        // capture before the modal loop lets the pen reach the dialog's buttons.
        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        dialog.ShowDialog();
        // Read after ShowDialog returns; a close without a click leaves MessageBoxResult.None.
        return dialog.MessageResult;
    }

    public static PromptSaveResult ShowSaveDontSaveCancel(Window? owner, string title, string message)
    {
        var dialog = new PromptDialog();
        dialog.Title = title;
        dialog.TitleTextBlock.Text = title;
        dialog.MessageTextBlock.Text = message;

        dialog.ButtonPanelHost.Children.Clear();
        // Enter chooses Save, and Esc or Cancel leaves SaveTripleResult as Cancel.
        dialog.AddSaveButton(Localizer.GetString("dialog.save_btn"), PromptSaveResult.Save, isDefault: true);
        dialog.AddSaveButton(Localizer.GetString("common.dont_save"), PromptSaveResult.DontSave);
        dialog.AddSaveButton(Localizer.GetString("common.cancel"), PromptSaveResult.Cancel, isCancel: true);

        dialog.ApplyStatusIcon(MessageBoxImage.Question, PromptVisualTone.Standard);

        if (owner != null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        dialog.ShowDialog();
        return dialog.SaveTripleResult;
    }

    public static CoursewareOpenChoice ShowCoursewareOpen(Window? owner, string title, string message)
    {
        var dialog = new PromptDialog();
        dialog.Title = title;
        dialog.TitleTextBlock.Text = title;
        dialog.MessageTextBlock.Text = message;

        dialog.ButtonPanelHost.Children.Clear();
        // Enter chooses Append, and Esc chooses Cancel.
        dialog.AddCoursewareButton(Localizer.GetString("message.courseware_append"), CoursewareOpenChoice.Append, isDefault: true);
        dialog.AddCoursewareButton(Localizer.GetString("message.courseware_replace"), CoursewareOpenChoice.Replace);
        dialog.AddCoursewareButton(Localizer.GetString("common.cancel"), CoursewareOpenChoice.Cancel, isCancel: true);

        dialog.ApplyStatusIcon(MessageBoxImage.Question, PromptVisualTone.Standard);

        if (owner != null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        dialog.ShowDialog();
        return dialog.CoursewareChoice;
    }

    /// <summary>
    /// Neither releases stylus capture nor shows the window. The caller may use Show or ShowDialog,
    /// and AddResultButton's guarded DialogResult lets the button close the window in either mode.
    /// </summary>
    public static PromptDialog CreateSingleButton(Window? owner, string message, string title, string buttonText)
    {
        var dialog = new PromptDialog();
        dialog.Title = title;
        dialog.TitleTextBlock.Text = title;
        dialog.MessageTextBlock.Text = message;

        dialog.ButtonPanelHost.Children.Clear();
        dialog.AddResultButton(buttonText, MessageBoxResult.OK, isDefault: true, isCancel: true);

        dialog.ApplyStatusIcon(MessageBoxImage.Information, PromptVisualTone.Standard);

        if (owner != null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return dialog;
    }

    /// <summary>
    /// The result is discarded, because the only button maps to OK.
    /// </summary>
    public static void ShowSingleButton(Window? owner, string message, string title, string buttonText)
    {
        var dialog = CreateSingleButton(owner, message, title, buttonText);
        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        dialog.ShowDialog();
    }

    public static bool ShowActionOk(
        Window? owner,
        string message,
        string title,
        string actionText,
        MessageBoxImage image = MessageBoxImage.Information,
        PromptVisualTone tone = PromptVisualTone.Success)
    {
        var dialog = new PromptDialog();
        dialog.Title = title;
        dialog.TitleTextBlock.Text = title;
        dialog.MessageTextBlock.Text = message;

        dialog.ButtonPanelHost.Children.Clear();
        // The closure writes this local flag, which is why the action button is built directly
        // instead of through AddResultButton. It also sets MessageResult to Yes, but the method
        // returns only the flag.
        var actionClicked = false;
        var actionButton = dialog.CreateChromeButton(actionText, isDefault: false, isCancel: false);
        actionButton.Click += (_, _) =>
        {
            actionClicked = true;
            dialog.MessageResult = MessageBoxResult.Yes;
            dialog.DialogResult = true;
            dialog.Close();
        };
        dialog.ButtonPanelHost.Children.Add(actionButton);
        // OK is both default and cancel, so Enter and Esc close the window without running the
        // action.
        dialog.AddResultButton(Localizer.GetString("common.ok"), MessageBoxResult.OK, isDefault: true, isCancel: true);

        dialog.ApplyStatusIcon(image, tone);

        if (owner != null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        dialog.ShowDialog();
        return actionClicked;
    }

    /// <summary>
    /// After the guarded DialogResult assignment, Close still runs, so the button closes the window
    /// whether it was opened with Show or ShowDialog.
    /// </summary>
    private void AddResultButton(
        string text,
        MessageBoxResult result,
        bool isDefault = false,
        bool isCancel = false)
    {
        var button = CreateChromeButton(text, isDefault, isCancel);
        button.Click += (_, _) =>
        {
            MessageResult = result;
            try
            {
                DialogResult = true;
            }
            catch (System.InvalidOperationException)
            {
                // DialogResult can only be set when the window was shown with ShowDialog.
            }
            Close();
        };
        ButtonPanelHost.Children.Add(button);
    }

    /// <summary>
    /// Sets DialogResult without a guard. The only caller, ShowSaveDontSaveCancel, runs it under
    /// ShowDialog.
    /// </summary>
    private void AddSaveButton(
        string text,
        PromptSaveResult result,
        bool isDefault = false,
        bool isCancel = false)
    {
        var button = CreateChromeButton(text, isDefault, isCancel);
        button.Click += (_, _) =>
        {
            SaveTripleResult = result;
            DialogResult = true;
            Close();
        };
        ButtonPanelHost.Children.Add(button);
    }

    /// <summary>
    /// Like AddSaveButton, it is used only by a factory that shows the window with ShowDialog.
    /// </summary>
    private void AddCoursewareButton(
        string text,
        CoursewareOpenChoice choice,
        bool isDefault = false,
        bool isCancel = false)
    {
        var button = CreateChromeButton(text, isDefault, isCancel);
        button.Click += (_, _) =>
        {
            CoursewareChoice = choice;
            DialogResult = true;
            Close();
        };
        ButtonPanelHost.Children.Add(button);
    }

    /// <summary>
    /// The 8-unit left margin spaces buttons within the panel. FindResource throws when the key is
    /// missing, and the catch keeps the stock style. IsDefault and IsCancel are set only when
    /// requested, so each stays false otherwise.
    /// </summary>
    private Button CreateChromeButton(string text, bool isDefault, bool isCancel)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(8, 0, 0, 0)
        };
        try
        {
            button.Style = (Style)FindResource("PromptDialogButtonStyle");
        }
        catch
        {
            // Keep the default button style if theme resources are unavailable.
        }
        if (isDefault)
            button.IsDefault = true;
        if (isCancel)
            button.IsCancel = true;
        return button;
    }
}
