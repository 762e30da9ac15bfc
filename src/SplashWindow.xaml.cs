namespace CalmeFen;

using System.Windows;

/// <summary>
/// Startup window. Keep interaction minimal so startup logic owns lifecycle.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        CenterOnPrimaryWorkArea();

        // Splash title shows the bare assembly name, no version.
        string appName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name ?? "XSBoard";
        SplashTitleText.Text = appName;
        SplashBrandLine.Text = appName;
        SplashCopyrightText.Text = Localizer.GetString("settings.about_copyright");
        SplashStatusText.Text = Localizer.GetString("splash.starting");
        SplashVersionText.Text = AppVersionDisplay.GetDisplayVersionWithProfileSuffix();
    }

    public void ShowUpdateAvailable(string version)
    {
        // The localized pattern is formatted with the current culture, with the version in its
        // first placeholder.
        SplashUpdateText.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Localizer.GetString("splash.update_available"),
            version);
        // Moves the version text by the transform's Y offset before the update line is made
        // visible.
        SplashVersionShift.Y = -28.0;
        SplashUpdateText.Visibility = Visibility.Visible;
    }

    private void CenterOnPrimaryWorkArea()
    {
        Rect workArea = SystemParameters.WorkArea;
        // Uses the declared Width and Height, since no layout has run yet; a 1920-wide work area
        // at left 0 with a 480-wide window gives Left 720.
        Left = workArea.Left + (workArea.Width - Width) / 2.0;
        Top = workArea.Top + (workArea.Height - Height) / 2.0;
    }
}
