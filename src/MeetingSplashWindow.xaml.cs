/*
 * Builds and places the meeting-mode splash window. The constructor fills the localized titles,
 * the version string and the icon, and hides the brand wordmark. ShowUpdateAvailable later fills
 * the update line, shows it and moves the version offset up. The card is re-clipped to rounded
 * corners on every resize. Once a native handle exists, the window centres itself on its monitor's
 * working area, converting device pixels to WPF units.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Media.Animation;

namespace CalmeFen;

public partial class MeetingSplashWindow : Window
{
    public static readonly SolidColorBrush BrandWordmarkBrush = CreateBrandWordmarkBrush();

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    private static SolidColorBrush CreateBrandWordmarkBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x10, 0x3B, 0x54));
        // Freezing makes the shared static brush read-only, so any thread may use it.
        brush.Freeze();
        return brush;
    }

    public MeetingSplashWindow()
    {
        InitializeComponent();
        BrandWordmark.Visibility = System.Windows.Visibility.Collapsed;
        BrandModeText.Text = Localizer.GetString("splash.meeting_mode");
        TitleText.Text = Localizer.GetString("splash.meeting_mode");
        AppNameText.Text = Localizer.GetString("app.name");
        AppNameText.Margin = new Thickness(0, 8, 0, 0);
        VersionText.Text = AppVersionDisplay.GetDisplayVersionWithProfileSuffix();
        CopyrightText.Text = Localizer.GetString("settings.about_copyright");
        BrandIconImage.Source = AppBrandIcon.TryLoadImageSource();
    }

    public void ShowUpdateAvailable(string version)
    {
        UpdateText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Localizer.GetString("splash.update_available"), version);
        // Moves VersionShift up 28 units before the update line becomes visible.
        VersionShift.Y = -28;
        UpdateText.Visibility = System.Windows.Visibility.Visible;
    }

    private void Card_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skips the zero-size pass that comes before layout, so an empty clip rectangle is never
        // set.
        if (sender is not FrameworkElement card || card.ActualWidth <= 0 || card.ActualHeight <= 0) return;
        card.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(card.RenderSize), 16, 16);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        // A zero handle means no native window exists yet, so there is no screen or DPI to read.
        if (hwnd == IntPtr.Zero) return;
        var wa = Screen.FromHandle(hwnd).WorkingArea;
        var dpi = GetDpiForWindow(hwnd);
        // Screen gives device pixels, while Left and Top are in 96-DPI units. Example: at 144 DPI
        // the scale is 1.5, so a 1920-wide working area becomes 1280, and a 400-wide window gets
        // Left = 0 + (1280 - 400) / 2 = 440. Any result below 96, including 0, uses a scale of 1.
        var scale = dpi >= 96 ? dpi / 96.0 : 1.0;
        Left = wa.Left / scale + (wa.Width / scale - Width) / 2;
        Top = wa.Top / scale + (wa.Height / scale - Height) / 2;
    }
}
