/*
 * Shows the devices that are connected now as cards: USB, Wi‑Fi and BLE HID entries, plus Wi‑Fi
 * boards found on the LAN that are not yet in the HID list. The user can rescan, connect or
 * disconnect boards, rename aliases, pick a projection position and open the provisioning or
 * diagnose dialogs. OnLoaded subscribes to DeviceManager events and starts a refresh.
 * LoadHidDeviceListAsync runs one reload at a time, using _deviceListLoading and the _hidListEpoch
 * counter; it reads the device list on a worker thread, may update the discovered boards, then
 * PaintDeviceInfoPanel rebuilds every card. The board lists _discovered, _supplementEndpoints and
 * _pinnedByName are merged through MergeDiscovered and OverlayPins. Closing sets _closed and
 * _abandonListRefresh so pending async work stops touching the window.
 */
using System.Windows;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalmeFen.HidDevice;
using CalmeFen.Share;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButtons = System.Windows.MessageBoxButton;
using WpfColors = System.Windows.Media.Colors;
using WpfDialogResult = System.Windows.MessageBoxResult;
using WpfFontWeights = System.Windows.FontWeights;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfButton = System.Windows.Controls.Button;
using WpfApplication = System.Windows.Application;
using WpfCancelEventArgs = System.ComponentModel.CancelEventArgs;
using WpfClipboard = System.Windows.Clipboard;
using WpfDragEventHandler = System.Windows.DragEventHandler;
using WpfGridLength = System.Windows.GridLength;
using WpfGridUnitType = System.Windows.GridUnitType;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSizeChangedEventArgs = System.Windows.SizeChangedEventArgs;
using WpfStyle = System.Windows.Style;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfThickness = System.Windows.Thickness;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfUIElement = System.Windows.UIElement;
using WpfGrid = System.Windows.Controls.Grid;
using DrawingRectangle = System.Drawing.Rectangle;
namespace CalmeFen;

/// <summary>设备配置：已连接设备摘要（HID + Wi‑Fi 列表）。</summary>
public partial class MeetingDeviceConfigWindow : Window
{
    /// <summary>
    /// Gates the millimetre writing-area line in each HID card. Because the value is a static
    /// readonly false, BuildHidInfoCard does not add that line.
    /// </summary>
    private static readonly bool ShowWritingAreaSize = false;
    /// <summary>
    /// Source of every device query and action in this window. The constructor rejects null, so the
    /// rest of the code uses it without checks.
    /// </summary>
    private readonly DeviceManager _deviceManager;
    /// <summary>
    /// Environment.TickCount64 at the last finished startup join or full probe. ChooseListDiscovery
    /// counts a probe under 3000 ms old as recent. The field starts at 0, so the first check finds
    /// the elapsed time large and treats it as not recent.
    /// </summary>
    private long _lastProbeTick;
    /// <summary>
    /// True while a connect, disconnect or provisioning flow runs. It stops manual refresh and
    /// queued reloads, and the row buttons built during that time are disabled.
    /// </summary>
    private bool _wifiBusy;
    /// <summary>
    /// Host of the connect that is in progress. BuildWifiRow uses it to label only that row's
    /// button as connecting. It is cleared before busy is released.
    /// </summary>
    private string? _wifiConnectingHost;
    /// <summary>
    /// Set at the start of Closing and read through IsAlive. Every await continuation checks it
    /// before touching controls.
    /// </summary>
    private bool _closed;
    /// <summary>挂起中的设备清单重绘；USB 动作会用新 epoch 取消旧绘制。</summary>
    private int _hidListEpoch;
    /// <summary>
    /// Single-flight flag, 0 or 1, for LoadHidDeviceListAsync, taken with CompareExchange and
    /// released in its finally. Callers that find it set raise the epoch and leave pending flags
    /// for the load that is already running.
    /// </summary>
    private int _deviceListLoading;
    /// <summary>
    /// Set by a load that came in while another was running and asked for an interactive pass. It
    /// is read and cleared with Exchange when the running load repeats or relaunches.
    /// </summary>
    private int _reloadInteractivePending;
    /// <summary>
    /// Same hand-off as the interactive flag, for a rescan (full probe) request. While it is set,
    /// the refresh button stays in its busy state.
    /// </summary>
    private int _reloadRescanPending;
    /// <summary>
    /// While it is 1, probe results are thrown away and the finally of a load starts no follow-up
    /// reload. Closing sets it for good; provisioning sets it, then
    /// StopListRefreshForProvisionAsync clears it once the running load has finished.
    /// </summary>
    private int _abandonListRefresh;
    /// <summary>
    /// Count of projection changes in flight. While it is not zero, list-change events do not queue
    /// a reload and ApplyMeetingCanvasLayout returns at once, so the optimistic layout is not
    /// overwritten mid-change.
    /// </summary>
    private int _projectionBusy;
    /// <summary>
    /// Boards seen by LAN browse, probe, USB cache or provisioning pins. MergeDiscovered keeps it
    /// unique by host, and it is replaced as a whole rather than edited in place, except by
    /// RemoveAll in DropStaleNames and OverlayPins.
    /// </summary>
    private System.Collections.Generic.List<WifiMdnsEndpoint> _discovered = new System.Collections.Generic.List<WifiMdnsEndpoint>();
    /// <summary>
    /// Extra endpoints kept across refreshes: the supplements a probe returns, plus every
    /// provisioning pin. RetainSupplements merges them back after each rebuild of _discovered.
    /// </summary>
    private System.Collections.Generic.List<WifiMdnsEndpoint> _supplementEndpoints = new System.Collections.Generic.List<WifiMdnsEndpoint>();
    /// <summary>
    /// Provisioned boards keyed by normalized instance name, compared case-insensitively. An entry
    /// stays until a probe reports that board reachable or says it should not be listed.
    /// OverlayPins reapplies every entry after each rebuild.
    /// </summary>
    private readonly Dictionary<string, WifiMdnsEndpoint> _pinnedByName = new Dictionary<string, WifiMdnsEndpoint>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Debounce timer for the delayed reload after a Wi‑Fi session change. It is null when idle,
    /// and StopHidReloadDelay clears it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _hidReloadDelay;
    /// <summary>
    /// 1 while an inline alias editor is in edit mode. PaintDeviceInfoPanel then skips the repaint
    /// so the editor and its text are not destroyed.
    /// </summary>
    private int _aliasEditing;
    /// <summary>
    /// TickCount64 of the last LAN browse or full probe. A background reload more than 5000 ms
    /// later turns into a passive browse instead of using the cache only.
    /// </summary>
    private long _lastLanBrowseTick;
    /// <summary>设备 TAB 内高亮的设备数；再多则在内容区滚动。</summary>
    private const int DeviceInfoVisibleCards = 2;
    /// <summary>
    /// Foreground for error text in StatusText. SetWifiStatus uses it only when it is called with
    /// error set.
    /// </summary>
    private static readonly SolidColorBrush WifiStatusErrorBrush = new(System.Windows.Media.Color.FromRgb(0xC6, 0x2A, 0x2A));
    /// <summary>
    /// Frozen brush for the other-network hint that BuildWifiRow adds under rows that cannot be
    /// connected.
    /// </summary>
    private static readonly SolidColorBrush OtherNetworkBrush = CreateOtherNetworkBrush();

    /// <summary>
    /// Liveness test used before every UI update that follows an await or a dispatcher hop.
    /// </summary>
    private bool IsAlive => !_closed;

    /// <summary>
    /// Immutable display data for one Wi‑Fi board row. BuildMergedWifiRows builds it by merging
    /// live connections with discovered endpoints, and it is also the Tag of the row's action
    /// buttons.
    /// </summary>
    private sealed class WifiRowModel
    {
        public required string Host { get; init; }
        public required int Port { get; init; }
        public string? InstanceName { get; init; }
        public string? Alias { get; init; }
        /// <summary>
        /// Null means no signal reading. BuildWifiRow then shows the default glyph at reduced
        /// opacity and Detail leaves out the dBm part.
        /// </summary>
        public int? RssiDbm { get; init; }
        public string? Ssid { get; init; }
        /// <summary>mDNS 探测：true 可连、false 不可连（邻域 AP）、null 未知</summary>
        public bool? PingOk { get; init; }
        /// <summary>已连接行排序在前，避免底部短暂缺行。</summary>
        public WifiRowKind Kind { get; init; }

        /// <summary>展示别名优先；无别名时用 IC 编号（XSBD-…），避免主标题只有 IP。</summary>
        public string Title => string.IsNullOrWhiteSpace(Alias)
            ? (string.IsNullOrWhiteSpace(InstanceName) ? Host : InstanceName!)
            : Alias!;

        /// <summary>有 IC 编号时显示副标题。</summary>
        public string? BoardLine => !string.IsNullOrWhiteSpace(InstanceName) ? InstanceName : null;

        public string Detail
        {
            get
            {
                var baseLine = string.IsNullOrWhiteSpace(Ssid) ? Host : Ssid + "  " + Host;
                return RssiDbm.HasValue ? $"{baseLine}  {RssiDbm} dBm" : baseLine;
            }
        }
    }

    /// <summary>
    /// Throws for a null manager before InitializeComponent, so no control exists without a manager
    /// behind it.
    /// </summary>
    public MeetingDeviceConfigWindow(DeviceManager deviceManager)
    {
        _deviceManager = deviceManager ?? throw new System.ArgumentNullException(nameof(deviceManager));
        InitializeComponent();
        // Recenters on every size change, because cards are added and removed while the window is
        // open and its size follows its content.
        SizeChanged += delegate(object _, WpfSizeChangedEventArgs e)
        {
            if (e.HeightChanged || e.WidthChanged)
                KeepCenteredOnOwner();
        };
        // C3 wireless disabled: hide the AP/fixed-address provisioning buttons.
        if (!C3Wireless.Enabled)
        {
            // The null checks allow for XAML variants that leave these named buttons out.
            if (WifiProvisionButton is not null) WifiProvisionButton.Visibility = Visibility.Collapsed;
            if (WifiDiagnoseButton is not null) WifiDiagnoseButton.Visibility = Visibility.Collapsed;
        }
        // All wiring that needs loaded controls and the device manager waits for Loaded; Closing
        // undoes the event subscriptions made there.
        Loaded += OnLoaded;
        Closing += OnWindowClosing;
    }

    /// <summary>
    /// Teardown order matters. _closed is set first so awaiting continuations bail out, then the
    /// abandon flag blocks follow-up reloads, the probe is cancelled, the debounce timer is
    /// dropped, and the events are unsubscribed. BLE calls are wrapped so a failure there does not
    /// stop the window from closing.
    /// </summary>
    private void OnWindowClosing(object? sender, WpfCancelEventArgs e)
    {
        _closed = true;
        Interlocked.Exchange(ref _abandonListRefresh, 1);
        _deviceManager.CancelWifiBoardProbe();
        StopHidReloadDelay();
        _deviceManager.DeviceInfoWatchTick -= OnDeviceInfoWatchTick;
        _deviceManager.SetDeviceInfoWindowOpen(false);
        _deviceManager.DeviceListChanged -= OnDeviceManagerListChanged;
        try
        {
            _deviceManager.StopBlePairingScan();
            _deviceManager.EndBlePairingUi();
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Runs once, because it removes itself at the start. The cached device list is painted before
    /// any scan so the window opens with content. Events are subscribed only after the first paint,
    /// and the refresh is started without being awaited so Loaded returns at once.
    /// </summary>
    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        ApplyLanguage();
        // C3 disabled: skip restoring cached WiFi boards into the list.
        if (C3Wireless.Enabled)
            RestoreRememberedWifiBoards();
        // Paints the cached manager list right away; the scan started below repaints when it
        // finishes.
        if (DeviceInfoPanel is not null)
            PaintDeviceInfoPanel(_deviceManager.GetConnectedDeviceList());
        SyncWifiStatusFromConnection();
        BottomToolbarControl.WireButton(CloseButton, OnCloseClicked);
        BottomToolbarControl.WireButton(RefreshDeviceButton, OnRefreshDevicesClicked);
        BottomToolbarControl.WireButton(WifiProvisionButton, OnWifiProvisionClicked);
        BottomToolbarControl.WireButton(WifiDiagnoseButton, OnWifiDiagnoseClicked);
        ClickGuard.AttachMeetingDialogTree(this);
        ShareDialogChrome.WireModalDialogCursorManagement(this);
        if (TitleBar is not null)
            ShareDialogChrome.WireTitleBarDrag(this, TitleBar);

        _deviceManager.DeviceListChanged += OnDeviceManagerListChanged;
        _deviceManager.DeviceInfoWatchTick += OnDeviceInfoWatchTick;
        // Tells the manager the device info window is open; Closing reports false. The effect of
        // this lies inside DeviceManager.
        _deviceManager.SetDeviceInfoWindowOpen(true);
        SetRefreshButtonBusy(true);
        // The result is discarded, so exceptions in the refresh are not seen here.
        // LoadHidDeviceListAsync catches scan errors itself and shows them in the status text.
        _ = OpenDeviceListAsync();
    }

    /// <summary>
    /// Awaits the same path as a manual refresh; it is a separate method only so OnLoaded can start
    /// it without awaiting.
    /// </summary>
    private async System.Threading.Tasks.Task OpenDeviceListAsync()
    {
        await RequestDeviceListRefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Used when the manager's startup probe has not finished. It waits for that probe instead of
    /// starting a second one, logs any failure, then restores the remembered board list and
    /// repaints. It stamps _lastProbeTick, so a background reload in the next 3 s keeps this result
    /// instead of probing again.
    /// </summary>
    private async System.Threading.Tasks.Task JoinStartupProbeAsync()
    {
        SetRefreshButtonBusy(true);
        try
        {
            await _deviceManager.StartupWifiBoardProbe.ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            CrashLogger.LogException("Meeting: wait startup probe", ex);
        }
        // The window may have closed while the startup probe was being awaited.
        if (!IsAlive) return;
        RestoreRememberedWifiBoards();
        // Marks the startup probe result as a fresh probe for ChooseListDiscovery.
        Volatile.Write(ref _lastProbeTick, System.Environment.TickCount64);
        if (DeviceInfoPanel is not null)
            PaintDeviceInfoPanel(_deviceManager.GetConnectedDeviceList());
        ApplyMeetingCanvasLayout();
        SetRefreshButtonBusy(false);
    }

    /// <summary>重开窗口时恢复上次发现的 B‑XS 列表（未重绑 Wi‑Fi）。</summary>
    private void RestoreRememberedWifiBoards()
    {
        // Replaces both lists with the manager's remembered copies, so whatever this window had
        // discovered is dropped.
        _deviceManager.CopyRememberedWifiBoards(out var remembered, out var extra);
        _discovered = remembered;
        _supplementEndpoints = extra;
    }

    private void RememberCurrentWifiBoards()
    {
        // Stores the current lists in the manager so a reopened window can restore them.
        _deviceManager.RememberWifiBoardList(_discovered, _supplementEndpoints);
    }

    /// <summary>
    /// May be raised on any thread. The periodic RSSI reasons are filtered out before the
    /// dispatcher hop, so those frequent events cost no marshal and start no reload.
    /// </summary>
    private void OnDeviceManagerListChanged(string reason)
    {
        if (!IsAlive) return;
        bool periodicRssi = System.StringComparer.Ordinal.Equals(reason, "BLE link quality periodic")
            || System.StringComparer.Ordinal.Equals(reason, "WiFiRssi");
        // 周期 RSSI 轮询不拆 GATT、不扫 BLE —— 绝不能走 HID 清单重载（拆链/扫描）。
        if (periodicRssi) return;
        // Re-enters on the UI thread with the same reason; the second call passes this check and
        // does the work.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new System.Action(() => OnDeviceManagerListChanged(reason)));
            return;
        }
        // Clears the status text when a board is now connected and nothing is in progress.
        SyncWifiStatusFromConnection();
        // A projection change queues its own reload when it finishes; skipping here avoids a
        // repaint from the half-applied state.
        if (Volatile.Read(ref _projectionBusy) == 0)
            QueueHidDeviceListReload();
        // Reasons beginning with "WiFi" also arm the 1500 ms delayed reload, so state that settles
        // after the event is picked up by a second repaint.
        if (reason is not null && reason.StartsWith("WiFi", StringComparison.Ordinal) && !periodicRssi)
            ArmHidReloadAfterWifiSession();
    }

    /// <summary>
    /// Bumps the epoch even when a load is running, so the running loop sees its snapshot as stale
    /// and repeats. A new load starts only when none is running, with every option off: a pure
    /// USB/cache redraw.
    /// </summary>
    private void QueueHidDeviceListReload()
    {
        if (!IsAlive || _wifiBusy) return;
        // Must come before the loading check. If the order were swapped, a change arriving during
        // a load would be lost.
        Interlocked.Increment(ref _hidListEpoch);
        if (Volatile.Read(ref _deviceListLoading) != 0) return;
        _ = LoadHidDeviceListAsync(false, false, false, false, false);
    }

    /// <summary>
    /// Debounce: every call restarts the 1500 ms countdown. For example, calls at 0, 500 and 1000
    /// ms give one reload at about 2500 ms. The timer is created lazily and reused until it fires.
    /// </summary>
    private void ArmHidReloadAfterWifiSession()
    {
        if (!IsAlive) return;
        var timer = _hidReloadDelay;
        if (timer is null)
        {
            timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(1500)
            };
            // On tick the timer is stopped and detached first, so it fires once; the next arm
            // creates a new timer.
            timer.Tick += delegate
            {
                StopHidReloadDelay();
                if (!IsAlive) return;
                QueueHidDeviceListReload();
            };
            _hidReloadDelay = timer;
        }
        timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// Clears the field before stopping, so the tick handler and Closing cannot act on the same
    /// timer twice. Stop failures are ignored.
    /// </summary>
    private void StopHidReloadDelay()
    {
        var timer = _hidReloadDelay;
        _hidReloadDelay = null;
        if (timer is null) return;
        try
        {
            timer.Stop();
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Periodic tick from the manager, marshalled to the UI thread. It skips while Wi‑Fi work or a
    /// load is in progress rather than queueing one. It starts a background load with browseLan
    /// set, which ChooseListDiscovery maps to a passive browse unless a probe ran in the last 3 s.
    /// </summary>
    private void OnDeviceInfoWatchTick()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new System.Action(OnDeviceInfoWatchTick));
            return;
        }
        // C3 disabled: ignore the wireless-board watch tick.
        if (!C3Wireless.Enabled) return;
        if (!IsAlive || _wifiBusy || Volatile.Read(ref _deviceListLoading) != 0)
            return;
        _ = LoadHidDeviceListAsync(false, false, true, false, false);
    }

    /// <summary>
    /// Pulls every visible caption from Localizer; labels missing from the XAML are skipped.
    /// </summary>
    private void ApplyLanguage()
    {
        Title = Localizer.GetString("meeting.edge.device_config");
        if (TitleText is not null)
            TitleText.Text = Localizer.GetString("meeting.edge.device_config");
        if (RefreshDeviceLabel is not null)
            RefreshDeviceLabel.Text = Localizer.GetString("settings.refresh_devices");
        if (WifiProvisionLabel is not null)
            WifiProvisionLabel.Text = Localizer.GetString("wifi.wizard.title");
        if (WifiDiagnoseLabel is not null)
            WifiDiagnoseLabel.Text = Localizer.GetString("wifi.diagnose.button");
    }

    private void OnCloseClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Centers this window over its owner. For example, an owner at Left 100 and width 1000 with
    /// this window 400 wide gives Left 400. A window larger than its owner aligns to the owner's
    /// left or top edge. Sizes under 2 mean layout has not run yet, so the method returns.
    /// </summary>
    private void KeepCenteredOnOwner()
    {
        if (Owner is null) return;
        double width = ActualWidth;
        double height = ActualHeight;
        double ownerWidth = Owner.ActualWidth;
        double ownerHeight = Owner.ActualHeight;
        if (width < 2 || height < 2 || ownerWidth < 2 || ownerHeight < 2)
            return;
        double left = width <= ownerWidth ? Owner.Left + (ownerWidth - width) / 2.0 : Owner.Left;
        double top = height <= ownerHeight ? Owner.Top + (ownerHeight - height) / 2.0 : Owner.Top;
        // Skips sub-half-pixel moves, so repeated SizeChanged events do not keep setting Left and
        // Top.
        if (System.Math.Abs(Left - left) < 0.5 && System.Math.Abs(Top - top) < 0.5)
            return;
        Left = left;
        Top = top;
    }

    /// <summary>
    /// Clips the sending element to a rounded rectangle of its current render size with 16 px
    /// radii. Zero sizes are skipped because there is nothing to clip yet.
    /// </summary>
    private void Card_SizeChanged(object sender, WpfSizeChangedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement host || host.ActualWidth <= 0 || host.ActualHeight <= 0)
            return;
        host.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(host.RenderSize), 16, 16);
    }

    /// <summary>点击重新扫描；板卡可能被占用，会耗时数秒。</summary>
    private async void OnRefreshDevicesClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignored while Wi‑Fi work is running or after closing. The status line is cleared before
        // the scan so old errors do not stay up.
        if (_wifiBusy || !IsAlive)
            return;
        SetWifiStatus(string.Empty);
        await RequestDeviceListRefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Single-flight loader for the device list. A call made while another runs only raises the
    /// epoch and leaves pending flags. The owner loops: it reads the device list on a worker
    /// thread, drops a result whose epoch changed meanwhile, updates discovered boards when
    /// wireless is enabled, then paints. The finally releases the flag and, if the epoch moved
    /// after the last paint, launches one follow-up call carrying the pending interactive and
    /// rescan flags.
    /// </summary>
    private async System.Threading.Tasks.Task LoadHidDeviceListAsync(
        bool interactive = true,
        bool refreshUsbCache = false,
        bool browseLan = false,
        bool captureAlias = false,
        bool rescan = false)
    {
        // Needs all three named controls; without them there is nothing to paint.
        if (!IsAlive || DeviceInfoPanel is null || DeviceInfoStatus is null || RefreshDeviceButton is null)
            return;

        // Losing the race still bumps the epoch, so the owner repaints; a rescan request also
        // switches the button to busy right away.
        if (Interlocked.CompareExchange(ref _deviceListLoading, 1, 0) != 0)
        {
            Interlocked.Increment(ref _hidListEpoch);
            if (interactive)
                Interlocked.Exchange(ref _reloadInteractivePending, 1);
            if (rescan)
            {
                Interlocked.Exchange(ref _reloadRescanPending, 1);
                SetRefreshButtonBusy(true);
            }
            return;
        }

        // Epoch of the last painted snapshot. The finally compares it with the live epoch to
        // decide on a follow-up load. It starts at the entry value, so a load that returns early
        // still relaunches if changes arrived.
        int paintedEpoch = Volatile.Read(ref _hidListEpoch);
        bool askedDevice = false;
        List<HidDeviceInfo> list;
        try
        {
        // Repeats only when the fetched snapshot was stale; every other path leaves with break or
        // return.
        while (IsAlive)
        {
            int epoch = Volatile.Read(ref _hidListEpoch);
            if (interactive)
            {
                // 扫描时只禁用刷新按钮本身，不能 BeginBusy（会压住整窗导致对话框背景与点击被吞）。
                if (rescan) SetRefreshButtonBusy(true);
                else if (RefreshDeviceButton is not null) RefreshDeviceButton.IsEnabled = false;
                // Shows the scanning text only when the panel is empty, so existing cards are not
                // replaced by a placeholder.
                if (DeviceInfoPanel!.Children.Count == 0)
                    SetDeviceInfoStatus(Localizer.GetString("settings.scanning_devices"));
            }
            // The devices are queried only for interactive or cache-refresh loads; otherwise only
            // the USB duplicate flags are recomputed.
            bool askNow = interactive || refreshUsbCache;
            // Stays true for the rest of the call once any pass has queried devices, which selects
            // the finishing path below.
            if (askNow) askedDevice = true;
            try
            {
                // Blocking manager calls run off the UI thread; ConfigureAwait(true) brings the
                // result back to the dispatcher for painting.
                list = await System.Threading.Tasks.Task.Run(delegate
                    {
                        // 设备 TAB 只在 askedDevice 时发探测发包；纯 USB/缓存重绘不发。
                        if (askNow)
                            _deviceManager.RefreshConnectedDevicesCachedInfo(2000, interactive);
                        else
                            _deviceManager.RefreshUsbDuplicateSuppressFlags(false);
                        // C3 disabled: only the USB cache is refreshed; Wi-Fi session stays idle.
                        if (C3Wireless.Enabled)
                        {
                            // Alias capture runs when the caller asked for it, or on an
                            // interactive scan with no USB device attached.
                            if (captureAlias || (interactive && _deviceManager.UsbConnectedCount == 0))
                                _deviceManager.CaptureWifiAliasFromReady();
                            _deviceManager.TryRefreshWifiSsid();
                            _deviceManager.MaintainWifiTouchSession();
                        }
                        return _deviceManager.GetConnectedDeviceList();
                    }).ConfigureAwait(true);
            }
            catch (System.Exception ex)
            {
                // Scan failures show the localized error with the exception message and end this
                // call; the finally still runs.
                if (!IsAlive) return;
                SetDeviceInfoStatus(string.Format(
                    CultureInfo.CurrentCulture,
                    Localizer.GetString("settings.scan_error"),
                    ex.Message));
                return;
            }

            if (!IsAlive) return;

            // 中途插拔：丢弃过期重绘（用户没按刷新也要更新清单）。
            if (epoch != Volatile.Read(ref _hidListEpoch))
            {
                // Interactive is replaced by whatever a concurrent caller asked for, while rescan
                // is OR'd and so survives the repeat. The cache refresh and alias capture are not
                // repeated.
                interactive = Interlocked.Exchange(ref _reloadInteractivePending, 0) != 0;
                rescan |= Interlocked.Exchange(ref _reloadRescanPending, 0) != 0;
                refreshUsbCache = false;
                captureAlias = false;
                continue;
            }

            // This snapshot will be painted, so later epoch bumps are judged against it in the
            // finally.
            paintedEpoch = epoch;
            // C3 disabled: never browse/probe for Wi-Fi boards (no extra wireless session).
            if (C3Wireless.Enabled)
            {
                // False means discovery was cut short, for example when the startup probe was
                // joined, or a probe was cancelled, failed or abandoned. The panel is then left as
                // it is, except where the failing path painted it.
                if (!await RefreshDiscoveredBoardsAsync(list, interactive, browseLan, rescan)
                        .ConfigureAwait(true))
                {
                    // A background redraw ends here and goes through the finally; a
                    // device-querying load still reapplies the canvas layout.
                    if (!askedDevice) break;
                    ApplyMeetingCanvasLayout();
                    return;
                }
                RememberCurrentWifiBoards();
            }
            // Reads the list again instead of using the snapshot, since discovery and alias
            // capture may have changed the manager's state.
            PaintDeviceInfoPanel(_deviceManager.GetConnectedDeviceList());
            if (!askedDevice) break;  // 纯 USB 重绘不碰设备，收尾在 finally
            ApplyMeetingCanvasLayout();
            return;
        }
        }
        finally
        {
            // The flag is released before any follow-up launch, so the relaunched call can take
            // it.
            Interlocked.Exchange(ref _deviceListLoading, 0);
            bool abandoned = Volatile.Read(ref _abandonListRefresh) != 0;
            // When abandoned, the pending requests are dropped and the button is unlocked, and no
            // follow-up load is started.
            if (abandoned)
            {
                Interlocked.Exchange(ref _reloadInteractivePending, 0);
                Interlocked.Exchange(ref _reloadRescanPending, 0);
                if (IsAlive)
                    SetRefreshButtonBusy(false);
            }
            bool reloadPending = !abandoned && IsAlive
                && paintedEpoch != Volatile.Read(ref _hidListEpoch);
            // The pending flags are consumed only when a follow-up will run; otherwise they stay
            // for the next load that repeats.
            bool relInteractive = false, relRescan = false;
            if (reloadPending)
            {
                relInteractive = Interlocked.Exchange(ref _reloadInteractivePending, 0) != 0;
                relRescan = Interlocked.Exchange(ref _reloadRescanPending, 0) != 0;
            }
            // 续重扫期间按钮保持「刷新中」，不闪回。
            if (IsAlive && !relRescan)
                SetRefreshButtonBusy(false);
            // The follow-up is not awaited. It starts with cache refresh, LAN browse and alias
            // capture off.
            if (reloadPending)
                _ = LoadHidDeviceListAsync(relInteractive, false, false, false, relRescan);
        }
    }

    /// <summary>
    /// Entry point for the startup refresh and manual refreshes. Without wireless it does a
    /// USB/BLE-only interactive load. If the startup probe is still running, it joins that probe.
    /// Otherwise it runs an interactive rescan, which ChooseListDiscovery maps to a full probe.
    /// </summary>
    private async System.Threading.Tasks.Task RequestDeviceListRefreshAsync()
    {
        SetRefreshButtonBusy(true);
        // C3 disabled: skip Wi-Fi board enumeration — refresh the USB/BLE list only.
        if (!C3Wireless.Enabled)
        {
            // Asks the devices and refreshes the USB cache; the board discovery branch is off
            // because wireless is disabled.
            await LoadHidDeviceListAsync(interactive: true, refreshUsbCache: true).ConfigureAwait(true);
            return;
        }
        // Joining here avoids a second probe running alongside the startup probe.
        if (!_deviceManager.IsStartupWifiBoardProbeCompleted)
        {
            await JoinStartupProbeAsync().ConfigureAwait(true);
            return;
        }
        await LoadHidDeviceListAsync(interactive: true, refreshUsbCache: false, browseLan: false,
            captureAlias: false, rescan: true).ConfigureAwait(true);
    }

    /// <summary>刷新时先选发现策略：缓存 / LAN 浏览 / 设备探测，尽量快，避免无谓扫描。</summary>
    private enum ListDiscovery
    {
        /// <summary>
        /// Reuse the current board list because a probe finished under 3 s ago.
        /// </summary>
        KeepRecentProbe,
        /// <summary>
        /// Run WifiBoardProbe against the known boards.
        /// </summary>
        FullProbe,
        /// <summary>
        /// Browse the LAN for boards, without probing each board's signal.
        /// </summary>
        PassiveBrowse,
        /// <summary>
        /// Rebuild from the last LAN snapshot and the cached USB endpoints, with no network
        /// traffic.
        /// </summary>
        CachedOnly,
    }

    /// <summary>
    /// Declaration order is the sort order: BuildMergedWifiRows orders by this value, so Connected
    /// rows come first.
    /// </summary>
    private enum WifiRowKind
    {
        Connected,
        Cached,
        Discovered,
    }

    /// <summary>
    /// Worked cases: a background reload with a probe 1200 ms ago gives KeepRecentProbe; any rescan
    /// gives FullProbe; an interactive load or a watch tick with browseLan gives PassiveBrowse; a
    /// background reload with the last browse 2000 ms ago gives CachedOnly. The recency test only
    /// applies when neither rescan nor interactive is set.
    /// </summary>
    private ListDiscovery ChooseListDiscovery(bool interactive, bool browseLan, bool rescan)
    {
        bool probeRecent = Environment.TickCount64 - Volatile.Read(ref _lastProbeTick) < 3000;
        if (!rescan && !interactive && probeRecent)
            return ListDiscovery.KeepRecentProbe;
        if (rescan)
            return ListDiscovery.FullProbe;
        // Interlocked.Read makes the 64-bit read atomic against the Exchange writes in the browse
        // and probe paths.
        long lanSince = Environment.TickCount64 - Interlocked.Read(ref _lastLanBrowseTick);
        if (interactive || browseLan || lanSince >= 5000)
            return ListDiscovery.PassiveBrowse;
        return ListDiscovery.CachedOnly;
    }

    /// <summary>
    /// Runs the chosen strategy and returns true when the caller should remember and paint the
    /// result. KeepRecentProbe returns true without changes; the cached path returns whether the
    /// window is still open.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> RefreshDiscoveredBoardsAsync(
        System.Collections.Generic.List<HidDeviceInfo> list,
        bool interactive,
        bool browseLan,
        bool rescan)
    {
        switch (ChooseListDiscovery(interactive, browseLan, rescan))
        {
            case ListDiscovery.KeepRecentProbe:
                return true;
            case ListDiscovery.FullProbe:
                return await ApplyFullProbeAsync(list).ConfigureAwait(true);
            case ListDiscovery.PassiveBrowse:
                return await ApplyPassiveBrowseAsync(list, interactive).ConfigureAwait(true);
            default:
                // 待机刷新：目录缓存 + 上次发现即可，不开 mDNS（省时 + 避免 LAN 扫描感）
                ReplaceDiscoveredFromLan(null, fromRefresh: true);
                // Supplements and pins are merged back after the rebuild, because
                // ReplaceDiscoveredFromLan replaces _discovered.
                RetainSupplements();
                return IsAlive;
        }
    }

    /// <summary>
    /// Full probe. If the startup probe is still running, it is joined instead and false is
    /// returned, since the join already painted. The list is copied before leaving the UI thread so
    /// the probe works on a stable snapshot. Results are kept only if the window is alive, the
    /// token is not cancelled and no abandon is pending. A failure paints the given list and
    /// returns false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyFullProbeAsync(
        System.Collections.Generic.List<HidDeviceInfo> list)
    {
        if (!_deviceManager.IsStartupWifiBoardProbeCompleted)
        {
            await JoinStartupProbeAsync().ConfigureAwait(true);
            return false;
        }
        // Also stamps the LAN browse time, so background reloads in the next 5 s stay on the
        // cache.
        Interlocked.Exchange(ref _lastLanBrowseTick, Environment.TickCount64);
        try
        {
            var known = _discovered.ToList();
            // The manager's probe token; CancelWifiBoardProbe in Closing and provisioning cancels
            // this probe through it.
            var probeToken = _deviceManager.WifiBoardProbeToken;
            // Cancellation reaches the probe twice: through the stop predicate, which also checks
            // IsAlive, and through the token itself.
            var probe = await System.Threading.Tasks.Task.Run(() => WifiBoardProbe.CollectAsync(
                _deviceManager,
                known,
                null,
                () => !IsAlive || probeToken.IsCancellationRequested,
                bleRelease: WifiBoardBleRelease.OpenedOnly,
                cancellationToken: probeToken)).ConfigureAwait(true);
            // Discards the result if the window closed, the probe was cancelled, or provisioning
            // took over while it ran.
            if (!IsAlive || probeToken.IsCancellationRequested
                || Volatile.Read(ref _abandonListRefresh) != 0)
                return false;
            // Rebuilds _discovered from the reachable boards and replaces the supplements.
            ApplyProbeDiscovery(probe);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent: nothing is painted and no error is shown.
            return false;
        }
        catch (System.Exception ex)
        {
            // Other failures are logged, and the already fetched HID list is still painted so the
            // cards are current.
            WifiDebugLogger.Log($"refresh probe fail {ex.GetType().Name}: {ex.Message}");
            PaintDeviceInfoPanel(list);
            return false;
        }
    }

    /// <summary>
    /// Passive LAN browse with a timeout of 5 s for interactive loads and 3 s otherwise. It stamps
    /// the browse time first, so a failing browse is not retried on every background reload. A
    /// failure paints the given list and returns false; success rebuilds _discovered from the
    /// browsed boards.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyPassiveBrowseAsync(
        System.Collections.Generic.List<HidDeviceInfo> list,
        bool interactive)
    {
        Interlocked.Exchange(ref _lastLanBrowseTick, Environment.TickCount64);
        IReadOnlyList<WifiMdnsEndpoint> boards;
        try
        {
            // An interactive browse waits up to 5 s and a background browse waits up to 3 s. The
            // browse does no RSSI probing of the boards.
            boards = await _deviceManager.BrowseWifiBoardsAsync(
                TimeSpan.FromSeconds(interactive ? 5 : 3)).ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            WifiDebugLogger.Log($"refresh browse fail {ex.GetType().Name}: {ex.Message}");
            PaintDeviceInfoPanel(list);
            return false;
        }
        // The browse can outlive the window; nothing is merged after close.
        if (!IsAlive) return false;
        ReplaceDiscoveredFromLan(boards, fromRefresh: true);
        RetainSupplements();
        return IsAlive;
    }

    /// <summary>刷新按钮忙碌态：保持当前宽度、切换文案并禁用；空闲时恢复。</summary>
    private void SetRefreshButtonBusy(bool busy)
    {
        // Without both controls there is nothing to toggle.
        if (RefreshDeviceButton is null || RefreshDeviceLabel is null) return;
        if (busy)
        {
            // MinWidth is raised to the current width before the label changes, so the button does
            // not shrink with a shorter busy text. It is not lowered again, so the width can only
            // grow over the life of the window.
            if (RefreshDeviceButton.ActualWidth > RefreshDeviceButton.MinWidth)
                RefreshDeviceButton.MinWidth = RefreshDeviceButton.ActualWidth;
            RefreshDeviceLabel.Text = Localizer.GetString("settings.refreshing_devices");
            RefreshDeviceButton.IsEnabled = false;
            return;
        }
        RefreshDeviceLabel.Text = Localizer.GetString("settings.refresh_devices");
        RefreshDeviceButton.IsEnabled = true;
    }

    /// <summary>设备状态文案（当前支持数量或扫描提示等）；为空时隐藏。</summary>
    private void SetDeviceInfoStatus(string? text)
    {
        // Empty or null text collapses the status line rather than leaving a blank gap.
        if (DeviceInfoStatus is null) return;
        if (string.IsNullOrEmpty(text))
        {
            DeviceInfoStatus.Text = string.Empty;
            DeviceInfoStatus.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        DeviceInfoStatus.Text = text;
        DeviceInfoStatus.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds every card from the given list. USB entries are kept only if they support
    /// interactive mode; Wi‑Fi and BLE entries are always kept. Then come Wi‑Fi rows not already
    /// covered by a HID card. The panel's height is held during the swap and released after layout,
    /// so the window does not collapse and jump for a frame.
    /// </summary>
    private void PaintDeviceInfoPanel(System.Collections.Generic.IReadOnlyList<HidDeviceInfo> hidList)
    {
        if (DeviceInfoPanel is null) return;
        // Skipped while an alias is being edited; the editor's saved callback queues the refresh
        // that repaints afterwards.
        if (Volatile.Read(ref _aliasEditing) != 0) return;
        HoldDeviceInfoPanelHeight();

        // Computed before any card is built, from the same list, so the HID and discovered rows
        // cover different boards.
        var extraWifi = ExtraWifiRowsNotInHid(hidList);
        var cards = new System.Windows.Controls.StackPanel();
        int totalCards = 0;
        for (int i = 0; i < hidList.Count; i++)
        {
            var info = hidList[i];
            // 设备 TAB：USB / 无线 / BLE（HID 或 MM 会话）。
            bool isWifiRow = WifiDeviceManager.IsWifiDevicePath(info.DevicePath);
            bool isBleInDevice = BleXsGattConstants.IsBleDevicePath(info.DevicePath);
            // A USB entry without interactive support gets no card.
            if (!isWifiRow && !isBleInDevice &&
                info.CollaborativeInfo?.SupportsInteractive != true)
            {
                continue;
            }
            // Card numbers are 1-based and count only the cards shown, so skipped entries leave no
            // gaps.
            var card = BuildHidInfoCard(totalCards + 1, info, hidList);
            if (totalCards > 0) card.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            cards.Children.Add(card);
            totalCards++;
        }

        // Discovered rows are added only when wireless is enabled. The else branch sets a zero
        // margin, so the first card has no top gap.
        if (C3Wireless.Enabled)
        {
            foreach (var row in extraWifi)
            {
                var w = BuildWifiRow(row);
                if (totalCards > 0) w.Margin = new System.Windows.Thickness(0, 8, 0, 0);
                else w.Margin = new System.Windows.Thickness(0);
                cards.Children.Add(w);
                totalCards++;
            }
        }

        bool anyItem = totalCards > 0;

        // Null hides the status line whenever any card is shown.
        SetDeviceInfoStatus(anyItem ? null
            : Localizer.GetString("meeting.device.none_connected"));

        // The old children are cleared only after the new tree is fully built, which keeps the gap
        // between old and new content short.
        DeviceInfoPanel.Children.Clear();
        if (!anyItem)
        {
            // The empty-state hint key depends on whether wireless is enabled.
            DeviceInfoPanel.Children.Add(new WpfTextBlock
            {
                Text = Localizer.GetString(
                    C3Wireless.Enabled ? "meeting.device.none_connected_hint" : "meeting.device.none_connected_usb"),
                FontSize = 13.0,
                Opacity = 0.78,
                Foreground = LabelBrush(),
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                TextWrapping = WpfTextWrapping.Wrap
            });
            ReleaseDeviceInfoPanelHeightAfterLayout();
            return;
        }

        DeviceInfoPanel.Children.Add(cards);
        ReleaseDeviceInfoPanelHeightAfterLayout();
    }

    /// <summary>
    /// Pins the current height as MinHeight. Heights of 1 or less are ignored, so a panel that was
    /// never measured is not pinned to zero.
    /// </summary>
    private void HoldDeviceInfoPanelHeight()
    {
        if (DeviceInfoPanel is null)
            return;
        var height = DeviceInfoPanel.ActualHeight;
        if (height > 1)
            DeviceInfoPanel.MinHeight = height;
    }

    /// <summary>
    /// UpdateLayout measures the new children before MinHeight is dropped, so the panel shrinks
    /// straight to its final height. The viewport is then fitted to the new cards.
    /// </summary>
    private void ReleaseDeviceInfoPanelHeightAfterLayout()
    {
        if (DeviceInfoPanel is null)
            return;
        DeviceInfoPanel.UpdateLayout();
        DeviceInfoPanel.MinHeight = 0;
        FitDeviceInfoViewport();
    }

    /// <summary>
    /// Caps the scroller at the height of the first DeviceInfoVisibleCards cards, so more cards
    /// scroll. With that many cards or fewer, or when the panel does not hold the single card
    /// stack, the cap is removed. Cards not measured yet trigger one retry at Loaded priority;
    /// allowRetry false stops a second retry.
    /// </summary>
    private void FitDeviceInfoViewport(bool allowRetry = true)
    {
        if (DeviceInfoScroller is null || DeviceInfoPanel is null)
            return;
        DeviceInfoPanel.UpdateLayout();
        // PaintDeviceInfoPanel puts either one stack of cards or one hint text in the panel; only
        // the stack case can need a cap.
        if (DeviceInfoPanel.Children.Count != 1
            || DeviceInfoPanel.Children[0] is not System.Windows.Controls.StackPanel cards
            || cards.Children.Count <= DeviceInfoVisibleCards)
        {
            DeviceInfoScroller.ClearValue(System.Windows.FrameworkElement.MaxHeightProperty);
            return;
        }

        double height = VisibleCardHeight(cards, DeviceInfoVisibleCards);
        if (height < 1)
        {
            if (allowRetry)
            {
                Dispatcher.BeginInvoke(
                    new System.Action(() => FitDeviceInfoViewport(false)),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            return;
        }

        // A first cap, then a second measure after the scroller lays out. Applying the cap can
        // change the available width, which changes wrapped text heights and so the card heights.
        DeviceInfoScroller.MaxHeight = height;
        DeviceInfoScroller.UpdateLayout();
        double refined = VisibleCardHeight(cards, DeviceInfoVisibleCards);
        if (refined > 1)
            DeviceInfoScroller.MaxHeight = refined;
    }

    /// <summary>
    /// Sums height plus top and bottom margin for the first count FrameworkElement children. For
    /// example, cards of 120 and 100 px where the second has an 8 px top margin give 228. Returns 0
    /// when fewer than count such children exist, which the caller reads as not measured.
    /// </summary>
    private static double VisibleCardHeight(
        System.Windows.Controls.StackPanel cards,
        int count)
    {
        double total = 0;
        int measured = 0;
        foreach (var child in cards.Children)
        {
            if (child is not System.Windows.FrameworkElement element)
                continue;
            total += element.ActualHeight + element.Margin.Top + element.Margin.Bottom;
            measured++;
            if (measured == count)
                break;
        }
        return measured == count ? total : 0;
    }

    /// <summary>
    /// Builds the Wi‑Fi rows not already shown as HID cards. Rows are removed when their host:port
    /// matches a Wi‑Fi HID path, or when their normalized instance name matches a connected board.
    /// Both key sets ignore case.
    /// </summary>
    private System.Collections.Generic.List<WifiRowModel> ExtraWifiRowsNotInHid(
        System.Collections.Generic.IReadOnlyList<HidDeviceInfo> hidList)
    {
        var hidHosts = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var info in hidList)
        {
            if (!WifiDeviceManager.IsWifiDevicePath(info.DevicePath)) continue;
            // Paths that do not parse are skipped here, so their boards are not excluded by host.
            if (TryParseWifiPath(info.DevicePath, out var host, out var port))
                hidHosts.Add($"{host}:{port}");
        }

        // 按 IC 序号去重：多个 AP（多网卡）可广播同一设备名，避免同一套板卡出现两行
        var hidInsts = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Instance names reported as connected by the manager; blank names after normalization are
        // ignored.
        foreach (var active in _deviceManager.ConnectedWifiInstanceNames())
        {
            var normalized = WifiDeviceManager.NormalizeBoardInstanceName(active);
            if (!string.IsNullOrWhiteSpace(normalized)) hidInsts.Add(normalized!);
        }

        var rows = new System.Collections.Generic.List<WifiRowModel>();
        foreach (var row in BuildMergedWifiRows())
        {
            if (hidHosts.Contains($"{row.Host}:{row.Port}")) continue;
            var inst = WifiDeviceManager.NormalizeBoardInstanceName(row.InstanceName);
            if (inst is not null && hidInsts.Contains(inst)) continue;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Builds one bordered card. Wi‑Fi entries with a parsed host get an inline alias editor and a
    /// disconnect button; others get a plain numbered title. Below the title come detail lines
    /// (instance name, USB Wi‑Fi module state, SSID, host and signal, a touch-unreachable warning),
    /// then the projection preview and a firmware line.
    /// </summary>
    private Border BuildHidInfoCard(
        int index,
        HidDeviceInfo info,
        System.Collections.Generic.IReadOnlyList<HidDeviceInfo> all)
    {
        bool isBle = BleXsGattConstants.IsBleDevicePath(info.DevicePath);
        bool isWifi = WifiDeviceManager.IsWifiDevicePath(info.DevicePath);
        string host = string.Empty;
        int wifiPort = 0;
        // Only Wi‑Fi paths are parsed. host and wifiPort keep their defaults when parsing is
        // skipped or fails.
        bool hasWifiHost = isWifi && TryParseWifiPath(info.DevicePath, out host, out wifiPort);
        // The instance name comes from the manager when it has one for this path. Otherwise it is
        // derived from ProductName through NormalizeBoardInstanceName, which may give null.
        string? instanceName = hasWifiHost && _deviceManager.TryGetWifiInstanceName(info.DevicePath, out var inst)
            ? inst
            : WifiDeviceManager.NormalizeBoardInstanceName(info.ProductName);
        string? alias = null;
        // A stored alias from the manager wins, even when blank; blank becomes null, meaning no
        // alias. Only without a stored alias is one looked up in the discovered list, then derived
        // from ProductName.
        if (hasWifiHost && _deviceManager.TryGetWifiBoardAlias(info.DevicePath, out var fixedAlias))
        {
            alias = string.IsNullOrWhiteSpace(fixedAlias) ? null : fixedAlias;
        }
        else if (hasWifiHost)
        {
            alias = FindDiscoveredAlias(instanceName, host, wifiPort)
                ?? WifiDeviceManager.TryWifiDisplayAlias(info.ProductName);
        }

        // Title fallback chain: alias, then ProductName, then the localized unknown-device text.
        var displayName = !string.IsNullOrWhiteSpace(alias)
            ? alias!
            : (string.IsNullOrWhiteSpace(info.ProductName)
                ? Localizer.GetString("settings.unknown_device")
                : info.ProductName);

        // Column 0 takes the remaining width with MinWidth 0 so long names can shrink; column 1
        // holds the link tag at its natural width.
        var title = new WpfGrid { Margin = new System.Windows.Thickness(0, 0, 0, 2) };
        title.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new WpfGridLength(1, WpfGridUnitType.Star),
            MinWidth = 0,
        });
        title.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = WpfGridLength.Auto
        });
        if (C3Wireless.Enabled)
        {
            var linkTagPanel = new WpfStackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                Opacity = 0.78
            };
            // Wi‑Fi 路径标注为无线，其余标注为 USB。
            bool wifiWireless = WifiDeviceManager.IsWifiDevicePath(info.DevicePath);
            // Tags Wi‑Fi paths as wireless and every other path as USB, BLE included.
            string linkTag = wifiWireless
                ? Localizer.GetString("meeting.device.link_wifi")
                : Localizer.GetString("meeting.device.link_usb");
            linkTagPanel.Children.Add(MakeLinkIcon(
                wifiWireless ? "wifi_4" : "usb_plug", 13.0, LabelBrush(),
                wifiWireless ? new System.Windows.Thickness(0, -3, 4, 1) : new System.Windows.Thickness(0)));
            linkTagPanel.Children.Add(new WpfTextBlock
            {
                Text = linkTag,
                FontSize = 12.0,
                Margin = new System.Windows.Thickness(4, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = LabelBrush()
            });
            WpfGrid.SetColumn(linkTagPanel, 1);
            title.Children.Add(linkTagPanel);
        }
        if (hasWifiHost)
        {
            // Model used only as the disconnect button's Tag. OnWifiRowDisconnectClicked rebuilds
            // the path from its Host and Port.
            var nameRow = new WifiRowModel
            {
                Host = host,
                Port = wifiPort,
                InstanceName = instanceName ?? info.ProductName,
                Alias = alias,
                Kind = WifiRowKind.Connected
            };
            var disconnectButton = MakeWifiActionButton(
                Localizer.GetString("wifi.disconnect"), 44, OnWifiRowDisconnectClicked, nameRow);
            disconnectButton.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            disconnectButton.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Disabled while Wi‑Fi work is running. The card is rebuilt when busy ends, through
            // SetWifiBusy's repaint.
            disconnectButton.IsEnabled = !_wifiBusy;

            var indexBlock = new WpfTextBlock
            {
                Text = $"#{index}  ",
                FontSize = 14.0,
                FontWeight = WpfFontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = IconBrush()
            };
            var editor = BuildAliasNameEditor(displayName, alias, instanceName ?? info.ProductName, info.DevicePath);
            var textBlock = new WpfGrid { HorizontalAlignment = WpfHorizontalAlignment.Left, ClipToBounds = true };
            textBlock.ColumnDefinitions.Add(
                new System.Windows.Controls.ColumnDefinition { Width = WpfGridLength.Auto });
            textBlock.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new WpfGridLength(1, WpfGridUnitType.Star),
                MinWidth = 0
            });
            textBlock.ColumnDefinitions.Add(
                new System.Windows.Controls.ColumnDefinition { Width = WpfGridLength.Auto });
            WpfGrid.SetColumn(indexBlock, 0);
            WpfGrid.SetColumn(editor, 1);
            WpfGrid.SetColumn(disconnectButton, 2);
            textBlock.Children.Add(indexBlock);
            textBlock.Children.Add(editor);
            textBlock.Children.Add(disconnectButton);
            WpfGrid.SetColumn(textBlock, 0);
            title.Children.Add(textBlock);
            // Gives the alias editor the width left in the title column. For example, a column of
            // 300 with an index of 30 and a button of 50 plus 6 margin leaves 214. The floor is 48
            // px. A column width of 0 means it is not measured yet, so nothing is set.
            void ConstrainTitleText()
            {
                var colW = title.ColumnDefinitions[0].ActualWidth;
                if (colW <= 0) return;
                textBlock.MaxWidth = colW;
                double indexW = indexBlock.ActualWidth + disconnectButton.ActualWidth + disconnectButton.Margin.Left;
                if (editor is WifiAliasNameEditor inlineEditor)
                    inlineEditor.ConstrainToWidth(System.Math.Max(48, colW - indexW));
            }
            // Both size changes are hooked, because the column width and the text grid's own
            // measure can settle in either order.
            title.SizeChanged += (_, _) => ConstrainTitleText();
            textBlock.SizeChanged += (_, _) => ConstrainTitleText();
        }
        else
        {
            var titleText = new WpfTextBlock
            {
                Text = $"#{index}  {displayName}",
                FontSize = 14.0,
                FontWeight = WpfFontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = IconBrush()
            };
            WpfGrid.SetColumn(titleText, 0);
            title.Children.Add(titleText);
        }

        var body = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // The instance name is shown under the title when it is known, even if the title already
        // shows it.
        if (isWifi && hasWifiHost && !string.IsNullOrWhiteSpace(instanceName))
            body.Children.Add(MakeDetailLine(instanceName!));

        if (ShowWritingAreaSize && info.WidthMm > 0 && info.HeightMm > 0)
            body.Children.Add(MakeDetailLine(
                string.Format(CultureInfo.CurrentCulture,
                    Localizer.GetString("meeting.device.size_mm_fmt"), info.WidthMm, info.HeightMm)));

        // 仅 USB HID 端子标注 Wi‑Fi 模块状态；Wi-Fi / BLE 板卡有自己的链路标签
        if (!isBle && !isWifi)
        {
            // The module status line is added only for USB entries that report a supported module;
            // NotReady gets its own colour.
            UsbWifiCardStatus wifiStatus = info.GetUsbWifiCardStatus(all);
            if (wifiStatus != UsbWifiCardStatus.Unsupported)
            {
                string wifiKey = wifiStatus switch
                {
                    UsbWifiCardStatus.Ready => "wifi.module.ready",
                    UsbWifiCardStatus.Connected => "wifi.module.connected",
                    _ => "wifi.module.not_ready"
                };
                body.Children.Add(MakeDetailLine(
                    Localizer.GetString(wifiKey),
                    wifiStatus == UsbWifiCardStatus.NotReady ? new WpfSolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x5C, 0x26)) : null));
            }
        }

        // Wi‑Fi entries use the Wi‑Fi RSSI and BLE entries the BLE RSSI; USB entries get no signal
        // line.
        int? signal = isWifi ? info.WifiRssiDbm : (isBle ? info.BleRssiDbm : (int?)null);
        if (isWifi && hasWifiHost)
        {
            var rssiText = signal.HasValue
                ? string.Format(CultureInfo.CurrentCulture, Localizer.GetString("wifi.signal_fmt"), signal.Value)
                : string.Empty;
            var prefix = string.IsNullOrEmpty(rssiText) ? host : host + "  ";
            var ssidPart = string.IsNullOrWhiteSpace(info.WifiSsid) ? prefix : info.WifiSsid + "  " + prefix;
            body.Children.Add(string.IsNullOrEmpty(rssiText)
                ? MakeDetailLine(ssidPart)
                : MakeWifiSignalLine(ssidPart, rssiText, signal));
        }
        else if (signal.HasValue)
        {
            body.Children.Add(MakeDetailLine(
                string.Format(CultureInfo.CurrentCulture,
                    Localizer.GetString("wifi.signal_fmt"), signal.Value)));
        }

        // HardwareVerified null means touch is not verified yet, false means it is unreachable.
        // Either state hides the projection preview, but only false adds a warning line. Entries
        // marked as USB duplicates are excluded from both.
        bool touchUnverified = (isWifi || isBle) && info.IsConnected &&
                               info.HardwareVerified is null && !info.SuppressTouchAsUsbDuplicate;
        bool touchUnreachable = (isWifi || isBle) && info.IsConnected &&
                                info.HardwareVerified == false && !info.SuppressTouchAsUsbDuplicate;
        if (touchUnreachable)
            body.Children.Add(new WpfTextBlock
            {
                Text = Localizer.GetString("meeting.device.touch_unreachable"),
                FontSize = 12.0,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
                Foreground = new WpfSolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x5C, 0x26)),
                TextWrapping = WpfTextWrapping.Wrap
            });

        // The projection preview is offered only when touch is usable or the entry is not
        // wireless.
        var projectionHero = (touchUnverified || touchUnreachable)
            ? null
            : BuildProjectionHero(info);

        var stackContent = new System.Windows.Controls.StackPanel();
        stackContent.Children.Add(title);
        if (body.Children.Count > 0) stackContent.Children.Add(body);
        if (projectionHero is not null)
        {
            projectionHero.Margin = new System.Windows.Thickness(0, 12, 0, 0);
            stackContent.Children.Add(projectionHero);
        }
        var firmwareLine = FormatDeviceFirmware(info);
        if (firmwareLine is not null)
        {
            var firmwareText = MakeDetailLine(string.Format(
                CultureInfo.CurrentCulture,
                Localizer.GetString("meeting.device.firmware_fmt"),
                firmwareLine));
            // The firmware line sits 12 px below a projection preview and 8 px below plain detail
            // lines.
            firmwareText.Margin = new System.Windows.Thickness(0, projectionHero is not null ? 12.0 : 8.0, 0, 0);
            stackContent.Children.Add(firmwareText);
        }

        // FindResource throws when a key is missing, unlike the TryFindResource fallbacks used
        // elsewhere, so the two chip resources must be present.
        var border = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(12, 10, 12, 10),
            CornerRadius = new System.Windows.CornerRadius(8.0),
            Background = (System.Windows.Media.Brush)FindResource("MeetingChipTint"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("MeetingChipRim"),
            BorderThickness = new System.Windows.Thickness(1.0),
            Child = stackContent
        };
        return border;
    }

    /// <summary>
    /// Formats firmware values as 4-digit uppercase hex and leaves out zero values. For example,
    /// version 0x0102 with checksums 0xABCD and 0x1234 gives "0102 · ABCD · 1234"; version 0 with
    /// only Checksum 0x0042 gives "0042". All zero returns null and the card has no firmware line.
    /// </summary>
    private static string? FormatDeviceFirmware(HidDeviceInfo info)
    {
        string? version = info.VersionNumber != 0 ? $"{info.VersionNumber:X4}" : null;
        string? checksums = null;
        if (info.FirmwareChecksum != 0 && info.Checksum != 0)
            checksums = $"{info.FirmwareChecksum:X4} · {info.Checksum:X4}";
        else if (info.Checksum != 0)
            checksums = $"{info.Checksum:X4}";
        else if (info.FirmwareChecksum != 0)
            checksums = $"{info.FirmwareChecksum:X4}";
        if (version is null) return checksums;
        if (checksums is null) return version;
        return version + " · " + checksums;
    }

    /// <summary>
    /// Caption under the projection preview: the localized position name, plus a paused note when
    /// input is paused. Entries marked as USB duplicates get null, so no caption.
    /// </summary>
    private static string? FormatProjectionCaption(HidDeviceInfo info)
    {
        if (info.SuppressTouchAsUsbDuplicate) return null;
        var pos = info.CollaborativeInfo?.BoardPosition ?? BoardPosition.None;
        string caption = pos switch
        {
            BoardPosition.OneToOne => Localizer.GetString("meeting.device.projection_full"),
            BoardPosition.Left => Localizer.GetString("meeting.device.projection_thumb_left"),
            BoardPosition.Right => Localizer.GetString("meeting.device.projection_thumb_right"),
            _ => Localizer.GetString("meeting.device.projection_none")
        };
        string line = string.Format(CultureInfo.CurrentCulture,
            Localizer.GetString("meeting.device.projection_line_fmt"), caption);
        if (info.InputPaused)
            line += " · " + Localizer.GetString("meeting.device.input_paused");
        return line;
    }

    /// <summary>
    /// Two runs: a prefix in the label colour, then the RSSI text in the colour WifiRssiBrush
    /// picks, falling back to the label colour when it returns null.
    /// </summary>
    private WpfTextBlock MakeWifiSignalLine(string prefix, string rssiText, int? rssi)
    {
        var block = new WpfTextBlock
        {
            FontSize = 12.0,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            TextWrapping = WpfTextWrapping.Wrap
        };
        block.Inlines.Add(new System.Windows.Documents.Run(prefix) { Foreground = LabelBrush() });
        block.Inlines.Add(new System.Windows.Documents.Run(rssiText)
        {
            Foreground = BleXsGattConstants.WifiRssiBrush(rssi) ?? LabelBrush()
        });
        return block;
    }

    /// <summary>
    /// A custom foreground is shown at full opacity; the default label brush is dimmed to 0.86.
    /// </summary>
    private WpfTextBlock MakeDetailLine(string text, System.Windows.Media.Brush? foreground = null)
    {
        return new WpfTextBlock
        {
            Text = text,
            FontSize = 12.0,
            Foreground = foreground ?? LabelBrush(),
            Opacity = foreground is not null ? 1.0 : 0.86,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            TextWrapping = WpfTextWrapping.Wrap
        };
    }

    /// <summary>
    /// Three outcomes: a wrapped note when touch is routed through USB, a plain unsupported note
    /// when the board is not an active interactive board, or a clickable screen preview with a
    /// caption. An entry with no collaborative info still counts as active when connected.
    /// </summary>
    private System.Windows.FrameworkElement BuildProjectionHero(HidDeviceInfo info)
    {
        bool suppressed = info.SuppressTouchAsUsbDuplicate;
        var collab = info.CollaborativeInfo;
        bool activeBoard = info.IsConnected && !suppressed &&
            (collab is null || collab.SupportsInteractive);

        if (suppressed)
        {
            var label = MakeProjectionValueText(Localizer.GetString("meeting.device.projection_via_usb"));
            label.MaxWidth = 360;
            label.TextWrapping = WpfTextWrapping.Wrap;
            return label;
        }

        if (!activeBoard)
        {
            return MakeProjectionValueText(Localizer.GetString("meeting.device.projection_unsupported"));
        }

        var current = collab?.BoardPosition ?? BoardPosition.None;
        // Positions outside the three known ones preview as an empty frame.
        var preview = current is BoardPosition.Left or BoardPosition.Right or BoardPosition.OneToOne
            ? current
            : BoardPosition.None;
        // The path is copied to a local so the click closure does not keep the whole info object.
        string devicePath = info.DevicePath;
        // The preview button is disabled while input is paused, and no click handler is wired in
        // that case either.
        var screen = new System.Windows.Controls.Button {
            Content = MakeProjectionScreen(
                preview, true, info.WidthMm, info.HeightMm, 250, 140, 8, quietFrame: true),
            HorizontalAlignment = WpfHorizontalAlignment.Center,
            Padding = new Thickness(0),
            Focusable = false,
            IsEnabled = !info.InputPaused,
            Style = TryFindResource("MeetingProjectionHeroButtonStyle") as System.Windows.Style
        };
        if (!info.InputPaused)
        {
            // Passes the position shown at paint time; the dialog reads the live position again
            // and uses this only when the device is no longer listed.
            BottomToolbarControl.WireButton(screen,
                (sender, args) => OpenProjectionDialog(devicePath, current));
        }

        var panel = new System.Windows.Controls.StackPanel
        {
            HorizontalAlignment = WpfHorizontalAlignment.Stretch
        };
        panel.Children.Add(screen);
        var caption = FormatProjectionCaption(info);
        if (caption is not null)
        {
            var line = new WpfTextBlock
            {
                Text = caption,
                FontSize = 12.0,
                Opacity = 0.86,
                Margin = new System.Windows.Thickness(0, 8, 0, 0),
                HorizontalAlignment = WpfHorizontalAlignment.Center,
                Foreground = LabelBrush()
            };
            panel.Children.Add(line);
        }
        return panel;
    }

    /// <summary>
    /// Looks the device up again in the live list, because the card may be stale. When found, its
    /// current position and size replace the painted values; when missing, the painted position and
    /// a 0 x 0 size are used, and 0 x 0 falls back to a 4:3 preview. Then it builds three choice
    /// thumbs and shows a modal glass dialog.
    /// </summary>
    private void OpenProjectionDialog(string devicePath, BoardPosition painted)
    {
        if (!IsAlive || string.IsNullOrEmpty(devicePath))
            return;

        var list = _deviceManager.GetConnectedDeviceList();
        var current = painted;
        int widthMm = 0;
        int heightMm = 0;
        foreach (var candidate in list)
        {
            if (!string.Equals(candidate.DevicePath, devicePath, System.StringComparison.OrdinalIgnoreCase)) continue;
            current = candidate.CollaborativeInfo?.BoardPosition ?? BoardPosition.None;
            widthMm = candidate.WidthMm;
            heightMm = candidate.HeightMm;
            break;
        }

        // Declared before the thumbs so their close callbacks capture the variable; it is assigned
        // by CreateResult before ShowDialog, so a click always finds it set.
        System.Windows.Window dialog = null!;
        var choices = new System.Windows.Controls.StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = WpfHorizontalAlignment.Center
        };

        // Each thumb gets the live current position for its selected look and a callback that
        // closes the dialog once a change succeeds.
        void AddChoice(BoardPosition position, string captionKey)
        {
            choices.Children.Add(MakeProjectionThumb(devicePath, position, current, widthMm, heightMm,
                Localizer.GetString(captionKey), () => dialog?.Close()));
        }

        AddChoice(BoardPosition.OneToOne, "meeting.device.projection_full");
        AddChoice(BoardPosition.Left, "meeting.device.projection_thumb_left");
        AddChoice(BoardPosition.Right, "meeting.device.projection_thumb_right");

        var closeButton = new System.Windows.Controls.Button
        {
            Content = Localizer.GetString("dialog.close"),
            IsCancel = true
        };
        dialog = MeetingGlassDialog.CreateResult(
            this,
            Localizer.GetString("meeting.device.projection_group"),
            choices,
            closeButton,
            maxWidth: 360);
        // Blocks until the dialog closes; the result is not used, since thumbs apply their change
        // directly.
        _ = dialog.ShowDialog();
    }

    /// <summary>投影预览：底图为全屏底板（客户区矩形），蓝框为板卡在客户区内的位置；按比例缩放填满 Frame。</summary>
    private System.Windows.FrameworkElement MakeProjectionScreen(
        BoardPosition position,
        bool selected,
        int widthMm,
        int heightMm,
        double maxFrameWidth,
        double maxFrameHeight,
        double cornerRadius = 3,
        bool quietFrame = false)
    {
        // The frame follows the aspect of the screen the meeting window is on, within the given
        // maximum box.
        ProjectionFrameSize(maxFrameWidth, maxFrameHeight, out double frameW, out double frameH);
        // The quiet hero frame always uses a 1 px border; small thumbs use 2 px when selected.
        double borderThickness = quietFrame ? 1.0 : selected ? 2.0 : 1.0;
        double innerCanvasW = System.Math.Max(1, frameW - borderThickness * 2);
        double innerCanvasH = System.Math.Max(1, frameH - borderThickness * 2);
        // Only the quiet frame gets inner padding: 10 % of the shorter inner side, at least 8. For
        // example, a 249x140 frame has a 247x138 inner area, a padding of round(13.8) = 14, and
        // 219x110 of content.
        double canvasPad = quietFrame
            ? System.Math.Max(8, System.Math.Round(System.Math.Min(innerCanvasW, innerCanvasH) * 0.10))
            : 0;
        double canvasContentW = System.Math.Max(1, innerCanvasW - canvasPad * 2);
        double canvasContentH = System.Math.Max(1, innerCanvasH - canvasPad * 2);

        Border? marker = null;
        // Only the three known positions draw a marker; any other value leaves the frame empty.
        bool displayPosition = position is
            BoardPosition.Left or BoardPosition.Right or BoardPosition.OneToOne;
        if (displayPosition)
        {
            // Uses the device's millimetre aspect; a missing width or height falls back to 4:3.
            double devAspect = widthMm > 0 && heightMm > 0
                ? widthMm / (double)heightMm
                : 4.0 / 3.0;
            // The rectangle is computed in content space and shifted by the padding through the
            // margin below.
            ProjectionBoardRect(position, devAspect, canvasContentW, canvasContentH,
                out double rx, out double ry, out double rw, out double rh);
            // The marker is strong when selected or in the hero and faint on unselected thumbs.
            Brush markerFill = new WpfSolidColorBrush(System.Windows.Media.Color.FromRgb(0x3C, 0xCB, 0xE2))
            {
                Opacity = quietFrame || selected ? 0.92 : 0.28
            };
            marker = new Border
            {
                Width = System.Math.Max(1, rw),
                Height = System.Math.Max(1, rh),
                CornerRadius = new System.Windows.CornerRadius(quietFrame ? 6.0 : 1.5),
                Background = markerFill,
                HorizontalAlignment = WpfHorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(
                    System.Math.Max(0, rx + canvasPad),
                    System.Math.Max(0, ry + canvasPad),
                    0,
                    0),
                SnapsToDevicePixels = true
            };
        }
        // Selected thumbs use the active rim resource, or a fixed fallback colour when the
        // resource is missing. The hero and unselected thumbs use the chip rim.
        var frame = new System.Windows.Controls.Border
        {
            Width = frameW,
            Height = frameH,
            CornerRadius = new System.Windows.CornerRadius(cornerRadius),
            BorderThickness = new System.Windows.Thickness(borderThickness),
            BorderBrush = !quietFrame && selected
                ? (TryFindResource("MeetingDesktopActiveRim") as System.Windows.Media.Brush
                    ?? new WpfSolidColorBrush(System.Windows.Media.Color.FromRgb(0x3C, 0xCB, 0xE2)))
                : (TryFindResource("MeetingChipRim") as System.Windows.Media.Brush
                    ?? System.Windows.Media.Brushes.Gray),
            Background = TryFindResource("MeetingGlassChipFill") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        if (marker is not null)
            frame.Child = marker;
        // The clip uses the same radii as the border, so the marker cannot draw over the rounded
        // corners.
        frame.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, frameW, frameH), cornerRadius, cornerRadius);
        return frame;
    }

    /// <summary>
    /// Width over height of the monitor that holds the owner window, or this window when there is
    /// no owner. It uses WinForms Screen.FromHandle. With no handle yet, an empty bounds rectangle
    /// or any exception, it returns 16:9, and exceptions are logged.
    /// </summary>
    private double MeetingScreenAspect()
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(Owner ?? this).Handle;
            if (hwnd == IntPtr.Zero) return 16.0 / 9.0;
            var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
            DrawingRectangle b = screen.Bounds;
            if (b.Width < 1 || b.Height < 1) return 16.0 / 9.0;
            return b.Width / (double)b.Height;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Meeting: projection screen aspect", ex);
            return 16.0 / 9.0;
        }
    }

    /// <summary>预览区 = 主屏宽高比；最宽不超过 maxWidth，高不超过 maxHeight。</summary>
    private void ProjectionFrameSize(double maxWidth, double maxHeight, out double width, out double height)
    {
        // Fits the screen aspect into the box, width first. For 250x140 and 16:9, the height of
        // 140.6 exceeds 140, so the frame becomes 140 high and 248.9 wide, rounded to 249x140. For
        // 72x40 the result is 71x40. Both sides are at least 1.
        double aspect = MeetingScreenAspect();
        // Guards against a non-finite or non-positive aspect before it is used as a divisor.
        if (double.IsNaN(aspect) || double.IsInfinity(aspect) || aspect <= 0)
            aspect = 16.0 / 9.0;
        width = maxWidth;
        height = width / aspect;
        if (height > maxHeight)
        {
            height = maxHeight;
            width = height * aspect;
        }
        width = System.Math.Max(1, System.Math.Round(width, MidpointRounding.AwayFromZero));
        height = System.Math.Max(1, System.Math.Round(height, MidpointRounding.AwayFromZero));
    }

    /// <summary>底板 = 客户区矩形（与主窗口单板整屏布局一致）。</summary>
    private static void ProjectionBoardRect(
        BoardPosition position,
        double devAspect,
        double canvasW,
        double canvasH,
        out double x,
        out double y,
        out double w,
        out double h)
    {
        // Left uses the left half of the canvas and Right the right half; OneToOne uses the full
        // width.
        double textL = 0.0;
        double textR = 1.0;
        if (position == BoardPosition.Left)
            textR = 0.5;
        else if (position == BoardPosition.Right)
            textL = 0.5;
        // Fraction of the canvas width the board may use; textClientAspect is the aspect of that
        // area.
        double layoutTw = textR - textL;
        double textClientAspect = layoutTw * canvasW / canvasH;
        double vw;
        double vh;
        double vu;
        double vv;
        // A device wider than its area fills the area's width and is centred vertically. For
        // example, Left with 4:3 on 219x110 gives an area aspect of about 0.995, so h = 0.5 × 219
        // / 1.333 ≈ 82.1, y ≈ 14.0, x = 0 and w = 109.5.
        if (devAspect > textClientAspect)
        {
            double layoutTh = layoutTw * canvasW / devAspect;
            vw = layoutTw;
            vh = layoutTh / canvasH;
            vu = 0;
            vv = (1 - vh) / 2.0;
        }
        else
        {
            // Otherwise the device fills the height and is centred horizontally in its area. For
            // example, OneToOne with 4:3 on 219x110 gives w ≈ 146.7, x ≈ 36.2 and h = 110.
            double screenW = canvasH * devAspect;
            vh = 1;
            vw = screenW / canvasW;
            vu = (layoutTw - vw) / 2.0;
            vv = 0;
        }
        x = (textL + vu) * canvasW;
        y = vv * canvasH;
        w = vw * canvasW;
        h = vh * canvasH;
    }

    /// <summary>弹窗示意图：在宽高比正确的底板矩形内定位板卡蓝条（与设备 TAB / 主对话主方案一致）。投影无 Plan A 互反钳制。</summary>
    private System.Windows.Controls.Button MakeProjectionThumb(
        string devicePath,
        BoardPosition position,
        BoardPosition current,
        int widthMm,
        int heightMm,
        string caption,
        System.Action onDone)
    {
        // The thumb is drawn at up to 72x40 with a border that marks the selection. The caption is
        // emphasized when this position is the current one.
        bool selected = position == current;
        bool enabled = true;
        var thumb = MakeProjectionScreen(position, selected, widthMm, heightMm, 72, 40);

        var canvas = new System.Windows.Controls.StackPanel { HorizontalAlignment = WpfHorizontalAlignment.Center };
        canvas.Children.Add(thumb);
        canvas.Children.Add(new WpfTextBlock
        {
            Text = caption,
            FontSize = 11.0,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            Foreground = selected
                ? IconBrush()
                : LabelBrush(),
            Opacity = selected
                ? 1.0
                : 0.86,
            HorizontalAlignment = WpfHorizontalAlignment.Center
        });

        var btn = new System.Windows.Controls.Button
        {
            Content = canvas,
            Padding = new System.Windows.Thickness(6, 6, 6, 4),
            Margin = new System.Windows.Thickness(8, 0, 8, 0),
            MinWidth = 84,
            Height = 72,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Focusable = false,
            IsEnabled = enabled,
            Opacity = enabled ? 1.0 : 0.42,
            Style = TryFindResource("MeetingGlassChipButtonStyle") as System.Windows.Style
        };
        // A click on the current position only closes the dialog. Any other position disables this
        // thumb and applies the change, closing the dialog only when it succeeds. An exception is
        // logged and triggers a list reload.
        BottomToolbarControl.WireButton(btn, async delegate
        {
            // Guards against a click that arrives after the main window closed while the dialog
            // was still up.
            if (!IsAlive || !enabled) return;
            if (position == current)
            {
                onDone?.Invoke();
                return;
            }

            // The button is disabled before awaiting, so a second click cannot start a parallel
            // change for the same thumb.
            btn.IsEnabled = false;
            try
            {
                if (await ApplyMeetingProjectionAsync(devicePath, position).ConfigureAwait(true))
                    onDone?.Invoke();
            }
            catch (System.Exception ex)
            {
                CrashLogger.LogException($"Meeting: projection thumb path={devicePath}", ex);
                if (IsAlive)
                    QueueHidDeviceListReload();
            }
        });
        return btn;
    }

    private System.Windows.Controls.TextBlock MakeProjectionValueText(string text)
    {
        return new WpfTextBlock
        {
            Text = text,
            FontSize = 12.0,
            Opacity = 0.86,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = LabelBrush(),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
    }

    /// <summary>
    /// Lists the other boards that must move with the chosen position. The chosen device is
    /// skipped, as are boards marked as USB duplicates, paused boards and boards not verified as
    /// true. Choosing Left moves boards at Left or OneToOne to Right, and choosing Right mirrors
    /// that. Choosing OneToOne moves boards at Left or Right to OneToOne. Boards with no position
    /// are never included.
    /// </summary>
    private static System.Collections.Generic.List<(string Path, BoardPosition Position)>
        MeetingProjectionCompanions(
            string devicePath,
            BoardPosition choice,
            System.Collections.Generic.IReadOnlyList<HidDeviceInfo> all)
    {
        var list = new System.Collections.Generic.List<(string Path, BoardPosition Position)>();
        foreach (var candidate in all)
        {
            if (string.IsNullOrEmpty(candidate.DevicePath)) continue;
            if (string.Equals(candidate.DevicePath, devicePath, System.StringComparison.OrdinalIgnoreCase))
                continue;
            if (candidate.SuppressTouchAsUsbDuplicate || candidate.InputPaused) continue;
            if (candidate.HardwareVerified != true) continue;
            var pos = candidate.CollaborativeInfo?.BoardPosition ?? BoardPosition.None;
            // For example, when board A is set to OneToOne while board B sits at Left, B is listed
            // as OneToOne too.
            if (choice == BoardPosition.OneToOne)
            {
                if (pos is not (BoardPosition.Left or BoardPosition.Right)) continue;
                list.Add((candidate.DevicePath, BoardPosition.OneToOne));
            }
            else if (choice == BoardPosition.Left)
            {
                if (pos == BoardPosition.Left || pos == BoardPosition.OneToOne)
                    list.Add((candidate.DevicePath, BoardPosition.Right));
            }
            else if (choice == BoardPosition.Right)
            {
                if (pos == BoardPosition.Right || pos == BoardPosition.OneToOne)
                    list.Add((candidate.DevicePath, BoardPosition.Left));
            }
        }
        return list;
    }

    /// <summary>
    /// Applies a position change and its companion moves. The main window gets the override layout
    /// first, so the canvas updates at once. The manager calls then run on a worker thread. If the
    /// primary set fails, the main window reloads the layout from the devices and false is
    /// returned. The busy counter blocks competing layout refreshes until the finally.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ApplyMeetingProjectionAsync(
        string path,
        BoardPosition position)
    {
        if (!IsAlive || string.IsNullOrEmpty(path)) return false;
        Interlocked.Increment(ref _projectionBusy);
        try
        {
            var list = _deviceManager.GetConnectedDeviceList();
            var companions = MeetingProjectionCompanions(path, position, list);
            // Override map for the layout, keyed case-insensitively by path: the chosen device
            // plus every companion.
            var overrides = new Dictionary<string, BoardPosition>(StringComparer.OrdinalIgnoreCase)
            {
                [path] = position
            };
            foreach (var (pairPath, pairPosition) in companions)
                overrides[pairPath] = pairPosition;

            // Optimistic layout and badge update before any device call, so the change shows at
            // once.
            TryFindMainWindow()?.ApplyHidLayoutFromLiveDeviceCache(overrides);
            TryFindMeetingWindow()?.UpdateMeetingStatusBadge();

            bool setOk = false;
            // setOk is written inside the worker lambda and read after the await. Exceptions are
            // logged there, leaving setOk false.
            await Task.Run(() =>
            {
                try
                {
                    // Companions are moved only after the primary device accepts; their own
                    // results are not checked.
                    setOk = _deviceManager.TrySetBoardPosition(path, position);
                    if (!setOk)
                        return;
                    _deviceManager.RememberPausedTwinBoardPosition(path, position);
                    foreach (var (pairPath, pairPosition) in companions)
                        _deviceManager.TrySetBoardPosition(pairPath, pairPosition);
                    // Drops the manager's layout cache so the next layout read sees the new
                    // positions.
                    _deviceManager.InvalidateConnectedLayoutsCache();
                }
                catch (System.Exception ex)
                {
                    CrashLogger.LogException(
                        $"Meeting: SetBoardPosition path={path} pos={position}", ex);
                }
            }).ConfigureAwait(true);
            if (!IsAlive) return false;
            if (!setOk)
            {
                // On failure the main window reloads the layout from the devices, undoing the
                // optimistic overrides.
                TryFindMainWindow()?.RefreshHidLayoutFromDevicesForce();
                QueueHidDeviceListReload();
                return false;
            }

            // Reapplied after the device writes, then a list reload repaints the cards with the
            // new positions.
            TryFindMainWindow()?.ApplyHidLayoutFromLiveDeviceCache(overrides);
            TryFindMeetingWindow()?.UpdateMeetingStatusBadge();
            QueueHidDeviceListReload();
            return true;
        }
        finally { Interlocked.Decrement(ref _projectionBusy); }
    }

    /// <summary>把当前板卡位置应用到主对话大屏。</summary>
    private void ApplyMeetingCanvasLayout()
    {
        // Skipped during a projection change, so the override layout it is building stays in
        // place.
        if (!IsAlive || Volatile.Read(ref _projectionBusy) != 0) return;
        _deviceManager.InvalidateConnectedLayoutsCache();
        TryFindMainWindow()?.ApplyHidLayoutFromLiveDeviceCache();
    }

    /// <summary>
    /// First open MeetingWindow in the application's window list, or null.
    /// </summary>
    private static MeetingWindow? TryFindMeetingWindow()
    {
        if (WpfApplication.Current is null) return null;
        foreach (Window window in WpfApplication.Current.Windows)
        {
            if (window is MeetingWindow meeting) return meeting;
        }
        return null;
    }

    /// <summary>会议窗口从专业版 WindowManager 打开时 Owner 为 null，须回退枚举已打开的 MainWindow。</summary>
    private static MainWindow? TryFindMainWindow()
    {
        // The application's MainWindow is preferred; otherwise the open windows are searched for
        // one of the right type.
        if (WpfApplication.Current?.MainWindow is MainWindow res) return res;
        if (WpfApplication.Current is null) return null;
        foreach (Window window in WpfApplication.Current.Windows)
        {
            if (window is MainWindow main) return main;
        }
        return null;
    }

    /// <summary>
    /// Falls back to a fixed brush when the theme resource is missing, so text stays visible.
    /// </summary>
    private System.Windows.Media.Brush IconBrush()
        => TryFindResource("MeetingChipIconBrush") as System.Windows.Media.Brush
            ?? System.Windows.Media.Brushes.Black;

    private System.Windows.Media.Brush LabelBrush()
        => TryFindResource("MeetingChipLabelBrush") as System.Windows.Media.Brush
            ?? System.Windows.Media.Brushes.DimGray;

    /// <summary>
    /// Shows or hides the status line. Errors are drawn in the error brush at full opacity, other
    /// text in the label colour at 0.78. Blank text collapses the line.
    /// </summary>
    private void SetWifiStatus(string text, bool error = false)
    {
        if (!IsAlive || StatusText is null) return;
        StatusText.Text = text;
        StatusText.Foreground = error ? WifiStatusErrorBrush : LabelBrush();
        StatusText.Opacity = error ? 1.0 : 0.78;
        StatusText.Visibility = string.IsNullOrWhiteSpace(text)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>无进行中的配网/连接时，按实测清状态栏（含 MM 音频会话作已连接依据）。</summary>
    private void SyncWifiStatusFromConnection()
    {
        // Leaves messages alone while a provisioning or connect flow owns the status line.
        if (_wifiBusy) return;
        // Only clears the status; a lost connection does not write any message here.
        if (_deviceManager.IsWifiBoardConnected)
            SetWifiStatus(string.Empty);
    }

    /// <summary>
    /// The flag is set before the liveness check, so it stays correct for code that runs after
    /// close. The repaint then rebuilds rows with the new enabled state of their buttons.
    /// </summary>
    private void SetWifiBusy(bool busy)
    {
        _wifiBusy = busy;
        if (!IsAlive) return;
        if (WifiProvisionButton is not null)
            WifiProvisionButton.IsEnabled = !busy;
        if (WifiDiagnoseButton is not null)
            WifiDiagnoseButton.IsEnabled = !busy;
        RefreshWifiDeviceList();
    }

    /// <summary>
    /// Provisioning flow. List refresh is abandoned and the probe cancelled, the window is marked
    /// busy, and a task starts that waits for loads to stop. That task is handed to the
    /// provisioning dialog, not awaited here. After the modal dialog closes, its provisioned boards
    /// are pinned and pinged. Busy is cleared in the finally.
    /// </summary>
    private async void OnWifiProvisionClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!C3Wireless.Enabled) return; // wireless board provisioning disabled
        if (_wifiBusy || !IsAlive) return;
        // Set here as well as inside the stop task, so it holds before that task's first await.
        Interlocked.Exchange(ref _abandonListRefresh, 1);
        _deviceManager.CancelWifiBoardProbe();
        SetWifiBusy(true);
        // Runs up to its first await at once; the rest proceeds while the dialog is open.
        var listRefresh = StopListRefreshForProvisionAsync();
        if (!IsAlive) return;
        var dlg = new MeetingWifiProvisionWindow(_deviceManager, settingsChrome: false, releaseBle: listRefresh)
        {
            Owner = this
        };
        // ShowDialog blocks this handler until the dialog closes.
        dlg.ShowDialog();
        if (!IsAlive)
            return;
        try
        {
            // ProvisionedBoards is read after the dialog closes.
            await ApplyProvisionedBoardsAsync(dlg.ProvisionedBoards).ConfigureAwait(true);
        }
        finally
        {
            if (IsAlive) SetWifiBusy(false);
        }
    }

    /// <summary>
    /// Opens the diagnose dialog with a copy of the discovered list, so later refreshes do not
    /// change the list it holds.
    /// </summary>
    private void OnWifiDiagnoseClicked(object sender, RoutedEventArgs e)
    {
        if (!C3Wireless.Enabled) return; // wireless board diagnose disabled
        if (_wifiBusy || !IsAlive) return;
        var dlg = new MeetingWifiDiagnoseWindow(
            _deviceManager,
            _discovered.ToList())
        {
            Owner = this
        };
        dlg.ShowDialog();
    }

    /// <summary>
    /// The row comes from the button's Tag. Rows that a probe marked as unreachable are refused
    /// even if the button was left enabled.
    /// </summary>
    private async void OnWifiRowConnectClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_wifiBusy) return;
        if (sender is not System.Windows.Controls.Button { Tag: WifiRowModel row } ||
            CannotConnect(row))
            return;
        await ConnectEndpointAsync(row.Host, row.Port, row.InstanceName, row.RssiDbm).ConfigureAwait(true);
    }

    /// <summary>
    /// Disconnects the board behind the row and repaints. An exception is shown as plain status
    /// text, not in the error colour. The finally clears busy and queues a reload whether or not
    /// the disconnect succeeded.
    /// </summary>
    private async void OnWifiRowDisconnectClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_wifiBusy) return;
        if (sender is not System.Windows.Controls.Button { Tag: WifiRowModel row }) return;

        SetWifiBusy(true);
        SetWifiStatus(string.Empty);
        try
        {
            // Rebuilds the manager path in the "WIFI:host:port" form that TryParseWifiPath reads.
            var path = "WIFI:" + row.Host + ":" + row.Port;
            await _deviceManager.DisconnectWifiBoardAsync(path).ConfigureAwait(true);
            if (!IsAlive) return;
            RefreshWifiDeviceList();
            SetWifiStatus(string.Empty);
        }
        catch (System.Exception ex)
        {
            SetWifiStatus(ex.Message);
        }
        finally
        {
            if (IsAlive)
            {
                SetWifiBusy(false);
                QueueHidDeviceListReload();
            }
        }
    }

    /// <summary>
    /// Connects one board. The host is remembered so its row shows the connecting label, and the
    /// window is marked busy. The result or the exception message is shown through the localized
    /// failure format. The finally queues both an immediate reload and the 1500 ms delayed one, so
    /// state that settles late is caught.
    /// </summary>
    private async System.Threading.Tasks.Task ConnectEndpointAsync(
        string host,
        int port,
        string? instanceName,
        int? rssiDbm)
    {
        _wifiConnectingHost = host;
        SetWifiBusy(true);
        SetWifiStatus(string.Empty);
        try
        {
            (bool ok, string? error) = await _deviceManager.ConnectWifiBoardAsync(
                host, port, instanceName, rssiDbm).ConfigureAwait(true);
            if (!IsAlive) return;
            // A successful connect clears the status; a failure fills the localized format with
            // the manager's error text.
            SetWifiStatus(ok ? string.Empty
                : string.Format(CultureInfo.CurrentCulture,
                    Localizer.GetString("wifi.connect_fail_fmt"), error));
        }
        catch (System.Exception ex)
        {
            SetWifiStatus(string.Format(CultureInfo.CurrentCulture,
                Localizer.GetString("wifi.connect_fail_fmt"), ex.Message));
        }
        finally
        {
            // Cleared before SetWifiBusy(false) repaints, so the row goes back to the plain
            // connect label.
            _wifiConnectingHost = null;
            if (IsAlive)
            {
                SetWifiBusy(false);
                QueueHidDeviceListReload();
                ArmHidReloadAfterWifiSession();
            }
        }
    }

    /// <summary>
    /// Rebuilds _discovered from the last LAN snapshot and the live USB endpoints, reapplies
    /// supplements and pins, and repaints. Errors are logged and leave the panel as it was.
    /// </summary>
    private void RefreshWifiDeviceList()
    {
        if (!IsAlive || DeviceInfoPanel is null) return;
        try
        {
            ReplaceDiscoveredFromLan();
            RetainSupplements();
            PaintDeviceInfoPanel(_deviceManager.GetConnectedDeviceList());
        }
        catch (System.Exception ex)
        {
            CrashLogger.LogException("Meeting: RefreshWifiDeviceList", ex);
        }
    }

    private void ApplyProbeDiscovery(WifiBoardProbeResult probe)
    {
        // Splits the probe into reachable boards and supplements, and passes reachability on to
        // the manager.
        WifiBoardProbe.CopyReachable(probe, out var reachable, out var supplements);
        _deviceManager.NoteWifiProbeReachability(probe);
        // A pin is dropped once a probe sees that board reachable, so live data replaces the
        // provisioned placeholder.
        foreach (var ep in reachable)
        {
            var name = WifiDeviceManager.NormalizeBoardInstanceName(ep.InstanceName);
            if (name is not null) _pinnedByName.Remove(name);
        }

        foreach (var fact in probe.Boards)
        {
            // Boards the probe says not to list also lose their pins, so they leave the list.
            if (!WifiBoardProbe.ShouldListAfterRefresh(fact))
            {
                foreach (var name in fact.BoardNames())
                    _pinnedByName.Remove(name);
            }
        }

        // The supplement list is replaced, not merged, so supplements from older probes are
        // dropped.
        _supplementEndpoints = supplements;
        Volatile.Write(ref _lastProbeTick, Environment.TickCount64);
        // USB endpoints are not merged here; the list is only the probe's reachable boards plus
        // pins.
        ReplaceDiscoveredFromLan(reachable, fromRefresh: true, mergeUsb: false);
    }

    /// <summary>刷新后滤掉幽灵 IP：仅当同板名 mDNS/目录给出了另一个 IP 时才丢弃旧地址。
    /// 不能仅因周期探测未见就删——IP 不变的板卡会在闲置时短暂漏包，导致反复断开后又回列表。</summary>
    private void RetainSupplements()
    {
        if (!IsAlive) return;
        // Supplements are merged one by one; a supplement whose host is already claimed by another
        // instance name is skipped by MergeDiscovered.
        foreach (var ep in _supplementEndpoints)
            MergeDiscovered(ep);
        // Stale addresses are removed first; OverlayPins then reasserts the provisioned pins.
        DropStaleNames();
        OverlayPins();
    }

    private void DropStaleNames()
    {
        foreach (var sup in _supplementEndpoints)
        {
            var name = WifiDeviceManager.NormalizeBoardInstanceName(sup.InstanceName);
            if (name is null) continue;
            _discovered.RemoveAll(ep =>
                name.Equals(WifiDeviceManager.NormalizeBoardInstanceName(ep.InstanceName),
                    StringComparison.OrdinalIgnoreCase)
                && !ep.Host.Equals(sup.Host, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Two passes. Each valid provisioned board is pinned at once with an unknown ping state and
    /// painted. All boards are then pinged in parallel, and the pins are updated with the results
    /// and painted again. Boards without a normalizable name or a parsable IPv4 host are skipped.
    /// </summary>
    private async System.Threading.Tasks.Task ApplyProvisionedBoardsAsync(
        IReadOnlyList<MeetingWifiProvisionWindow.ProvisionedBoard> boards)
    {
        var pinned = new System.Collections.Generic.List<(string MdnsName, string Ip, int? Rssi, string? Ssid)>();
        foreach (var fresh in boards)
        {
            var name = WifiDeviceManager.NormalizeBoardInstanceName(fresh.Name);
            // The parsed address replaces the raw host text for the pin and the stored address.
            if (name is null || !WifiFdTouchClient.TryParseIpv4(fresh.Host, out var ip))
                continue;
            // A missing SSID is looked up in the discovered list by name, or by address on the
            // fixed port.
            var ssid = string.IsNullOrWhiteSpace(fresh.Ssid)
                ? FindDiscoveredSsid(name, ip, 27015)
                : fresh.Ssid.Trim();
            pinned.Add((name, ip, fresh.RssiDbm, ssid));
            // Clears any unreachable mark for the new address, which would otherwise make
            // MergeDiscovered drop the pin.
            _deviceManager.ClearUnreachableWifiHost(ip);
            // 写板 AP 已改向导 SSID → 立即重绑 baseline + 持久化
            if (MeetingSetupStore.HasWifiBoard(name))
                MeetingSetupStore.RememberBoardAddress(name, ip, 27015);
        }
        // Nothing to pin, or the window closed during the loop.
        if (pinned.Count == 0 || !IsAlive) return;

        // 写板仅确认下发 AT+TCP，不探测必达 — 先钉住本机广播看到的固定地址并入列
        foreach (var row in pinned)
        {
            // First pass: pinged state null, which the row model reads as unknown, so the connect
            // button stays enabled.
            _pinnedByName[row.MdnsName] = PinProvisioned(row.MdnsName, row.Ip, row.Rssi, row.Ssid, null);
        }
        // Shows the pins right away, before the slower pings finish.
        PaintProvisioned();

        // 并行 ping + 多次重试；写 config_new + 重启时常需 5～15s 才稳
        var pingResults = await System.Threading.Tasks.Task.WhenAll(pinned.Select(async job =>
        {
            // ConfigureAwait(false) lets each ping continue off the UI thread; only the WhenAll
            // await returns to the dispatcher.
            var ok = await PingAfterProvisionAsync(job.Ip).ConfigureAwait(false);
            return (job.MdnsName, job.Ip, job.Rssi, job.Ssid, ok);
        })).ConfigureAwait(true);
        // Several seconds can pass while pinging, so the window is checked again before the second
        // pass.
        if (!IsAlive) return;
        foreach (var hit in pingResults)
        {
            // A false result marks the row as unreachable, which disables its connect button and
            // adds the other-network hint.
            _pinnedByName[hit.MdnsName] = PinProvisioned(hit.MdnsName, hit.Ip, hit.Rssi, hit.Ssid, hit.ok);
        }
        PaintProvisioned();
    }

    /// <summary>
    /// Up to four single-attempt IPv4 checks, with 1 s between them, so about 3 s of waiting plus
    /// the probe time. Returns on the first success and false when all four fail.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> PingAfterProvisionAsync(string ip)
    {
        const int maxAttempts = 4;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (attempt > 1)
                await System.Threading.Tasks.Task.Delay(1000).ConfigureAwait(false);
            if (await WifiMdnsBrowser.IsIpv4ReachableAsync(ip, default, attempts: 1).ConfigureAwait(false))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds a pinned endpoint on the fixed port 27015. A null pingOk means the ping has not run
    /// yet.
    /// </summary>
    private static WifiMdnsEndpoint PinProvisioned(
        string name, string ip, int? rssi, string? ssid, bool? pingOk) => new()
    {
        InstanceName = name,
        Host = ip,
        Port = 27015,
        RssiDbm = rssi,
        Ssid = ssid,
        PingOk = pingOk,
    };

    /// <summary>
    /// Pins are written into the lists and saved to the manager before painting, so a reopened
    /// window sees them too.
    /// </summary>
    private void PaintProvisioned()
    {
        OverlayPins();
        RememberCurrentWifiBoards();
        if (DeviceInfoPanel is not null)
            PaintDeviceInfoPanel(_deviceManager.GetConnectedDeviceList());
    }

    /// <summary>
    /// For each pin, every same-name entry is removed from both lists, the pin is added as a
    /// supplement, and its host loses any unreachable mark, because MergeDiscovered skips
    /// unreachable hosts. The pin is then merged into _discovered.
    /// </summary>
    private void OverlayPins()
    {
        foreach (var kv in _pinnedByName)
        {
            var name = kv.Key;
            var pin = kv.Value;
            _discovered.RemoveAll(old =>
                name.Equals(WifiDeviceManager.NormalizeBoardInstanceName(old.InstanceName),
                    StringComparison.OrdinalIgnoreCase));
            _supplementEndpoints.RemoveAll(old =>
                name.Equals(WifiDeviceManager.NormalizeBoardInstanceName(old.InstanceName),
                    StringComparison.OrdinalIgnoreCase));
            // Stored as a supplement, so RetainSupplements restores it after later rebuilds.
            _supplementEndpoints.Add(pin);
            _deviceManager.ClearUnreachableWifiHost(pin.Host);
            MergeDiscovered(pin);
        }
    }

    /// <summary>
    /// Stops background list work before provisioning. It sets the abandon flag, cancels the probe,
    /// stops BLE scanning, waits for the startup probe, then polls every 40 ms until any running
    /// load has released its flag. Only then is the abandon flag cleared, so later refreshes work
    /// again.
    /// </summary>
    private async System.Threading.Tasks.Task StopListRefreshForProvisionAsync()
    {
        Interlocked.Exchange(ref _abandonListRefresh, 1);
        _deviceManager.CancelWifiBoardProbe();
        try { _deviceManager.StopBlePairingScan(); }
        catch { }
        try
        {
            await _deviceManager.StartupWifiBoardProbe.ConfigureAwait(true);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception ex)
        {
            CrashLogger.LogException("Meeting: wait startup probe", ex);
        }

        // Polling is needed because no task is kept for the running load; the loop also ends if
        // the window closes.
        while (IsAlive && Volatile.Read(ref _deviceListLoading) != 0)
            await System.Threading.Tasks.Task.Delay(40).ConfigureAwait(true);
        Interlocked.Exchange(ref _abandonListRefresh, 0);
        if (IsAlive)
            SetRefreshButtonBusy(false);
    }

    private void ReplaceDiscoveredFromLan(
        System.Collections.Generic.IEnumerable<WifiMdnsEndpoint>? live = null,
        bool fromRefresh = false,
        bool mergeUsb = true)
    {
        System.Collections.Generic.IReadOnlyList<WifiMdnsEndpoint> usbBoards;
        // mergeUsb false leaves USB endpoints out, as in the probe path.
        if (!mergeUsb)
        {
            usbBoards = Array.Empty<WifiMdnsEndpoint>();
        }
        else
        {
            try
            {
                // Refresh paths use the cached USB endpoints; the other path queries the devices
                // for missing data.
                usbBoards = fromRefresh ? _deviceManager.ListCachedUsbWifiEndpoints() : _deviceManager.ListUsbWifiEndpoints(queryMissing: true);
            }
            catch
            {
                usbBoards = Array.Empty<WifiMdnsEndpoint>();
            }
        }
        // 保留 RSSI / SSID：周期 bind 探测常先返回无 SSID 的地址
        var rssiByHost = new System.Collections.Generic.Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase);
        var ssidByHost = new System.Collections.Generic.Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        // RSSI and SSID are saved by host from the old list, and SSID also by board name, before
        // the list is replaced.
        foreach (var old in _discovered)
        {
            if (old.RssiDbm is int oldRssi && !string.IsNullOrWhiteSpace(old.Host))
                rssiByHost[old.Host] = oldRssi;
            if (!string.IsNullOrWhiteSpace(old.Ssid))
            {
                if (!string.IsNullOrWhiteSpace(old.Host))
                    ssidByHost[old.Host] = old.Ssid!;
                var oldInst = WifiDeviceManager.NormalizeBoardInstanceName(old.InstanceName);
                // The "name:" prefix lets name keys share the host dictionary without colliding
                // with host strings.
                if (oldInst is not null)
                    ssidByHost["name:" + oldInst] = old.Ssid!;
            }
        }

        // With no live list, the browser's last LAN snapshot is used. ToList copies it before the
        // merge.
        var snapshot = (live ?? WifiMdnsBrowser.LastLanBoards).ToList();
        // Starting empty means boards missing from both sources drop out; the saved RSSI and SSID
        // are only carried over to boards that come back.
        _discovered = new System.Collections.Generic.List<WifiMdnsEndpoint>();
        // USB boards are merged first, so a LAN entry claiming the same host under another name is
        // skipped by MergeDiscovered.
        foreach (var ep in usbBoards) MergeDiscovered(ep);
        foreach (var ep in snapshot) MergeDiscovered(ep);

        if (rssiByHost.Count > 0 || ssidByHost.Count > 0)
        {
            for (int i = 0; i < _discovered.Count; i++)
            {
                var ep = _discovered[i];
                var rssi = ep.RssiDbm;
                if (rssi is null && rssiByHost.TryGetValue(ep.Host, out var prev))
                    rssi = prev;
                var ssid = ep.Ssid;
                // The SSID is looked up by host first, then by normalized name. For example, a
                // board that moved to a new IP but kept its name keeps its SSID.
                if (string.IsNullOrWhiteSpace(ssid)
                    && !ssidByHost.TryGetValue(ep.Host, out ssid))
                {
                    var epInst = WifiDeviceManager.NormalizeBoardInstanceName(ep.InstanceName);
                    if (epInst is not null)
                        ssidByHost.TryGetValue("name:" + epInst, out ssid);
                }

                // Only changed entries are rebuilt; all other fields are copied, since
                // WifiMdnsEndpoint is set through initializers here.
                if (rssi != ep.RssiDbm || !string.Equals(ssid, ep.Ssid, StringComparison.Ordinal))
                {
                    _discovered[i] = new WifiMdnsEndpoint
                    {
                        InstanceName = ep.InstanceName,
                        Alias = ep.Alias,
                        AliasKnown = ep.AliasKnown,
                        Host = ep.Host,
                        Port = ep.Port,
                        RssiDbm = rssi,
                        Ssid = string.IsNullOrWhiteSpace(ssid) ? null : ssid,
                        PingOk = ep.PingOk,
                    };
                }
            }
        }
        // Pins are laid over the rebuilt list, so a fresh LAN result cannot replace a provisioned
        // address.
        OverlayPins();
    }

    /// <summary>
    /// Adds one endpoint to _discovered. Blank hosts and hosts the manager marks as unreachable are
    /// skipped. When the host already belongs to a different instance name, the existing board is
    /// kept and the skip is logged. Otherwise the endpoint is folded in by host.
    /// </summary>
    private void MergeDiscovered(WifiMdnsEndpoint ep)
    {
        if (ep is null || string.IsNullOrWhiteSpace(ep.Host)) return;
        if (_deviceManager.IsUnreachableWifiHost(ep.Host)) return;
        // 同一 IP 已登记为另一块板名时保留原板，避免刷新后列表串板。
        var key = new Dictionary<string, WifiMdnsEndpoint>(StringComparer.OrdinalIgnoreCase);
        // The host-keyed map is rebuilt from the whole list on each call; the list itself is
        // replaced at the end.
        foreach (var d in _discovered) WifiMdnsBrowser.MergeByHost(key, d);
        // A conflict needs both names to be non-blank; a nameless entry on either side is folded
        // in by MergeByHost.
        if (key.TryGetValue(ep.Host, out var existing)
            && !string.IsNullOrWhiteSpace(existing.InstanceName)
            && !string.IsNullOrWhiteSpace(ep.InstanceName)
            && !existing.InstanceName!.Equals(ep.InstanceName, StringComparison.OrdinalIgnoreCase))
        {
            WifiDebugLogger.Log(
                $"wifi list skip host={ep.Host} keep={existing.InstanceName} new={ep.InstanceName}");
            return;
        }
        WifiMdnsBrowser.MergeByHost(key, ep);
        // The list is rebuilt from the map's values, so its order follows the map, not the order
        // of insertion calls.
        _discovered = key.Values.ToList();
    }

    private System.Collections.Generic.List<WifiRowModel> BuildMergedWifiRows()
    {
        var hostMap = new Dictionary<string, WifiRowModel>(StringComparer.OrdinalIgnoreCase);

        // First pass: one Connected row per live Wi‑Fi entry, keyed by host:port, with signal,
        // alias, SSID and ping state from the discovered list where it has them.
        foreach (var info in _deviceManager.GetConnectedDeviceList())
        {
            if (!WifiDeviceManager.IsWifiDevicePath(info.DevicePath)) continue;
            if (!TryParseWifiPath(info.DevicePath, out var host, out var port))
                continue;
            var instanceName = _deviceManager.TryGetWifiInstanceName(info.DevicePath, out var inst)
                ? inst
                : WifiDeviceManager.NormalizeBoardInstanceName(info.ProductName);
            // The discovered RSSI is preferred over the manager's stored value.
            int? rssi = FindDiscoveredRssi(host, port);
            if (rssi is null) rssi = info.WifiRssiDbm;
            string? alias;
            // Same alias rule as in the cards: a stored alias wins even when blank, otherwise the
            // discovered alias or one derived from ProductName.
            if (_deviceManager.TryGetWifiBoardAlias(info.DevicePath, out var fixedAlias))
                alias = string.IsNullOrWhiteSpace(fixedAlias) ? null : fixedAlias;
            else
                alias = FindDiscoveredAlias(instanceName, host, port)
                    ?? WifiDeviceManager.TryWifiDisplayAlias(info.ProductName);
            // The discovered SSID is preferred, and the device's own SSID is trimmed as a
            // fallback.
            var discoveredSsid = FindDiscoveredSsid(instanceName, host, port);
            var ssid = !string.IsNullOrWhiteSpace(discoveredSsid)
                ? discoveredSsid!
                : (string.IsNullOrWhiteSpace(info.WifiSsid) ? null : info.WifiSsid!.Trim());
            bool? pingOk = FindDiscoveredPing(instanceName, host, port);
            hostMap[$"{host}:{port}"] = new WifiRowModel
            {
                Host = host,
                Port = port,
                InstanceName = instanceName,
                Alias = alias,
                RssiDbm = rssi,
                Ssid = ssid,
                PingOk = pingOk,
                Kind = WifiRowKind.Connected
            };
        }

        // Second pass: discovered endpoints either enrich an existing row or add a Discovered row.
        foreach (var ep in _discovered)
        {
            if (string.IsNullOrWhiteSpace(ep.Host)) continue;
            var key = $"{ep.Host}:{ep.Port}";
            if (hostMap.TryGetValue(key, out var existing))
            {
                // When merging into an existing row, discovered values fill in the name, RSSI,
                // SSID and ping state. A Connected row keeps its own alias. Otherwise an endpoint
                // with AliasKnown set gives its alias, blank becoming null; without AliasKnown,
                // only a non-blank discovered alias replaces the old one. The row kind is kept.
                hostMap[key] = new WifiRowModel
                {
                    Host = existing.Host,
                    Port = existing.Port,
                    InstanceName = !string.IsNullOrWhiteSpace(ep.InstanceName)
                        ? ep.InstanceName
                        : existing.InstanceName,
                    Alias = existing.Kind == WifiRowKind.Connected
                        ? existing.Alias
                        : ep.AliasKnown
                            ? (string.IsNullOrWhiteSpace(ep.Alias) ? null : ep.Alias)
                            : !string.IsNullOrWhiteSpace(ep.Alias) ? ep.Alias : existing.Alias,
                    RssiDbm = ep.RssiDbm ?? existing.RssiDbm,
                    Ssid = !string.IsNullOrWhiteSpace(ep.Ssid) ? ep.Ssid : existing.Ssid,
                    PingOk = ep.PingOk ?? existing.PingOk,
                    Kind = existing.Kind
                };
            }
            else
            {
                hostMap[key] = new WifiRowModel
                {
                    Host = ep.Host,
                    Port = ep.Port,
                    InstanceName = ep.InstanceName,
                    Alias = ep.Alias,
                    RssiDbm = ep.RssiDbm,
                    Ssid = ep.Ssid,
                    PingOk = ep.PingOk,
                    Kind = WifiRowKind.Discovered
                };
            }
        }

        // Connected rows come first, then Cached, then Discovered, each group sorted by title
        // ignoring case.
        return hostMap.Values
            .OrderBy(r => r.Kind)
            .ThenBy(r => r.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private int? FindDiscoveredRssi(string host, int port)
    {
        // RSSI is matched by exact host and port only, never by name, so a board at a new address
        // gets no old signal value.
        var ep = _discovered.FirstOrDefault(d =>
            d.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && d.Port == port);
        return ep?.RssiDbm;
    }

    private bool? FindDiscoveredPing(string? instanceName, string host, int port)
    {
        // The first entry matching the instance name or host:port is used. The name is compared as
        // given, without normalizing.
        var ep = _discovered.FirstOrDefault(d =>
            (!string.IsNullOrWhiteSpace(instanceName)
                && string.Equals(d.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase))
            || (d.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && d.Port == port));
        return ep?.PingOk;
    }

    private string? FindDiscoveredSsid(string? instanceName, string host, int port)
    {
        // Same matching as the ping lookup; a blank SSID counts as not found.
        var ep = _discovered.FirstOrDefault(d =>
            (!string.IsNullOrWhiteSpace(instanceName)
             && string.Equals(d.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase))
            || (d.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && d.Port == port));
        return !string.IsNullOrWhiteSpace(ep?.Ssid) ? ep!.Ssid : null;
    }

    private string? FindDiscoveredAlias(string? instanceName, string host, int port)
    {
        // Same matching; a blank alias counts as not found so the callers' fallbacks apply.
        var ep = _discovered.FirstOrDefault(d =>
            (!string.IsNullOrWhiteSpace(instanceName)
            && string.Equals(d.InstanceName, instanceName, StringComparison.OrdinalIgnoreCase))
         || (d.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && d.Port == port));
        return !string.IsNullOrWhiteSpace(ep?.Alias) ? ep!.Alias : null;
    }

    /// <summary>
    /// Builds one Wi‑Fi row: a signal icon, a title that is editable for connected rows when
    /// renaming is allowed, optional instance-name and detail lines, an optional hint for
    /// unreachable boards, and a connect or disconnect button.
    /// </summary>
    private System.Windows.Controls.Border BuildWifiRow(WifiRowModel row)
    {
        // The glyph and colour follow RSSI; a row with no reading shows the default glyph at 0.45
        // opacity.
        var icon = new FluentIcon
        {
            Icon = row.RssiDbm.HasValue ? BleXsGattConstants.RssiToWifiGlyph(row.RssiDbm) : "wifi_4",
            FontSize = 16.0,
            Foreground = BleXsGattConstants.WifiRssiBrush(row.RssiDbm) ?? IconBrush(),
            Opacity = row.RssiDbm.HasValue ? 1.0 : 0.45,
            HorizontalAlignment = WpfHorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // 固定槽位 = 板卡图标尺寸，图标按 Center 在内部居中 → 各行层级一致
        var iconWrap = new WpfGrid
        {
            Width = 22,
            Height = 22,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 10, 0),
        };
        iconWrap.Children.Add(icon);

        // The inline editor is used only for Connected rows while some board is connected; other
        // rows get plain trimmed text.
        System.Windows.FrameworkElement title = row.Kind != WifiRowKind.Connected || !CanRenameAlias()
            ? new WpfTextBlock
            {
                Text = row.Title,
                FontSize = 14.0,
                FontWeight = WpfFontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = IconBrush(),
                TextTrimming = TextTrimming.CharacterEllipsis
            }
            : BuildAliasNameEditor(
                row.Title,
                row.Alias,
                string.IsNullOrWhiteSpace(row.InstanceName) ? row.Host : row.InstanceName,
                "WIFI:" + row.Host + ":" + row.Port);
        var detail = new WpfTextBlock
        {
            Text = row.Detail,
            FontSize = 12.0,
            Foreground = LabelBrush(),
            Opacity = 0.78,
            TextWrapping = WpfTextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 2, 0, 0)
        };

        WpfTextBlock? boardLine = null;
        if (!string.IsNullOrWhiteSpace(row.BoardLine))
        {
            boardLine = new WpfTextBlock
            {
                Text = row.BoardLine,
                FontSize = 12.0,
                Foreground = LabelBrush(),
                Opacity = 0.78,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };
        }

        var textBlock = new WpfStackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        var titleRow = new WpfGrid { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        titleRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new WpfGridLength(1, WpfGridUnitType.Star),
            MinWidth = 0,
        });
        WpfGrid.SetColumn(title, 0);
        titleRow.Children.Add(title);
        textBlock.Children.Add(titleRow);
        if (boardLine is not null) textBlock.Children.Add(boardLine);
        textBlock.Children.Add(detail);

        // Connected rows never show the hint or get a disabled connect button, even when a probe
        // marked them unreachable.
        bool cannotConnect = row.Kind != WifiRowKind.Connected && CannotConnect(row);
        if (cannotConnect)
        {
            textBlock.Children.Add(new WpfTextBlock
            {
                Text = Localizer.GetString("wifi.list.other_network"),
                FontSize = 12.0,
                Foreground = OtherNetworkBrush,
                TextWrapping = WpfTextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
        }

        var sidePanel = new WpfStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(4, 0, 0, 0)
        };
        // The disconnect button goes in the title row, while connect buttons go in the side panel.
        if (row.Kind == WifiRowKind.Connected)
        {
            var disconnect = MakeWifiActionButton(
                Localizer.GetString("wifi.disconnect"), 44, OnWifiRowDisconnectClicked, row);
            disconnect.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            disconnect.IsEnabled = !_wifiBusy;
            titleRow.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = WpfGridLength.Auto
            });
            WpfGrid.SetColumn(disconnect, 1);
            titleRow.Children.Add(disconnect);
            // Keeps the inline editor within the first column, at least 48 px wide, as the row
            // resizes.
            titleRow.SizeChanged += (_, _) =>
            {
                if (title is not WifiAliasNameEditor inline) return;
                double colW = titleRow.ColumnDefinitions[0].ActualWidth;
                inline.ConstrainToWidth(System.Math.Max(48, colW));
            };
        }
        else
        {
            // Only the row whose host matches the connect in progress shows the connecting label;
            // the comparison ignores case.
            string connectLabel = _wifiBusy
                && !string.IsNullOrWhiteSpace(_wifiConnectingHost)
                && string.Equals(_wifiConnectingHost, row.Host, StringComparison.OrdinalIgnoreCase)
                ? Localizer.GetString("wifi.connecting")
                : Localizer.GetString("wifi.connect");
            // The new button is the panel's last child, which is how the next step finds it.
            sidePanel.Children.Add(MakeWifiActionButton(
                connectLabel, 44, OnWifiRowConnectClicked, row));
            if (cannotConnect)
            {
                var btn = sidePanel.Children[sidePanel.Children.Count - 1] as System.Windows.Controls.Button;
                if (btn is not null)
                {
                    btn.IsEnabled = false;
                    btn.Opacity = 0.4;
                }
            }
        }

        // 占用中：禁用网络行的连接按钮（对齐 HID 行）
        if (_wifiBusy)
        {
            // While busy, every button in the side panel is disabled; the disconnect button is
            // handled at creation.
            foreach (var child in sidePanel.Children)
            {
                if (child is System.Windows.Controls.Button b)
                    b.IsEnabled = false;
            }
        }

        var grid = new WpfGrid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = WpfGridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new WpfGridLength(1, WpfGridUnitType.Star),
            MinWidth = 0,
        });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = WpfGridLength.Auto });
        WpfGrid.SetColumn(iconWrap, 0);
        WpfGrid.SetColumn(textBlock, 1);
        WpfGrid.SetColumn(sidePanel, 2);
        grid.Children.Add(iconWrap);
        grid.Children.Add(textBlock);
        grid.Children.Add(sidePanel);

        // FindResource throws when these chip resources are missing.
        var border = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(10, 8, 10, 8),
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
            CornerRadius = new System.Windows.CornerRadius(8.0),
            Background = (System.Windows.Media.Brush)FindResource("MeetingChipTint"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("MeetingChipRim"),
            BorderThickness = new System.Windows.Thickness(1.0),
            Child = grid
        };
        return border;
    }

    /// <summary>
    /// Renaming needs a live board on any transport, USB included; the editor calls this each time
    /// it checks.
    /// </summary>
    private bool CanRenameAlias() =>
        _deviceManager.IsWifiBoardConnected || _deviceManager.IsBleBoardConnected || _deviceManager.UsbConnectedCount > 0;

    private System.Windows.FrameworkElement BuildAliasNameEditor(
        string displayName,
        string? alias,
        string? fallbackName,
        string devicePath)
    {
        // Wraps the editor with this window's callbacks. Saving goes to the manager with the row's
        // device path. The edit state drives _aliasEditing, which holds off repaints. After a
        // save, a refresh and a reload are posted to the dispatcher.
        return new WifiAliasNameEditor(
            displayName,
            alias,
            fallbackName ?? displayName,
            IconBrush(),
            LabelBrush(),
            canRename: CanRenameAlias,
            isBusy: () => _wifiBusy,
            showStatus: (text, error) =>
            {
                // Status updates from the editor are dropped once the window has closed.
                if (IsAlive) SetWifiStatus(text, error);
            },
            save: newAlias => _deviceManager.TrySetWifiBoardAlias(newAlias, devicePath),
            editingChanged: editing => Interlocked.Exchange(ref _aliasEditing, editing ? 1 : 0),
            saved: () =>
            {
                if (!IsAlive) return;
                // Posted rather than run inline, so the editor finishes its own save before the
                // repaint replaces it.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // The window may close between posting and running, so it is checked again.
                    if (!IsAlive) return;
                    RefreshWifiDeviceList();
                    QueueHidDeviceListReload();
                }));
            },
            wireClick: (b, h) => BottomToolbarControl.WireButton(b, h),
            editStyle: TryFindResource("MeetingGlassChipButtonStyle") as System.Windows.Style,
            boxStyle: TryFindResource("MeetingGlassTextBoxStyle") as System.Windows.Style);
    }

    /// <summary>探测明确不可达（多为邻域 AP）时不可连接。</summary>
    private static bool CannotConnect(WifiRowModel row) => row.PingOk == false;

    /// <summary>
    /// The brush is created once and frozen, so the static field can be shared by every row and
    /// thread.
    /// </summary>
    private static WpfSolidColorBrush CreateOtherNetworkBrush()
    {
        var brush = new WpfSolidColorBrush(System.Windows.Media.Color.FromRgb(0x8A, 0x5A, 0x00));
        brush.Freeze();
        return brush;
    }

    private System.Windows.Controls.Button MakeWifiActionButton(
        string content, double width, System.Windows.RoutedEventHandler click, WifiRowModel row)
    {
        // The row travels in Tag, which the connect and disconnect handlers read back.
        var btn = new System.Windows.Controls.Button
        {
            // 内容用 TextBlock，前景统一取标签色。
            Content = new WpfTextBlock
            {
                Text = content,
                FontSize = 13.0,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = LabelBrush()
            },
            MinWidth = width,
            Padding = new System.Windows.Thickness(8, 4, 8, 4),
            // 与设备 TAB「分配板卡」标签按钮同款
            Style = TryFindResource("MeetingGlassChipButtonStyle") as System.Windows.Style,
            Tag = row,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Clicks go through BottomToolbarControl.WireButton, like the other buttons in this
        // window.
        BottomToolbarControl.WireButton(btn, click);
        return btn;
    }

    /// <summary>
    /// Small icon for the link tag; with no margin given, a zero margin is used.
    /// </summary>
    private static FluentIcon MakeLinkIcon(
        string icon,
        double size,
        System.Windows.Media.Brush foreground,
        System.Windows.Thickness? margin = null) => new()
    {
        Icon = icon,
        FontSize = size,
        Foreground = foreground,
        Margin = margin ?? new System.Windows.Thickness(0),
        VerticalAlignment = System.Windows.VerticalAlignment.Center
    };

    private static bool TryParseWifiPath(string path, out string host, out int port)
    {
        host = string.Empty;
        // Default port when the path has none, or an unusable one.
        port = 27015;
        if (string.IsNullOrWhiteSpace(path)) return false;
        var s = path.Trim();
        if (s.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase))
            s = s.Substring(5);
        var colon = s.LastIndexOf(':');
        // With no colon, or only a leading one, the whole remainder becomes the host and the
        // default port stays.
        if (colon <= 0)
        {
            host = s;
            return !string.IsNullOrWhiteSpace(host);
        }
        host = s.Substring(0, colon).Trim();
        // int.TryParse sets port to 0 on failure, so non-numeric text and values outside 1 to
        // 65535 are reset to 27015. For example, "host:abc" and "host:70000" both give port 27015.
        if (!int.TryParse(s.Substring(colon + 1).Trim(), out port) || port <= 0 || port > 65535)
            port = 27015;
        return !string.IsNullOrWhiteSpace(host);
    }
}
