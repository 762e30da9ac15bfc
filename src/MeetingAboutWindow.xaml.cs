using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CalmeFen.Share;

namespace CalmeFen;

public partial class MeetingAboutWindow : Window
{
    /// <summary>Whether a session switch was requested from this dialog.</summary>
    public bool SessionSwitchRequested { get; private set; }
    /// <summary>A newer build was downloaded and started execution.</summary>
    public bool UpdateRestartRequested { get; private set; }
    /// <summary>
    /// True for the whole of AboutUpdateButton_Click, blocking re-entry and disabling the button.
    /// </summary>
    private bool _updateClickBusy;
    /// <summary>
    /// True only while a manual check started from the button is awaited; renders the button as
    /// checking.
    /// </summary>
    private bool _aboutRefreshBusy;
    /// <summary>
    /// Keeps the found-version label while an Available update is re-checked before download,
    /// instead of switching to checking.
    /// </summary>
    private bool _aboutHoldAvailableLabel;
    /// <summary>
    /// When set and no update is Available, the button offers a plain check; ApplyAboutEntryState
    /// sets it from the phase seen on opening.
    /// </summary>
    private bool _aboutManualCheck;

    public MeetingAboutWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            AppUpdateService.Changed -= OnAppUpdateChanged;
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Detached so the setup runs once even if Loaded fires again.
        Loaded -= OnLoaded;
        ApplyLanguage();
        if (AppUpdateService.IsEnabled)
        {
            AppUpdateService.Changed += OnAppUpdateChanged;
        }
        // Runs after ApplyLanguage, whose refresh used the initial flags, so the button is redrawn
        // once the entry state is known.
        ApplyAboutEntryState();
        LoadAppIcon();
        WireAboutVersionSessionSwitchTaps();
        BottomToolbarControl.WireButton(CloseButton, OnCloseClicked);
        BottomToolbarControl.WireButton(AboutUpdateButton, AboutUpdateButton_Click);
        // Supplies only the dialog's buttons that are not null.
        ClickGuard.AttachMeetingDialog(this, () =>
        {
            var buttons = new List<Button>();
            if (CloseButton != null)
            {
                buttons.Add(CloseButton);
            }
            if (AboutUpdateButton != null)
            {
                buttons.Add(AboutUpdateButton);
            }
            return buttons;
        });
        ShareDialogChrome.WireModalDialogCursorManagement(this);
        if (TitleBar != null)
        {
            ShareDialogChrome.WireTitleBarDrag(this, TitleBar);
        }
    }

    private void ApplyLanguage()
    {
        Title = Localizer.GetString("meeting.edge.about");
        if (TitleText != null)
        {
            TitleText.Text = Localizer.GetString("meeting.edge.about");
        }
        if (AboutAppName != null)
        {
            AboutAppName.Text = Localizer.GetString("settings.about_app_name");
        }
        if (AboutVersion != null)
        {
            // The localized text is a format string that receives the display version.
            AboutVersion.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Localizer.GetString("settings.about_version"),
                AppVersionDisplay.GetDisplayVersionWithProfileSuffix());
        }
        if (AboutBuilt != null)
        {
            AboutBuilt.Text = AppVersionDisplay.FormatBuildTimeLine();
        }
        if (AboutCopyright != null)
        {
            AboutCopyright.Text = Localizer.GetString("settings.about_copyright");
        }
        RefreshAboutUpdateUi();
    }

    public void AcceptDownloadedUpdate()
    {
        // Same exit as a confirmed install from the button: the flag tells the caller an update
        // was launched.
        UpdateRestartRequested = true;
        Close();
    }

    private void OnAppUpdateChanged()
    {
        // Changed can fire off the UI thread, so the call is re-posted to the dispatcher and runs
        // again there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnAppUpdateChanged);
            return;
        }
        // Ignores changes before the window is loaded or after it closes.
        if (!IsLoaded)
        {
            return;
        }
        RefreshAboutUpdateUi();
    }

    private void RefreshAboutUpdateUi()
    {
        if (AboutUpdateButton == null)
        {
            return;
        }

        if (!AppUpdateService.IsEnabled)
        {
            AboutUpdateButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Manual-check mode overrides the phase display unless an update is Available; only a
        // running click disables it.
        if (_aboutManualCheck
            && AppUpdateService.Current.Phase != AppUpdatePhase.Available)
        {
            AboutUpdateButton.Visibility = Visibility.Visible;
            AboutUpdateButton.Content = Localizer.GetString("settings.about_update_check");
            AboutUpdateButton.IsEnabled = !_updateClickBusy;
            AboutUpdateButton.Opacity = 1;
            AboutUpdateButton.Cursor = AboutUpdateButton.IsEnabled ? Cursors.Hand : Cursors.Arrow;
            return;
        }

        var view = AppUpdateService.Current;
        // Example: after clicking an Available update the hold flag is set, so during the forced
        // re-check (phase Checking) the button still names the remote version and stays disabled.
        var showFoundVersionLabel = _aboutHoldAvailableLabel
            && (view.Phase == AppUpdatePhase.Checking
                || view.Phase == AppUpdatePhase.Available)
            && !string.IsNullOrEmpty(view.RemoteVersion);
        var showFoundVersion = showFoundVersionLabel
            && !string.IsNullOrEmpty(view.RemoteVersion);
        // The checking label appears for a manual check in progress or any Checking phase not
        // covered by the held label.
        var refreshingStatus = !showFoundVersion
            && (_aboutRefreshBusy || view.Phase == AppUpdatePhase.Checking);
        var busyDownload = showFoundVersion
            || refreshingStatus
            || view.Phase == AppUpdatePhase.Downloading
            || view.Phase == AppUpdatePhase.Installing;
        // UpToDate and CheckFailed leave nothing to do: the button is disabled and dimmed to 0.45
        // opacity.
        var linkReady = !refreshingStatus
            && (view.Phase == AppUpdatePhase.UpToDate
                || view.Phase == AppUpdatePhase.CheckFailed);

        AboutUpdateButton.Visibility = Visibility.Visible;
        // Download progress is a fraction: 0.456 rounds to 46, and clamping to 0–100 makes 1.2
        // show 100.
        AboutUpdateButton.Content = showFoundVersion
            ? string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Localizer.GetString("settings.about_update_available"),
                view.RemoteVersion)
            : refreshingStatus
                ? Localizer.GetString("settings.about_update_checking")
                : view.Phase switch
                {
                    AppUpdatePhase.Checking => Localizer.GetString("settings.about_update_checking"),
                    AppUpdatePhase.UpToDate => Localizer.GetString("settings.about_update_current"),
                    AppUpdatePhase.CheckFailed => Localizer.GetString("settings.about_update_current"),
                    AppUpdatePhase.Available => string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localizer.GetString("settings.about_update_available"),
                        view.RemoteVersion),
                    AppUpdatePhase.Downloading => string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localizer.GetString("settings.about_update_downloading"),
                        (int)Math.Clamp(Math.Round(view.Progress * 100d), 0d, 100d)),
                    AppUpdatePhase.ReadyToInstall => Localizer.GetString("settings.about_update_now"),
                    AppUpdatePhase.DownloadFailed => Localizer.GetString("settings.about_update_failed"),
                    AppUpdatePhase.UacCancelled => Localizer.GetString("settings.about_update_uac_cancelled"),
                    AppUpdatePhase.Installing => Localizer.GetString("settings.about_update_installing"),
                    _ => Localizer.GetString("settings.about_update_check"),
                };
        // Outside manual mode and with no click running, this leaves the button enabled only for
        // Available without a held label, ReadyToInstall, DownloadFailed, UacCancelled and
        // unlisted phases.
        AboutUpdateButton.IsEnabled = !_updateClickBusy && !_aboutRefreshBusy
            && !busyDownload && !linkReady;
        AboutUpdateButton.Opacity = linkReady ? 0.45 : 1;
        AboutUpdateButton.Cursor = AboutUpdateButton.IsEnabled ? Cursors.Hand : Cursors.Arrow;
    }

    private void ApplyAboutEntryState()
    {
        // A running manual check keeps its own state, so entry handling is skipped.
        if (!AppUpdateService.IsEnabled || _aboutRefreshBusy)
        {
            return;
        }

        var view = AppUpdateService.Current;
        switch (view.Phase)
        {
            case AppUpdatePhase.DownloadFailed:
                // Turns off manual mode so the button shows the failure and a click restarts the
                // download.
                _aboutManualCheck = false;
                RefreshAboutUpdateUi();
                return;
            case AppUpdatePhase.Downloading:
            case AppUpdatePhase.ReadyToInstall:
            case AppUpdatePhase.Installing:
            case AppUpdatePhase.UacCancelled:
                // An active download or install keeps its phase label, and _aboutManualCheck is
                // left as it was.
                return;
        }

        // Any other phase, such as UpToDate or CheckFailed, turns the button into a plain check;
        // Available keeps the found-version label.
        _aboutManualCheck = view.Phase != AppUpdatePhase.Available;
        RefreshAboutUpdateUi();
    }

    private async void AboutUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (!AppUpdateService.IsEnabled || _updateClickBusy || _aboutRefreshBusy)
        {
            return;
        }

        // The manual flag is captured before it is cleared, so the finally block's redraw shows
        // the check's outcome rather than the check label again.
        _updateClickBusy = true;
        var manualCheck = _aboutManualCheck;
        if (manualCheck)
        {
            _aboutManualCheck = false;
            _aboutRefreshBusy = true;
        }
        // Redraws at once so the button disables, and shows checking for a manual check, before
        // any await.
        RefreshAboutUpdateUi();
        try
        {
            if (manualCheck)
            {
                await AppUpdateService.CheckNowAsync(forceCheck: false);
                return;
            }

            var view = AppUpdateService.Current;
            // A declined or failed launch keeps the dialog open; success closes it with
            // UpdateRestartRequested set, which also stops the finally block from redrawing.
            if (view.Phase is AppUpdatePhase.ReadyToInstall or AppUpdatePhase.Installing)
            {
                _aboutManualCheck = false;
                if (!await AppUpdateService.TryConfirmAndLaunchAsync())
                {
                    return;
                }
                UpdateRestartRequested = true;
                Close();
                return;
            }

            if (view.Phase is AppUpdatePhase.UpToDate or AppUpdatePhase.CheckFailed)
            {
                return;
            }

            if (view.Phase == AppUpdatePhase.Available)
            {
                _aboutHoldAvailableLabel = true;
                RefreshAboutUpdateUi();
                // Re-checks with force before downloading, and starts the download only if the
                // window is still open and the phase is still Available afterwards.
                await AppUpdateService.CheckNowAsync(forceCheck: true);
                if (IsLoaded && AppUpdateService.Current.Phase == AppUpdatePhase.Available)
                {
                    AppUpdateService.StartDownload();
                }
                return;
            }

            if (view.Phase == AppUpdatePhase.DownloadFailed)
            {
                // A failed download is retried directly without a new check.
                AppUpdateService.StartDownload();
                return;
            }

            // Remaining phases fall back to an ordinary check.
            await AppUpdateService.CheckNowAsync(forceCheck: false);
        }
        catch (Exception)
        {
            // A failed update action leaves the button in its current state.
        }
        finally
        {
            // All flags reset on every path, including a swallowed exception, so the button cannot
            // stay disabled.
            _updateClickBusy = false;
            _aboutRefreshBusy = false;
            _aboutHoldAvailableLabel = false;
            if (IsLoaded && !UpdateRestartRequested)
            {
                RefreshAboutUpdateUi();
            }
        }
    }

    private void LoadAppIcon()
    {
        // With no icon the window and image keep their defaults.
        var icon = AppBrandIcon.TryLoadImageSource();
        if (icon == null)
        {
            return;
        }
        if (AppIconImage != null)
        {
            AppIconImage.Source = icon;
        }
        try
        {
            // A failure here is ignored, and the in-dialog image set above still shows.
            Icon = icon;
        }
        catch
        {
            // The window keeps its default icon.
        }
    }

    /// <summary>
    /// Five taps on the version line, each within a second of the one before, ask to leave the
    /// meeting for the classroom (as the settings About tab's taps ask for the meeting): the window
    /// closes with SessionSwitchRequested set.
    /// </summary>
    private void WireAboutVersionSessionSwitchTaps() => AboutVersionTaps.Wire(AboutVersion, () =>
    {
        SessionSwitchRequested = true;
        Close();
    });

    private void OnCloseClicked(object sender, RoutedEventArgs e) => Close();

    private void Card_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skipped until the card has a positive size.
        if (sender is not FrameworkElement card || card.ActualWidth <= 0 || card.ActualHeight <= 0)
            return;
        // Clips the card to its current size with 16-pixel rounded corners, rebuilt on every
        // resize so the corners follow the new bounds.
        card.Clip = new RectangleGeometry(new Rect(card.RenderSize), 16, 16);
    }
}
