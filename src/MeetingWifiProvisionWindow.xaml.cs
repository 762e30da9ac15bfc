/*
 * Runs a three-step WPF wizard that writes one Wi-Fi network name and password into boards found
 * over USB or Bluetooth LE, and keeps a list of the written boards that reported a name and an
 * IPv4 address. On step 1 a 1.2-second timer drives RefreshBoardsAsync. Each scan is merged into
 * _boards by BoardChoice.Key, so the user's checks and any write results survive later scans, and
 * the rows are rebuilt only when their keys or titles change. Step 2 fills in the computer's
 * current network once. Step 3 runs WriteCheckedAsync, which writes each checked board that has
 * not yet succeeded, one at a time, by USB or BLE, and redraws the results after each board. The
 * flags _busy, _closed, _scanning and _suppressCheck and one cancellation source coordinate the
 * UI-thread handlers, the scan that is started and stopped on the thread pool, and closing the
 * window in the middle of a run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.HidDevice;
using CalmeFen.Share;

namespace CalmeFen;

/// <summary>
/// Wi-Fi setup wizard for boards. Step 1 lists boards attached by USB or advertising
/// over Bluetooth; step 2 takes the network name and password; step 3 writes the one
/// credential into every checked board and shows each board's result. Boards already
/// done are skipped on a retry; a credential failure sends Back to the password step,
/// any other failure back to the board list.
/// </summary>
public partial class MeetingWifiProvisionWindow : Window
{
    /// <summary>
    /// Source of the board lists, BLE scanning, connecting, pairing and the provisioning call
    /// itself; the constructor rejects null.
    /// </summary>
    private readonly DeviceManager _deviceManager;
    /// <summary>
    /// When true, ApplySettingsChrome restyles the card, and rail and row colours come from fixed
    /// brushes instead of the meeting theme resource.
    /// </summary>
    private readonly bool _settingsChrome;
    /// <summary>
    /// Current boards in scan order. MergeBoards replaces the contents but keeps the existing
    /// object for a board seen again, so Include, Succeeded, Error and ListedName carry across
    /// scans.
    /// </summary>
    private readonly List<BoardChoice> _boards = new();
    /// <summary>
    /// Drives RefreshBoardsAsync on step 1 only; ShowStep starts it there and stops it on other
    /// steps, and closing stops it.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// One token for the window's whole life: Cancel and closing trip it, and every write, wait and
    /// delay checks it. Once it is cancelled it stays cancelled, so no later write starts in this
    /// window.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Board that WriteCheckedAsync is working on, or null between boards. RenderResults compares
    /// against it by reference to show the spinner, and the catch block records an unexpected
    /// exception's message on it.
    /// </summary>
    private BoardChoice? _writing;
    /// <summary>
    /// 1 is picking boards, 2 is network name and password, 3 is writing and results; only ShowStep
    /// assigns it.
    /// </summary>
    private int _step = 1;
    /// <summary>
    /// Step that Back leads to from step 3. FinishRun sets 2 when any failure reads as a credential
    /// problem, otherwise 1.
    /// </summary>
    private int _backTarget = 1;
    /// <summary>
    /// True while a write run is in progress; it disables Back and Next and makes
    /// RefreshBoardsAsync return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once the window starts closing; the code checks it after each await so nothing more
    /// touches the boards or the UI.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Whether a BLE scan started by this window is still running; StartBleScanAsync and
    /// RequestStopBleScan keep it so a scan is not started twice or stopped when none runs.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Makes PrefillRouterOnce read the computer's current network only the first time step 2 is
    /// shown.
    /// </summary>
    private bool _prefilled;
    /// <summary>
    /// Which of the two password boxes is showing; CurrentPassword reads from that one.
    /// </summary>
    private bool _passVisible;
    /// <summary>
    /// True from FinishRun until the next ShowStep or write run; on step 3 it controls whether Next
    /// (labelled Done) and Back are shown.
    /// </summary>
    private bool _runFinished;
    /// <summary>
    /// Set around programmatic IsChecked changes so the check handlers ignore them and do not write
    /// back into Include or the Select all state.
    /// </summary>
    private bool _suppressCheck;
    /// <summary>
    /// Completes when the last requested scan stop has finished on the thread pool;
    /// WriteCheckedAsync awaits it before the first write.
    /// </summary>
    private Task _bleScanIdle = Task.CompletedTask;
    /// <summary>
    /// Passed in by the opener. The first refresh waits for it before using Bluetooth, and a null
    /// argument becomes an already completed task.
    /// </summary>
    private readonly Task _releaseBle;
    /// <summary>
    /// Re-entry guard for RefreshBoardsAsync. The timer can tick again while an earlier refresh is
    /// still awaiting, and that second call returns instead of overlapping; all access happens on
    /// the UI thread.
    /// </summary>
    private int _refreshing;
    /// <summary>
    /// Number of refreshes in a row that were scanning yet had no boards; RenderBoards hides the
    /// scanning text once it reaches 3.
    /// </summary>
    private int _emptyScans;
    /// <summary>
    /// Include value given to boards that appear for the first time. It follows the Select all box,
    /// so after the user clears that box, new arrivals start unchecked.
    /// </summary>
    private bool _includeNewBoards = true;
    /// <summary>
    /// Corner radius used for the card's clip; ApplySettingsChrome lowers it from 16 to 12 before
    /// the card is first sized.
    /// </summary>
    private double _cardRadius = 16;
    /// <summary>
    /// This brush and the two below stay null unless settings chrome is applied; code that reads
    /// them falls back to black or grey.
    /// </summary>
    private Brush? _settingsAccent;
    private Brush? _settingsSecondary;
    private Brush? _settingsTertiary;
    /// <summary>
    /// Key and title of every row last drawn. RenderBoards rebuilds the row controls only when this
    /// text changes, so a scan with the same result leaves the existing checkboxes in place.
    /// </summary>
    private string _boardSignature = string.Empty;

    /// <summary>
    /// Read-only view of the boards written successfully that also had a usable name and an IPv4
    /// address; RememberProvisioned appends to it during step 3.
    /// </summary>
    internal IReadOnlyList<ProvisionedBoard> ProvisionedBoards => _provisioned;
    // Every board written to, with the IPv4 address it reported on the new network.
    private readonly List<ProvisionedBoard> _provisioned = new();

    /// <summary>
    /// One board written successfully: its normalised instance name, the IPv4 address text it
    /// reported, and the signal strength and network name carried by the provisioning result.
    /// </summary>
    internal sealed class ProvisionedBoard
    {
        public string Name { get; init; } = string.Empty;
        public string Host { get; init; } = string.Empty;
        /// <summary>
        /// Null when the result carried no signal reading.
        /// </summary>
        public int? RssiDbm { get; init; }
        /// <summary>
        /// Trimmed network name from the result; null when that name was blank.
        /// </summary>
        public string? Ssid { get; init; }
    }

    /// <summary>
    /// settingsChrome switches to the settings-page look; releaseBle is a task that the first scan
    /// waits on before it uses Bluetooth.
    /// </summary>
    public MeetingWifiProvisionWindow(DeviceManager deviceManager, bool settingsChrome = false, Task? releaseBle = null)
    {
        _deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        _settingsChrome = settingsChrome;
        _releaseBle = releaseBle ?? Task.CompletedTask;
        // Builds the XAML tree, so it must run before any named control below is used.
        InitializeComponent();

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        // The handler awaits on the UI thread; when a tick overlaps a running refresh,
        // RefreshBoardsAsync's own guards make it return at once.
        _refreshTimer.Tick += async (_, _) => await RefreshBoardsAsync().ConfigureAwait(true);

        // Controls are wired in OnLoaded, which unsubscribes itself so a second Loaded cannot wire
        // the handlers twice.
        Loaded += OnLoaded;
        Closing += OnWindowClosing;
        if (_settingsChrome)
        {
            // Applied here, before the first SizeChanged, so the clip below already uses the
            // radius of 12.
            ApplySettingsChrome();
        }
        Card.SizeChanged += (_, _) =>
        {
            // Clips the card's content to its rounded outline. It is rebuilt on every size change
            // because the geometry holds fixed pixel sizes.
            Card.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, Card.ActualWidth, Card.ActualHeight), _cardRadius, _cardRadius);
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        ApplyLanguage();
        BottomToolbarControl.WireButton(BackButton, OnBackClicked);
        BottomToolbarControl.WireButton(CancelButton, OnCancelClicked);
        BottomToolbarControl.WireButton(NextButton, OnNextClicked);
        BottomToolbarControl.WireButton(OpenBluetoothButton, OnOpenBluetoothClicked);
        BottomToolbarControl.WireButton(PassRevealButton, OnPassRevealClicked);
        if (SelectAllBox is not null)
        {
            SelectAllBox.Checked += OnSelectAllChanged;
            SelectAllBox.Unchecked += OnSelectAllChanged;
        }

        // Attaches the shared dialog helpers for click handling, cursor handling and title-bar
        // dragging to this window.
        ClickGuard.AttachMeetingDialogTree(this);
        CalmeFen.Share.ShareDialogChrome.WireModalDialogCursorManagement(this);
        if (TitleBar is not null)
        {
            CalmeFen.Share.ShareDialogChrome.WireTitleBarDrag(this, TitleBar);
        }
        // Showing step 1 starts the refresh timer and the first scan.
        ShowStep(1);
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Set first, so any await that resumes after this point sees that the window is closing
        // and stops.
        _closed = true;
        _refreshTimer.Stop();
        try
        {
            // Cancelling wakes pending delays and the provisioning call. Any exception from Cancel
            // is swallowed so that closing always goes on.
            _cts.Cancel();
        }
        catch
        {
        }

        // Stops a scan this window started; the stop itself runs on the thread pool.
        RequestStopBleScan();
    }

    private void ApplyLanguage()
    {
        // Sets every caption from localisation keys; each named control is null-checked before it
        // is used.
        string title = Localizer.GetString("wifi.wizard.title");
        Title = title;
        if (TitleText is not null)
        {
            TitleText.Text = title;
        }
        if (RailPrepare is not null)
        {
            RailPrepare.Text = Localizer.GetString("wifi.wizard.step1");
        }
        if (RailNetwork is not null)
        {
            RailNetwork.Text = Localizer.GetString("wifi.wizard.step2");
        }
        if (RailDone is not null)
        {
            RailDone.Text = Localizer.GetString("wifi.wizard.step3");
        }
        if (SelectAllBox is not null)
        {
            SelectAllBox.Content = Localizer.GetString("wifi.wizard.select_all");
        }
        if (OpenBluetoothLabel is not null)
        {
            OpenBluetoothLabel.Text = Localizer.GetString("wifi.wizard.open_bluetooth");
        }
        if (BluetoothOffText is not null)
        {
            BluetoothOffText.Text = Localizer.GetString("wifi.wizard.bluetooth_off");
        }
        if (ScanningText is not null)
        {
            ScanningText.Text = Localizer.GetString("wifi.wizard.scanning");
        }
        if (NoneText is not null)
        {
            NoneText.Text = Localizer.GetString("wifi.wizard.none");
        }
        if (SsidLabel is not null)
        {
            SsidLabel.Text = Localizer.GetString("wifi.wizard.ssid");
        }
        if (PassLabel is not null)
        {
            PassLabel.Text = Localizer.GetString("wifi.wizard.password");
        }
        if (DoneHint is not null)
        {
            // Chooses the singular or plural hint from how many boards are checked, through
            // BoardHint.
            DoneHint.Text = BoardHint("wifi.wizard.done_hint_one", "wifi.wizard.done_hint");
        }
        if (BackLabel is not null)
        {
            BackLabel.Text = Localizer.GetString("wifi.wizard.back");
        }
        if (CancelLabel is not null)
        {
            CancelLabel.Text = Localizer.GetString("dialog.cancel");
        }
        // Refreshes the rail and the button captions, which depend on the step as well as on the
        // language.
        UpdateStepChrome();
    }

    private void ShowStep(int step)
    {
        _step = step;
        // Only the done step styles failed cards; leaving it must not keep stale
        // red text from the previous run.
        _runFinished = false;
        if (Step1Panel is not null)
        {
            Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (Step2Panel is not null)
        {
            Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        }
        if (Step3Panel is not null)
        {
            Step3Panel.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Clears any validation message left from the previous step.
        SetStatus(string.Empty);
        if (step == 1)
        {
            // Entering step 1 resets the empty-scan count, so the scanning text shows again before
            // the "no boards" text can appear.
            _emptyScans = 0;
            if (!_refreshTimer.IsEnabled)
            {
                _refreshTimer.Start();
            }
            // Refreshes at once instead of waiting 1.2 s for the first tick. The task is discarded
            // because RefreshBoardsAsync guards against overlapping calls itself.
            _ = RefreshBoardsAsync();
        }
        else
        {
            // Leaving step 1 stops the periodic refresh and the BLE scan; the stop task is kept in
            // _bleScanIdle for the write step to await.
            _refreshTimer.Stop();
            RequestStopBleScan();
        }
        if (step == 2)
        {
            // Fills only once per window and only into empty boxes, so going Back to step 2 keeps
            // what the user typed.
            PrefillRouterOnce();
        }
        UpdateStepChrome();
    }

    private void UpdateStepChrome()
    {
        // Each rail entry is styled from _step as the current step, a passed step or a step still
        // ahead.
        StyleRail(RailPrepare, RailPrepareLine, 1);
        StyleRail(RailNetwork, RailNetworkLine, 2);
        StyleRail(RailDone, RailDoneLine, 3);

        if (BackButton is not null)
        {
            // On the done step Back returns the user to correct, so it appears once
            // the run has finished with a failed board to correct.
            bool backVisible = _step == 2 || (_step == 3 && _runFinished && HasFailure());
            BackButton.Visibility = backVisible ? Visibility.Visible : Visibility.Collapsed;
            BackButton.IsEnabled = !_busy;
        }
        if (NextButton is not null)
        {
            // On step 3, Next (labelled Done) appears only after the run ends, so the dialog
            // cannot be confirmed during a write.
            bool nextVisible = _step != 3 || _runFinished;
            NextButton.Visibility = nextVisible ? Visibility.Visible : Visibility.Collapsed;
            NextButton.IsEnabled = !_busy;
        }
        if (NextLabel is not null)
        {
            NextLabel.Text = _step == 3 ? Localizer.GetString("wifi.wizard.done") : Localizer.GetString("wifi.wizard.next");
        }
    }

    /// <summary>
    /// Base styling: the current step is semibold at full opacity, a passed step 0.55 and a later
    /// step 0.35, and only the current step's underline is visible. For example, on step 2 step 1
    /// gets 0.55, step 2 gets 1 and step 3 gets 0.35.
    /// </summary>
    private static void StyleRail(TextBlock? block, Border? line, int index, int step)
    {
        if (block is null)
        {
            return;
        }

        bool current = step == index;
        bool done = step > index;
        block.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        block.Opacity = current ? 1 : done ? 0.55 : 0.35;
        if (line is not null)
        {
            line.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Applies the base styling, then in settings chrome replaces the opacity levels with colours:
    /// accent for the current step, secondary grey for passed steps and tertiary grey for later
    /// ones.
    /// </summary>
    private void StyleRail(TextBlock? block, Border? line, int index)
    {
        StyleRail(block, line, index, _step);
        if (!_settingsChrome || block is null)
        {
            return;
        }

        bool current = _step == index;
        bool done = _step > index;
        block.Opacity = 1;
        block.Foreground = current
            ? (_settingsAccent ?? Brushes.Black)
            : done
                ? (_settingsSecondary ?? Brushes.Gray)
                : (_settingsTertiary ?? Brushes.Gray);
        // The underline takes the accent colour whenever one is set.
        if (line is not null && _settingsAccent is not null)
        {
            line.Background = _settingsAccent;
        }
    }

    /// <summary>
    /// Switches the window to the flat settings-page look: fixed colours, a 520-wide white card
    /// with a 1-pixel border, the shadow drawn by the shell instead of the card, a grey title bar
    /// and footer strip, and plain input boxes. The constructor calls it before the language and
    /// the layout are applied.
    /// </summary>
    private void ApplySettingsChrome()
    {
        _cardRadius = 12;
        _settingsAccent = Freeze(Color.FromRgb(0, 103, 192));
        _settingsSecondary = Freeze(Color.FromRgb(107, 107, 107));
        _settingsTertiary = Freeze(Color.FromRgb(142, 142, 142));

        // Make room for shadow outside the card.
        if (WindowShell is not null)
        {
            WindowShell.Margin = new Thickness(12);
        }
        if (ShadowPlate is not null)
        {
            ShadowPlate.Visibility = Visibility.Collapsed;
        }
        if (GlassShine is not null)
        {
            GlassShine.Visibility = Visibility.Collapsed;
        }
        if (GlassShade is not null)
        {
            GlassShade.Visibility = Visibility.Collapsed;
        }

        // The shell paints the shadow so the card stays a plain plate.
        Card.Width = 520;
        Card.CornerRadius = new CornerRadius(12);
        Card.Background = Brushes.White;
        Card.BorderBrush = Freeze(Color.FromRgb(204, 204, 204));
        Card.BorderThickness = new Thickness(1);
        // Removes the card's own effect, since the shell now carries the shadow.
        Card.Effect = null;
        if (WindowShell is not null)
        {
            WindowShell.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 20,
                ShadowDepth = 2,
                Opacity = 0.28,
                Direction = 270
            };
        }

        // Title bar flush with the plate's top edge.
        if (TitleBarHost is not null)
        {
            TitleBarHost.MinHeight = 44;
        }
        if (TitleBar is not null)
        {
            TitleBar.Background = Freeze(Color.FromRgb(243, 243, 243));
            TitleBar.BorderBrush = Freeze(Color.FromRgb(224, 224, 224));
            TitleBar.BorderThickness = new Thickness(0, 0, 0, 1);
            TitleBar.MinHeight = 44;
        }
        if (TitleText is not null)
        {
            TitleText.FontSize = 20;
            TitleText.FontWeight = FontWeights.Normal;
            TitleText.Margin = new Thickness(20, 0, 20, 0);
            TitleText.VerticalAlignment = VerticalAlignment.Center;
            TitleText.Foreground = Brushes.Black;
        }
        if (BodyStack is not null)
        {
            BodyStack.Margin = new Thickness(20, 12, 20, 0);
        }

        // The footer spans the full card width on a light grey strip.
        if (FooterBar is not null)
        {
            // The negative side margins push the footer 20 pixels past its container on each side.
            FooterBar.Margin = new Thickness(-20, 16, -20, 0);
            FooterBar.Background = Freeze(Color.FromRgb(248, 248, 248));
        }

        // Next gets the accent style; the other buttons get the plain dialog style.
        UseSettingsButton(CancelButton, false);
        UseSettingsButton(BackButton, false);
        UseSettingsButton(NextButton, true);
        UseSettingsButton(OpenBluetoothButton, false);
        if (CancelButton is not null)
        {
            CancelButton.Margin = new Thickness(20, 12, 0, 12);
        }
        if (BackButton is not null)
        {
            BackButton.Margin = new Thickness(0, 12, 10, 12);
        }
        if (NextButton is not null)
        {
            NextButton.Margin = new Thickness(0, 12, 20, 12);
        }

        SetForeground(SsidLabel, _settingsSecondary);
        SetForeground(PassLabel, _settingsSecondary);
        SetForeground(StatusText, _settingsTertiary);
        SetForeground(DoneHint, _settingsSecondary);
        SetForeground(ScanningText, _settingsTertiary);
        SetForeground(NoneText, _settingsSecondary);
        SetForeground(BluetoothOffText, _settingsSecondary);
        SetForeground(RailArrow1, _settingsTertiary);
        SetForeground(RailArrow2, _settingsTertiary);
        if (RailArrow1 is not null)
        {
            RailArrow1.Opacity = 1;
        }
        if (RailArrow2 is not null)
        {
            RailArrow2.Opacity = 1;
        }
        if (SelectAllBox is not null)
        {
            SelectAllBox.Foreground = Brushes.Black;
        }
        if (PassRevealIcon is not null && _settingsSecondary is not null)
        {
            PassRevealIcon.Foreground = _settingsSecondary;
        }
        // Plain text boxes; the password box keeps room for the eye button.
        ClearGlassInput(SsidBox);
        ClearGlassInput(PassPlainBox);
        if (PassBox is not null)
        {
            PassBox.Style = null;
            // 36 pixels of right padding versus 6 for the plain text boxes, so typed text does not
            // run under the reveal button.
            PassBox.Padding = new Thickness(6, 4, 36, 4);
        }
    }

    /// <summary>
    /// A frozen brush cannot be changed, so one instance can be shared by many elements.
    /// </summary>
    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static void SetForeground(TextBlock? block, Brush? brush)
    {
        if (block is not null && brush is not null)
        {
            block.Foreground = brush;
        }
    }

    /// <summary>
    /// Removing the style gives the box the default TextBox look, with 6 pixels of padding at the
    /// sides and 4 at top and bottom.
    /// </summary>
    private static void ClearGlassInput(TextBox? box)
    {
        if (box is null)
        {
            return;
        }

        box.Style = null;
        box.Padding = new Thickness(6, 4, 6, 4);
    }

    /// <summary>
    /// If the named style is not found, the button keeps its current style.
    /// </summary>
    private void UseSettingsButton(Button? button, bool accent)
    {
        if (button is null)
        {
            return;
        }
        if (TryFindResource(accent ? "DefaultButtonStyle" : "DialogButtonStyle") is Style style)
        {
            button.Style = style;
        }
        // The label keeps its own brush instead of recolouring on hover.
        if (button.Content is TextBlock label)
        {
            label.Foreground = accent
                ? (System.Windows.Media.Brush?)FindResource("AppAccentForegroundBrush") ?? Brushes.White
                : (System.Windows.Media.Brush?)FindResource("AppTextBrush") ?? Brushes.Black;
        }
    }

    private void OnBackClicked(object sender, RoutedEventArgs e)
    {
        // Back is ignored during a write and after closing has begun.
        if (_busy || _closed)
        {
            return;
        }
        // Back always means "leave this step without finishing it": on step 2 it
        // returns to the picks, on step 3 — only visible while there is something
        // left to correct — to wherever the failures point.
        if (_step == 2)
        {
            ShowStep(1);
            return;
        }
        if (_step == 3)
        {
            // Goes to step 2 when a failure looked like a wrong password or SSID, otherwise to
            // step 1 to change the picks.
            ShowStep(_backTarget);
        }
    }

    /// <summary>
    /// Cancelling first makes a running write stop at its next check; Close then raises Closing,
    /// which cancels again and stops the scan.
    /// </summary>
    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            _cts.Cancel();
        }
        catch
        {
        }
        Close();
    }

    /// <summary>
    /// An async void event handler: the write runs on the UI thread, and while it runs _busy blocks
    /// further clicks.
    /// </summary>
    private async void OnNextClicked(object sender, RoutedEventArgs e)
    {
        if (_busy || _closed)
        {
            return;
        }
        if (_step == 3)
        {
            // Setting DialogResult ends the modal dialog with a true result.
            DialogResult = true;
            return;
        }
        if (_step == 1)
        {
            // At least one board must be checked to move on.
            if (!AnyIncluded())
            {
                SetStatus(Localizer.GetString("wifi.wizard.pick"));
                return;
            }
            ShowStep(2);
            return;
        }
        if (_step != 2)
        {
            return;
        }

        // The SSID is trimmed, but the password is used exactly as typed, spaces included.
        string ssid = SsidBox?.Text?.Trim() ?? string.Empty;
        string password = CurrentPassword();
        if (ssid.Length == 0 || password.Length == 0)
        {
            SetStatus(Localizer.GetString("wifi.wizard.credentials"));
            return;
        }
        // Showing step 3 first stops the timer and the scan and brings up the results panel before
        // the run starts.
        ShowStep(3);
        await WriteCheckedAsync(ssid, password).ConfigureAwait(true);
    }

    private void OnOpenBluetoothClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the Windows Bluetooth settings page through the ms-settings URI; a failure is
            // shown in the status line.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "ms-settings:bluetooth",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    // ===== selection =====

    private void OnSelectAllChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes that SyncSelectAllBox makes itself.
        if (_suppressCheck || SelectAllBox is null)
        {
            return;
        }
        bool include = SelectAllBox.IsChecked == true;
        // Remembered so that boards found later follow the same choice.
        _includeNewBoards = include;
        foreach (BoardChoice board in _boards)
        {
            board.Include = include;
        }
        // Updates the existing rows in place instead of rebuilding them.
        SyncBoardChecks();
    }

    private void OnBoardChecked(object sender, RoutedEventArgs e)
    {
        if (_suppressCheck)
        {
            return;
        }
        // LiveBoard makes the check land on the object now in _boards, not on one left from an
        // earlier scan.
        BoardChoice? board = LiveBoard(sender);
        if (board is not null)
        {
            board.Include = true;
        }
        // The Select all box then shows whether every board is checked.
        SyncSelectAllBox();
    }

    private void OnBoardUnchecked(object sender, RoutedEventArgs e)
    {
        if (_suppressCheck)
        {
            return;
        }
        BoardChoice? board = LiveBoard(sender);
        if (board is not null)
        {
            board.Include = false;
        }
        SyncSelectAllBox();
    }

    // The scan may have replaced the rows' objects; find the current object for the
    // same board instead of trusting the one the checkbox still carries.
    private BoardChoice? LiveBoard(object sender)
    {
        if (sender is not CheckBox { Tag: BoardChoice held })
        {
            return null;
        }
        foreach (BoardChoice board in _boards)
        {
            if (board.Key == held.Key)
            {
                return board;
            }
        }
        // If the board is no longer listed, the held object is returned, and the change affects
        // only that detached object.
        return held;
    }

    // ===== work =====

    private void PrefillRouterOnce()
    {
        if (_prefilled)
        {
            return;
        }
        _prefilled = true;
        // Reads the network the computer is connected to; either field of the result may be empty.
        LocalWlanCredentials.Result current = LocalWlanCredentials.TryReadCurrent();
        if (SsidBox is not null && string.IsNullOrWhiteSpace(SsidBox.Text) && !string.IsNullOrWhiteSpace(current.Ssid))
        {
            SsidBox.Text = current.Ssid;
        }
        // The password is filled in only when the user has not typed one.
        if (!string.IsNullOrEmpty(current.Password) && string.IsNullOrEmpty(CurrentPassword()))
        {
            SetPassword(current.Password);
        }
    }

    private string CurrentPassword()
    {
        return _passVisible ? (PassPlainBox?.Text ?? string.Empty) : (PassBox?.Password ?? string.Empty);
    }

    /// <summary>
    /// Both boxes are set, so whichever one is shown next holds the value.
    /// </summary>
    private void SetPassword(string password)
    {
        if (PassBox is not null)
        {
            PassBox.Password = password ?? string.Empty;
        }
        if (PassPlainBox is not null)
        {
            PassPlainBox.Text = password ?? string.Empty;
        }
    }

    /// <summary>
    /// Copies the text into the box about to be shown before swapping them, so toggling keeps what
    /// was typed.
    /// </summary>
    private void OnPassRevealClicked(object sender, RoutedEventArgs e)
    {
        if (_passVisible)
        {
            if (PassBox is not null)
            {
                PassBox.Password = PassPlainBox?.Text ?? string.Empty;
            }
            _passVisible = false;
        }
        else
        {
            if (PassPlainBox is not null)
            {
                PassPlainBox.Text = PassBox?.Password ?? string.Empty;
            }
            _passVisible = true;
        }
        if (PassBox is not null)
        {
            PassBox.Visibility = _passVisible ? Visibility.Collapsed : Visibility.Visible;
        }
        if (PassPlainBox is not null)
        {
            PassPlainBox.Visibility = _passVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        if (PassRevealIcon is not null)
        {
            PassRevealIcon.Icon = _passVisible ? "eye_off" : "eye";
        }
    }

    // ===== scan =====

    private async Task RefreshBoardsAsync()
    {
        // Only step 1 scans, never during a write, and never two refreshes at once.
        if (_closed || _step != 1 || _busy || _refreshing != 0)
        {
            return;
        }
        _refreshing = 1;
        try
        {
            // Whoever opened this window may still be releasing the radio; show
            // "scanning" until that is done.
            if (!_releaseBle.IsCompleted)
            {
                if (ScanningText is not null)
                {
                    ScanningText.Visibility = Visibility.Visible;
                }
                try
                {
                    // If that task is cancelled, it counts as finished.
                    await _releaseBle.ConfigureAwait(true);
                }
                catch (OperationCanceledException)
                {
                }
                // Rechecked after every await, because the user may have left step 1 or closed the
                // window in the meantime.
                if (_closed || _step != 1)
                {
                    return;
                }
            }

            // With BLE disabled, radioOn stays true, no scan runs and only USB boards are listed.
            bool bleEnabled = C3Wireless.Enabled;
            bool radioOn = true;
            if (bleEnabled)
            {
                radioOn = await IsBluetoothRadioOnAsync().ConfigureAwait(true);
            }
            if (_closed || _step != 1)
            {
                return;
            }

            // Let go of any GATT session still held before looking at the air.
            await DropHeldBleAsync().ConfigureAwait(true);
            if (_closed || _step != 1)
            {
                return;
            }

            // USB boards come first in the list, then the nearby BLE boards in snapshot order.
            List<BoardChoice> found = FindInsertedUsb();
            bool hasUsb = found.Count > 0;
            bool showBluetoothOff = bleEnabled && !radioOn;
            bool scanning = false;

            // Do not start a BLE scan while Bluetooth is off.
            if (bleEnabled && radioOn && await StartBleScanAsync().ConfigureAwait(true))
            {
                scanning = true;
                IReadOnlyList<BlePairingDeviceItem> pairedItems;
                try
                {
                    // If this call fails, no board is marked as previously paired.
                    pairedItems = await _deviceManager.GetPairedXsBoardsAsync().ConfigureAwait(true);
                }
                catch
                {
                    pairedItems = Array.Empty<BlePairingDeviceItem>();
                }
                if (_closed || _step != 1)
                {
                    return;
                }
                // Addresses of the paired boards, used only to set WasPaired on the nearby
                // entries.
                var paired = new HashSet<ulong>();
                foreach (BlePairingDeviceItem p in pairedItems)
                {
                    if (p is not null && p.BluetoothAddress != 0)
                    {
                        paired.Add(p.BluetoothAddress);
                    }
                }
                // Nearby entries with address 0 are skipped.
                foreach (BlePairingDeviceItem n in _deviceManager.GetBlePairingNearbySnapshot())
                {
                    if (n is not null && n.BluetoothAddress != 0)
                    {
                        found.Add(ToBleChoice(n, paired.Contains(n.BluetoothAddress)));
                    }
                }
            }
            else
            {
                if (bleEnabled && radioOn)
                {
                    // The radio reads as on but would not scan — say so instead of
                    // "no board found".
                    showBluetoothOff = true;
                }
                // Stops any scan left running once scanning is off or could not start.
                RequestStopBleScan();
            }

            if (_closed || _step != 1)
            {
                return;
            }
            MergeBoards(found);
            RenderBoards(hasUsb, bleEnabled, showBluetoothOff, scanning);
        }
        finally
        {
            _refreshing = 0;
        }
    }

    /// <summary>
    /// The title falls back to the address text when the advertised name is blank.
    /// </summary>
    private static BoardChoice ToBleChoice(BlePairingDeviceItem item, bool wasPaired)
    {
        return new BoardChoice
        {
            Title = string.IsNullOrWhiteSpace(item.Name) ? item.AddressDisplay : item.Name.Trim(),
            BleAddress = item.BluetoothAddress,
            BleName = item.Name,
            WasPaired = wasPaired
        };
    }

    /// <summary>
    /// Returns true as soon as any Bluetooth radio reports On, and false when Bluetooth radios
    /// exist but none is on.
    /// </summary>
    private static async Task<bool> IsBluetoothRadioOnAsync()
    {
        try
        {
            IReadOnlyList<Windows.Devices.Radios.Radio> radios = await Windows.Devices.Radios.Radio.GetRadiosAsync();
            bool sawBluetooth = false;
            foreach (Windows.Devices.Radios.Radio r in radios)
            {
                if (r.Kind == Windows.Devices.Radios.RadioKind.Bluetooth)
                {
                    sawBluetooth = true;
                    if (r.State == Windows.Devices.Radios.RadioState.On)
                    {
                        return true;
                    }
                }
            }
            // No Bluetooth radio object visible → do not false-negative.
            return !sawBluetooth;
        }
        catch
        {
            // An error counts as on, so a failed query never stops the scan.
            return true;
        }
    }

    /// <summary>
    /// Only wired device paths count as an inserted board; Wi-Fi and BLE paths are skipped.
    /// </summary>
    private List<BoardChoice> FindInsertedUsb()
    {
        var list = new List<BoardChoice>();
        foreach (HidDeviceInfo? info in _deviceManager.GetConnectedDeviceList())
        {
            if (info is null || !info.IsConnected || string.IsNullOrEmpty(info.DevicePath))
            {
                continue;
            }
            if (WifiDeviceManager.IsWifiDevicePath(info.DevicePath) || BleXsGattConstants.IsBleDevicePath(info.DevicePath))
            {
                continue;
            }
            // A product with no name falls back to the localised USB tag as its title.
            string name = string.IsNullOrWhiteSpace(info.ProductName)
                ? Localizer.GetString("wifi.wizard.tag_usb")
                : info.ProductName.Trim();
            list.Add(new BoardChoice { IsUsb = true, Title = name, UsbPath = info.DevicePath });
        }
        return list;
    }

    /// <summary>
    /// For example, with previous [usb:A checked] and found [usb:A, ble:1F] while _includeNewBoards
    /// is false, usb:A keeps its object and its check and takes the fresh title, ble:1F is added
    /// unchecked, and any board missing from found is dropped together with its results.
    /// </summary>
    private void MergeBoards(List<BoardChoice> found)
    {
        var previous = new Dictionary<string, BoardChoice>(StringComparer.Ordinal);
        foreach (BoardChoice c in _boards)
        {
            previous[c.Key] = c;
        }
        var merged = new List<BoardChoice>();
        foreach (BoardChoice fresh in found)
        {
            if (previous.TryGetValue(fresh.Key, out BoardChoice? kept))
            {
                kept.Title = fresh.Title;
                kept.WasPaired = fresh.WasPaired;
                merged.Add(kept);
            }
            else
            {
                fresh.Include = _includeNewBoards;
                merged.Add(fresh);
            }
        }
        _boards.Clear();
        _boards.AddRange(merged);
    }

    private void RenderBoards(bool hasUsb, bool bleEnabled, bool bluetoothOff, bool scanning)
    {
        // Bluetooth off with no cable is a real dead end on its own; a cable in hand
        // is not, the USB answers alone.
        bool bluetoothBlocked = bluetoothOff && !hasUsb;
        // One empty scan is not proof of an empty room: keep showing "scanning" until
        // several looks in a row came back empty.
        if (scanning && _boards.Count == 0)
        {
            _emptyScans++;
        }
        else
        {
            _emptyScans = 0;
        }
        // For example, scanning refreshes with no boards raise the count to 1, then 2, then 3; the
        // text shows after the first two and hides after the third, which lets NoneText appear.
        bool scanningVisible = scanning && _boards.Count == 0 && _emptyScans < 3;

        if (BluetoothOffText is not null)
        {
            BluetoothOffText.Visibility = bluetoothOff ? Visibility.Visible : Visibility.Collapsed;
        }
        if (OpenBluetoothButton is not null)
        {
            OpenBluetoothButton.Visibility = bluetoothOff ? Visibility.Visible : Visibility.Collapsed;
        }
        if (ScanningText is not null)
        {
            ScanningText.Visibility = scanningVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        if (NoneText is not null)
        {
            // The empty message shows only when nothing was found, Bluetooth is not reported off,
            // some source could answer and the scanning text is hidden.
            bool showEmpty = _boards.Count == 0 && !bluetoothBlocked && (hasUsb || bleEnabled) && !scanningVisible && !bluetoothOff;
            NoneText.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        // Checks are synced before the signature test, so an unchanged list still shows the
        // current Include values.
        SyncSelectAllBox();
        SyncBoardChecks();

        var rowSignature = new System.Text.StringBuilder();
        foreach (BoardChoice board in _boards)
        {
            // Each board adds one line, for example "ble:1F", a tab, its title and a newline.
            rowSignature.Append(board.Key).Append('\t').Append(board.Title).Append('\n');
        }
        string signature = rowSignature.ToString();
        if (signature == _boardSignature)
        {
            return;
        }
        _boardSignature = signature;

        if (BoardList is null)
        {
            return;
        }
        BoardList.Children.Clear();
        // Settings chrome uses black and tertiary grey; otherwise both brushes come from the
        // theme's chip label brush.
        var primaryBrush = _settingsChrome
            ? Brushes.Black
            : TryFindResource("MeetingChipLabelBrush") as Brush ?? Brushes.Black;
        var secondaryBrush = _settingsChrome
            ? _settingsTertiary ?? Brushes.Gray
            : primaryBrush;
        foreach (BoardChoice board in _boards)
        {
            var row = new Grid
            {
                Margin = new Thickness(0, 4, 0, 4)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var box = new CheckBox
            {
                Content = board.Title,
                Tag = board,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = primaryBrush
            };
            // The handlers are attached before IsChecked is set, so only the suppress flag stops
            // the initial value from reaching OnBoardChecked.
            box.Checked += OnBoardChecked;
            box.Unchecked += OnBoardUnchecked;
            _suppressCheck = true;
            box.IsChecked = board.Include;
            _suppressCheck = false;

            var tag = new TextBlock
            {
                Text = Localizer.GetString(board.IsUsb ? "wifi.wizard.tag_usb" : "wifi.wizard.tag_nearby"),
                FontSize = 12,
                Opacity = _settingsChrome ? 1 : 0.55,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Foreground = secondaryBrush
            };
            Grid.SetColumn(tag, 1);

            row.Children.Add(box);
            row.Children.Add(tag);
            BoardList.Children.Add(row);
        }
    }

    private void SyncSelectAllBox()
    {
        if (SelectAllBox is null)
        {
            return;
        }
        SelectAllBox.Visibility = _boards.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _suppressCheck = true;
        // Checked only when there is at least one board and every board is included; an empty list
        // shows as unchecked.
        SelectAllBox.IsChecked = _boards.Count > 0 && _boards.TrueForAll(b => b.Include);
        _suppressCheck = false;
    }

    private void SyncBoardChecks()
    {
        if (BoardList is null)
        {
            return;
        }
        foreach (object child in BoardList.Children)
        {
            if (child is not Grid row)
            {
                continue;
            }
            CheckBox? box = null;
            // Uses the last CheckBox in the row; rows built by RenderBoards hold exactly one.
            foreach (object element in row.Children)
            {
                if (element is CheckBox cb)
                {
                    box = cb;
                }
            }
            if (box?.Tag is not BoardChoice shown)
            {
                continue;
            }
            // Point the row at the current object for its board: a scan may already
            // have replaced the one the row was built from.
            BoardChoice? live = null;
            foreach (BoardChoice c in _boards)
            {
                if (c.Key == shown.Key)
                {
                    live = c;
                    break;
                }
            }
            if (live is null)
            {
                continue;
            }
            _suppressCheck = true;
            box.Tag = live;
            box.IsChecked = live.Include;
            _suppressCheck = false;
        }
    }

    private bool AnyIncluded()
    {
        foreach (BoardChoice board in _boards)
        {
            if (board.Include)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Zero or one checked board picks oneKey; two or more pick manyKey.
    /// </summary>
    private string BoardHint(string oneKey, string manyKey)
    {
        int included = 0;
        foreach (BoardChoice board in _boards)
        {
            if (board.Include)
            {
                included++;
            }
        }
        return Localizer.GetString(included <= 1 ? oneKey : manyKey);
    }

    /// <summary>
    /// Counts any checked board without success, including boards never written because the run was
    /// cancelled.
    /// </summary>
    private bool HasFailure()
    {
        foreach (BoardChoice board in _boards)
        {
            if (board.Include && !board.Succeeded)
            {
                return true;
            }
        }
        return false;
    }

    // ===== write =====

    private async Task WriteCheckedAsync(string ssid, string password)
    {
        // Only checked boards that have not yet succeeded are queued, so a retry rewrites just the
        // failures.
        var queue = new List<BoardChoice>();
        foreach (BoardChoice board in _boards)
        {
            if (board.Include && !board.Succeeded)
            {
                // A retry replaces whatever this board failed with; the old verdict
                // must not stay on screen until the new one lands.
                board.Error = null;
                queue.Add(board);
            }
        }
        // _busy is set before the first await, so Back, Next and refreshes are blocked for the
        // whole run.
        _busy = true;
        _runFinished = false;
        _writing = null;
        if (DoneHint is not null)
        {
            DoneHint.Text = BoardHint("wifi.wizard.writing_hint_one", "wifi.wizard.writing_hint");
            DoneHint.Visibility = Visibility.Visible;
        }
        UpdateStepChrome();
        // Draws every checked board: those already done as OK, the queued ones as waiting.
        RenderResults();

        try
        {
            // Lets the waiting list paint before any slow device work begins.
            await PresentWritingFrameAsync().ConfigureAwait(true);
            if (_closed || _cts.IsCancellationRequested)
            {
                return;
            }
            if (queue.Count == 0)
            {
                // Every checked board is already written; the run just finishes.
                return;
            }
            // Let the step-1 scan finish stopping before any write starts.
            try
            {
                // Any exception from the stop is ignored; only its completion matters here.
                await _bleScanIdle.ConfigureAwait(true);
            }
            catch
            {
            }
            if (_closed || _cts.IsCancellationRequested)
            {
                return;
            }
            foreach (BoardChoice board in queue)
            {
                if (_closed || _cts.IsCancellationRequested)
                {
                    return;
                }
                _writing = board;
                RenderResults();
                // Lets the spinner for this board paint before the write call holds the UI thread
                // up.
                await PresentWritingFrameAsync().ConfigureAwait(true);
                // USB boards are written through their device path; BLE boards by connecting to
                // their address.
                string? error = board.IsUsb
                    ? await WriteUsbAsync(board, ssid, password).ConfigureAwait(true)
                    : await WriteBleAsync(board, ssid, password).ConfigureAwait(true);
                // A close or cancel during the write leaves the board's state as it was and ends
                // the run.
                if (_closed || _cts.IsCancellationRequested)
                {
                    return;
                }
                if (error is null)
                {
                    board.Succeeded = true;
                    board.Error = null;
                }
                else
                {
                    // The failure text stays on the board until the next run clears it before
                    // retrying.
                    board.Error = error;
                }
                _writing = null;
                RenderResults();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // After closing begins, nothing more is written to the UI.
            if (_closed)
            {
                return;
            }
            // Keeps an error the board already has; otherwise records the exception message so the
            // row shows a failure instead of waiting.
            if (_writing is not null && string.IsNullOrWhiteSpace(_writing.Error))
            {
                _writing.Error = ex.Message;
            }
        }
        finally
        {
            // The finally block runs on every exit, including the early returns above; FinishRun
            // is skipped only when the window is closing.
            _writing = null;
            if (!_closed)
            {
                FinishRun();
            }
        }
    }

    private void FinishRun()
    {
        _busy = false;
        _runFinished = true;
        _writing = null;
        bool credentialProblem = false;
        foreach (BoardChoice board in _boards)
        {
            // For example, if one board failed with a message mentioning the password and another
            // with the unreachable text, credentialProblem becomes true and Back leads to step 2.
            if (board.Include && !board.Succeeded && !string.IsNullOrWhiteSpace(board.Error) && IsCredentialProblem(board.Error))
            {
                credentialProblem = true;
            }
        }
        _backTarget = credentialProblem ? 2 : 1;
        if (DoneHint is not null)
        {
            DoneHint.Text = BoardHint("wifi.wizard.done_hint_one", "wifi.wizard.done_hint");
            // The hint shows only when every checked board succeeded.
            DoneHint.Visibility = HasFailure() ? Visibility.Collapsed : Visibility.Visible;
        }
        RenderResults();
        UpdateStepChrome();
    }

    /// <summary>
    /// Rebuilds every result row on each call; it is called before the run, around each board and
    /// at the end.
    /// </summary>
    private void RenderResults()
    {
        if (ResultList is null)
        {
            return;
        }
        ResultList.Children.Clear();
        var primaryBrush = _settingsChrome
            ? Brushes.Black
            : TryFindResource("MeetingChipLabelBrush") as Brush ?? Brushes.Black;
        foreach (BoardChoice board in _boards)
        {
            if (!board.Include)
            {
                continue;
            }
            // Status order: succeeded first, then writing, then the board's error text, then
            // waiting.
            bool isWriting = ReferenceEquals(board, _writing);
            bool waiting = !board.Succeeded && !isWriting && string.IsNullOrWhiteSpace(board.Error);
            string status;
            if (board.Succeeded)
            {
                status = Localizer.GetString("wifi.wizard.status_ok");
            }
            else if (isWriting)
            {
                status = Localizer.GetString("wifi.wizard.status_writing");
            }
            else if (!string.IsNullOrWhiteSpace(board.Error))
            {
                status = board.Error!;
            }
            else
            {
                status = Localizer.GetString("wifi.wizard.status_wait");
            }
            var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = board.Title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = primaryBrush
            });
            UIElement statusVisual = MakeStatusVisual(status, isWriting, waiting, primaryBrush);
            Grid.SetColumn(statusVisual, 1);
            row.Children.Add(statusVisual);
            ResultList.Children.Add(row);
        }
    }

    private static UIElement MakeStatusVisual(string status, bool writing, bool waiting, Brush foreground)
    {
        // A writing label is capped at 156 wide instead of 180, leaving part of the row for the
        // spinner in front of it.
        var label = new TextBlock
        {
            Text = status,
            FontSize = 13,
            // The board being written reads bold with a spinner in front of it; boards
            // still in line are dimmed and get no indicator of their own.
            FontWeight = writing ? FontWeights.SemiBold : FontWeights.Normal,
            Opacity = waiting ? 0.45 : 1,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = writing ? 156 : 180,
            Foreground = foreground
        };
        // A label with no spinner takes the left gap itself.
        if (!writing)
        {
            label.Margin = new Thickness(12, 0, 0, 0);
            return label;
        }

        // A dashed 13-pixel ring, 7 units drawn and 16 blank, that turns a full circle every 900
        // ms, repeating forever.
        var spinner = new System.Windows.Shapes.Ellipse
        {
            Width = 13,
            Height = 13,
            Stroke = foreground,
            StrokeThickness = 1.6,
            StrokeDashArray = new DoubleCollection(new[] { 7.0, 16.0 }),
            StrokeDashCap = PenLineCap.Round,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 6, 0),
            // No pixel snapping, cached as a bitmap, so the turn stays smooth.
            SnapsToDevicePixels = false,
            UseLayoutRounding = false,
            CacheMode = new System.Windows.Media.BitmapCache(),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform()
        };
        spinner.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(
            0, 360, TimeSpan.FromMilliseconds(900))
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(spinner);
        row.Children.Add(label);
        return row;
    }

    private async Task<string?> WriteUsbAsync(BoardChoice board, string ssid, string password)
    {
        _cts.Token.ThrowIfCancellationRequested();
        // Because of ??=, the name lookup runs once per board and a retry reuses it; it runs on
        // the thread pool because it queries the board.
        board.ListedName ??= await Task.Run(() => NameAlreadyListed(board.UsbPath)).ConfigureAwait(true);
        // The device path picks this board; the result's host, signal and SSID go to
        // RememberProvisioned.
        var result = await _deviceManager.TryProvisionWifiAsync(ssid, password, null, _cts.Token, true, board.UsbPath).ConfigureAwait(true);
        if (_closed || _cts.IsCancellationRequested)
        {
            throw new OperationCanceledException();
        }
        if (result.Ok)
        {
            RememberProvisioned(board, result.Host, result.RssiDbm, result.Ssid);
            return null;
        }
        // A result whose message equals the localised "cancelled" text is treated as a
        // cancellation, so the board is left without an error instead of being marked failed.
        if (string.Equals(result.Message, Localizer.GetString("wifi.provision.cancelled"), StringComparison.Ordinal))
        {
            throw new OperationCanceledException();
        }
        return string.IsNullOrWhiteSpace(result.Message) ? FailText() : result.Message;
    }

    /// <summary>
    /// Writes over BLE in order: begin the pairing UI, hear the board, connect unless it is already
    /// the connected board, wait for the connection, provision, then disconnect and unpair. Returns
    /// null on success or a message on failure, and throws OperationCanceledException on close or
    /// cancel.
    /// </summary>
    private async Task<string?> WriteBleAsync(BoardChoice board, string ssid, string password)
    {
        _cts.Token.ThrowIfCancellationRequested();
        _deviceManager.BeginBlePairingUi();
        // Marks that the board was heard; only after that is the link disconnected and unpaired at
        // the end.
        bool started = false;
        try
        {
            // The board must still be heard on the air before anything is sent to it.
            if (!await HearBoardAsync(board.BleAddress, 2000).ConfigureAwait(true))
            {
                return GoneText();
            }
            started = true;
            if (_closed || _cts.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
            // Connect unless this exact board is already the connected one.
            BlePairingDeviceItem? dut = _deviceManager.TryGetConnectedXsBoard();
            if (dut is null || dut.BluetoothAddress != board.BleAddress)
            {
                (bool dropped, string dropMsg) = await _deviceManager.ConnectXsBoardAsync(board.BleAddress).ConfigureAwait(true);
                // dropped is the connect call's success flag; dropMsg can be a localisation key,
                // which BlePairText translates.
                if (!dropped)
                {
                    return string.IsNullOrWhiteSpace(dropMsg) ? FailText() : BlePairText(dropMsg!);
                }
                // Even after the connect call succeeds, the board must become the connected one
                // within 8 s.
                if (!await WaitBleConnectedAsync(board.BleAddress).ConfigureAwait(true))
                {
                    return GoneText();
                }
            }
            if (_closed || _cts.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
            // No device path is given: the write goes over the current BLE connection.
            var result = await _deviceManager.TryProvisionWifiAsync(ssid, password, null, _cts.Token, false, null).ConfigureAwait(true);
            if (_closed || _cts.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
            if (result.Ok)
            {
                RememberProvisioned(board, result.Host, result.RssiDbm, result.Ssid);
                return null;
            }
            if (string.Equals(result.Message, Localizer.GetString("wifi.provision.cancelled"), StringComparison.Ordinal))
            {
                throw new OperationCanceledException();
            }
            return string.IsNullOrWhiteSpace(result.Message) ? FailText() : result.Message;
        }
        finally
        {
            if (started)
            {
                await CleanupBleAsync(board.BleAddress).ConfigureAwait(true);
            }
            // Cleared on every exit; a board that was heard has been unpaired by the cleanup
            // above.
            board.WasPaired = false;
            try
            {
                // Ends the pairing UI on the thread pool; errors are swallowed so this finally
                // never replaces the write's result with an exception.
                await Task.Run(() => _deviceManager.EndBlePairingUi()).ConfigureAwait(true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Waits up to <paramref name="waitMs"/> for the board with this address to show up
    /// in the nearby list, so the credential goes to the board the user checked and not
    /// to whichever board is nearest. Starts a scan if none is running and stops the
    /// scan it started.
    /// </summary>
    private async Task<bool> HearBoardAsync(ulong address, int waitMs)
    {
        bool startedHere = false;
        if (_closed || _cts.IsCancellationRequested)
        {
            throw new OperationCanceledException();
        }
        if (!_scanning)
        {
            // A scan started here is stopped again in the finally block; one that was already
            // running is left alone.
            if (!await StartBleScanAsync().ConfigureAwait(true))
            {
                // No scan could start, so the air cannot be checked; let the connect
                // attempt decide.
                return true;
            }
            startedHere = true;
            if (_closed || _cts.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }
        try
        {
            // For example, a waitMs of 2000 checks the snapshot about every 200 ms, roughly ten
            // times, before returning false.
            long deadline = Environment.TickCount64 + waitMs;
            while (Environment.TickCount64 < deadline)
            {
                if (_closed || _cts.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }
                foreach (BlePairingDeviceItem item in _deviceManager.GetBlePairingNearbySnapshot())
                {
                    if (item is not null && item.BluetoothAddress == address)
                    {
                        return true;
                    }
                }
                // The delay takes the token, so a cancel throws and ends the wait.
                await Task.Delay(200, _cts.Token).ConfigureAwait(true);
            }
            return false;
        }
        finally
        {
            if (startedHere)
            {
                // The flag is cleared before the stop so that a later StartBleScanAsync starts a
                // new scan.
                _scanning = false;
                try
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            _deviceManager.StopBlePairingScan();
                        }
                        catch
                        {
                        }
                    }).ConfigureAwait(true);
                }
                catch
                {
                }
            }
        }
    }

    private void RememberProvisioned(BoardChoice board, string? host, int? rssiDbm, string? ssid)
    {
        // The first usable name wins: the advertised BLE name, then the name already on the
        // network, then the row title.
        string? name = WifiDeviceManager.NormalizeBoardInstanceName(board.BleName)
            ?? WifiDeviceManager.NormalizeBoardInstanceName(board.ListedName)
            ?? WifiDeviceManager.NormalizeBoardInstanceName(board.Title);
        // A board without a name, or whose host does not parse as IPv4, is not recorded.
        if (name is null || !WifiFdTouchClient.TryParseIpv4(host, out string? ip))
        {
            return;
        }
        _provisioned.Add(new ProvisionedBoard { Name = name, Host = ip!, RssiDbm = rssiDbm, Ssid = string.IsNullOrWhiteSpace(ssid) ? null : ssid.Trim() });
    }

    /// <summary>
    /// The name a USB board already goes by on the network: the IPv4 address it reports
    /// is matched against the remembered and the browsed mDNS endpoints.
    /// </summary>
    private string? NameAlreadyListed(string usbPath)
    {
        // Asks the board over USB for its status; without an IPv4 address there is nothing to
        // match.
        var (queried, status) = _deviceManager.QueryWifiBoardStatus(usbPath);
        if (!queried || !WifiFdTouchClient.TryParseIpv4(status.IpAddress, out string? ip))
        {
            return null;
        }
        _deviceManager.CopyRememberedWifiBoards(out var remembered, out var heardSessionBundle);
        // Sources are checked in order (heard session bundle, remembered boards, last mDNS
        // browse), and the first usable name at that address wins.
        return NameOnHost(ip!, heardSessionBundle)
            ?? NameOnHost(ip!, remembered)
            ?? NameOnHost(ip!, WifiMdnsBrowser.LastLanBoards);
    }

    private static string? NameOnHost(string ip, IEnumerable<WifiMdnsEndpoint> boards)
    {
        foreach (WifiMdnsEndpoint board in boards)
        {
            // The host is compared case-insensitively, and an entry whose name does not normalise
            // is skipped.
            if (board.Host.Equals(ip, StringComparison.OrdinalIgnoreCase))
            {
                string? name = WifiDeviceManager.NormalizeBoardInstanceName(board.InstanceName);
                if (name is not null)
                {
                    return name;
                }
            }
        }
        return null;
    }

    private static string GoneText()
    {
        return Localizer.GetString("wifi.wizard.board_unreachable");
    }

    /// <summary>
    /// Waits up to eight seconds for the board with this address to be the connected one.
    /// </summary>
    private async Task<bool> WaitBleConnectedAsync(ulong address)
    {
        // Polls about every 250 ms, roughly 32 checks, then gives up.
        DateTime deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            if (_closed || _cts.IsCancellationRequested)
            {
                return false;
            }
            BlePairingDeviceItem? current = _deviceManager.TryGetConnectedXsBoard();
            if (current is not null && current.BluetoothAddress == address)
            {
                return true;
            }
            await Task.Delay(250, _cts.Token).ConfigureAwait(true);
        }

        return false;
    }

    /// <summary>
    /// Disconnects a board still held over BLE and waits up to two seconds for the
    /// connection to drop before scanning.
    /// </summary>
    private async Task DropHeldBleAsync()
    {
        // If nothing is held, it returns without disconnecting or waiting.
        if (!_deviceManager.IsBleBoardConnected && _deviceManager.TryGetConnectedXsBoard() is null)
        {
            return;
        }
        try
        {
            await _deviceManager.DisconnectXsBoardAsync().ConfigureAwait(true);
        }
        catch
        {
        }
        // Polls about every 100 ms for up to 2000 ms, roughly 20 checks.
        long deadline = Environment.TickCount64 + 2000;
        while (Environment.TickCount64 < deadline)
        {
            if (_closed)
            {
                return;
            }
            if (!_deviceManager.IsBleBoardConnected && _deviceManager.TryGetConnectedXsBoard() is null)
            {
                break;
            }
            try
            {
                await Task.Delay(100, _cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only ends the wait; it is not passed on to the refresh.
                break;
            }
        }
    }

    /// <summary>
    /// Releases the link once a board's answer is in: disconnect, then unpair.
    /// </summary>
    private async Task CleanupBleAsync(ulong address)
    {
        // Each call is tried on its own, so unpairing still runs if disconnecting throws.
        try
        {
            await _deviceManager.DisconnectXsBoardAsync().ConfigureAwait(true);
        }
        catch
        {
        }
        try
        {
            await _deviceManager.UnpairXsBoardAsync(address, 3000).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    private async Task PresentWritingFrameAsync()
    {
        if (_closed)
        {
            return;
        }
        try
        {
            // Forces measure and arrange of the pending changes now.
            UpdateLayout();
        }
        catch
        {
        }
        // Awaiting an empty operation at Render priority lets queued dispatcher work at that
        // priority or higher run first.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render).Task.ConfigureAwait(true);
        // Give the compositor a couple of frames to show the new state.
        await Task.Delay(32).ConfigureAwait(true);
    }

    // ===== scan mechanics =====

    private async Task<bool> StartBleScanAsync()
    {
        // A scan already running counts as started, so callers can call this without checking
        // first.
        if (_scanning)
        {
            return true;
        }
        bool started;
        try
        {
            // Started on the thread pool; an exception counts as not started.
            started = await Task.Run(() => _deviceManager.StartBlePairingScan(null)).ConfigureAwait(true);
        }
        catch
        {
            started = false;
        }
        if (_closed || !started)
        {
            return false;
        }
        _scanning = true;
        return true;
    }

    private void RequestStopBleScan()
    {
        if (!_scanning)
        {
            return;
        }
        // Cleared at once, so a later StartBleScanAsync starts a new scan instead of counting the
        // one being stopped.
        _scanning = false;
        // The stop runs off the UI thread; its task is kept so that a write can wait until the
        // radio is idle.
        _bleScanIdle = Task.Run(StopBleScanCore);
    }

    /// <summary>
    /// Each call is tried on its own, so one failing does not skip the other.
    /// </summary>
    private void StopBleScanCore()
    {
        try
        {
            _deviceManager.StopBlePairingScan();
        }
        catch
        {
        }
        try
        {
            _deviceManager.EndBlePairingUi();
        }
        catch
        {
        }
    }

    /// <summary>Connect errors that are localization keys are translated; anything else
    /// is shown as given.</summary>
    private static string BlePairText(string message)
    {
        // For example, "wifi.wizard.board_unreachable" is looked up in the localisation table; any
        // other text is shown as it is.
        return message.StartsWith("wifi.wizard.", StringComparison.Ordinal)
            ? Localizer.GetString(message)
            : message;
    }

    /// <summary>
    /// Whether a failure means the password or SSID was wrong — which is what the done
    /// step's Back button exists to fix. It matches credential wording in both Chinese
    /// and English, so it returns to step 2 in either language.
    /// </summary>
    private static bool IsCredentialProblem(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }
        // Matches substrings: the English words ignore case, the other terms compare ordinally.
        return message!.Contains("密码", StringComparison.Ordinal)
            || message.Contains("SSID", StringComparison.OrdinalIgnoreCase)
            || message.Contains("凭据", StringComparison.Ordinal)
            || message.Contains("入网", StringComparison.Ordinal)
            || message.Contains("password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("credential", StringComparison.OrdinalIgnoreCase);
    }

    private static string FailText()
    {
        return Localizer.GetString("wifi.provision.fail");
    }

    /// <summary>
    /// Null is shown as empty text.
    /// </summary>
    private void SetStatus(string? text)
    {
        if (StatusText is not null)
        {
            StatusText.Text = text ?? string.Empty;
        }
    }

    /// <summary>One physical card as this window sees it: a cable in hand, or a card
    /// whose own advertisement answered a scan. Both lead to the same write, so the
    /// step shows one list and the card type stays a hint rather than a filter.</summary>
    private sealed class BoardChoice
    {
        /// <summary>Whether the user checked this board for writing.</summary>
        public bool Include
        {
            get;
            set;
        }

        public bool IsUsb { get; init; }
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// Empty for BLE boards.
        /// </summary>
        public string UsbPath { get; init; } = string.Empty;

        /// <summary>Bluetooth address of a board found over BLE; 0 for a USB board.</summary>
        public ulong BleAddress { get; init; }
        /// <summary>
        /// Advertised name, tried first when naming a written board.
        /// </summary>
        public string? BleName { get; init; }
        /// <summary>
        /// Set on each scan from the paired list, and cleared after every BLE write.
        /// </summary>
        public bool WasPaired { get; set; }

        /// <summary>The name a USB board already goes by on the network, looked up once
        /// before its write.</summary>
        public string? ListedName { get; set; }

        /// <summary>
        /// Set only by WriteCheckedAsync on success and never cleared, so a board stays done for
        /// later runs while it remains in the list.
        /// </summary>
        public bool Succeeded { get; set; }
        /// <summary>
        /// Failure text shown on the result row; cleared when the board is queued again.
        /// </summary>
        public string? Error { get; set; }

        public string Key
        {
            get
            {
                // For example, a USB board's key is "usb:" followed by its device path, and a BLE
                // board at address 0x1A2B has the key "ble:1A2B".
                return IsUsb ? "usb:" + UsbPath : "ble:" + BleAddress.ToString("X");
            }
        }
    }
}
