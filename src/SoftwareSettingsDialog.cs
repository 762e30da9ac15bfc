/*
 * Settings window with four tabs: general options, an interconnect layout editor that assigns
 * connected HID boards to screen regions, a device list, and an About page with update controls.
 * The constructor copies the caller's values into the controls and the Result* properties, and
 * DialogOkButton_Click refreshes those properties from the controls before the caller reads them.
 * Layout editing works in two steps: LoadLayoutDataOnceAsync queries devices off the UI thread and
 * fills _cachedDevList and _cachedPosToDevice, then RebuildAssignPanelFromCache builds one device
 * picker per slot from that cache. Picker changes and touch identification send board-position
 * commands through SendSetBoardPosition, patch the cache, and push the resulting regions to the
 * owning MainWindow. The static tables LayoutSlots, LayoutPositions and LayoutDividers are indexed
 * in parallel by layout number 0 to 5.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.HidDevice;
using CalmeFen.Prompt;
using CalmeFen.Share;

namespace CalmeFen
{
    /// <summary>
    /// 软件设置窗口：常规、互联布局、设备信息与关于。
    /// </summary>
    public partial class SoftwareSettingsDialog : Window
    {
        /// <summary>
        /// Null when the caller passes none; the layout tab is then never built, the device tab
        /// shows a placeholder instead of scanning, and no HID command is sent.
        /// </summary>
        private readonly HidDevice.DeviceManager? _deviceManager;
        /// <summary>
        /// Set once BuildLayoutTab has run; OnDeviceListChanged and DialogOkButton_Click only touch
        /// layout state after that.
        /// </summary>
        private bool _layoutTabBuilt;
        private Grid? _layoutThumbGrid;
        /// <summary>
        /// Index into LayoutSlots, LayoutPositions and LayoutDividers; -1 means no layout is chosen
        /// yet, which makes SyncLayoutResultFromCurrentUi and touch identification return early.
        /// </summary>
        private int _selectedLayout = -1;
        /// <summary>
        /// Thumbnail borders by layout index, recreated by PopulateLayoutThumbnails and restyled to
        /// mark the selection.
        /// </summary>
        private Border[] _layoutThumbs = Array.Empty<Border>();
        /// <summary>
        /// Grid width used for the last thumbnail build; -1 forces the next
        /// PopulateLayoutThumbnails call to rebuild.
        /// </summary>
        private double _layoutThumbLastGridWidth = -1;
        private StackPanel? _assignPanel;
        /// <summary>
        /// Shared height for slot pickers, identify buttons and the cross-project toggle so that
        /// every assign row lines up.
        /// </summary>
        private const double AssignRowControlHeight = 28;
        /// <summary>
        /// True while RebuildAssignPanelFromCache fills pickers in code;
        /// OnLayoutSlotSelectionChanged returns early so those selections send no board-position
        /// command.
        /// </summary>
        private bool _suppressApplyLayout;
        /// <summary>非 null 表示支持“触摸识别”；用于订阅「设备被触摸」全局回调。</summary>
        private readonly Action<Action<int>?>? _setTouchDetectCallback;
        /// <summary>当前页面缓存的布局设备列表（来自上次加载布局数据）。</summary>
        private List<(int deviceIndex, string displayName)>? _cachedDevList;
        /// <summary>与 <see cref="_cachedDevList"/> 同一次查询的位置→设备缓存。</summary>
        private Dictionary<BoardPosition, int>? _cachedPosToDevice;
        /// <summary>每次重建布局右侧面板时递增；Task.Run 完成后回到 UI 若序号已变则丢弃，避免误清空已分配。</summary>
        private int _layoutUiRefreshSeq;
        /// <summary>触摸识别进行中。</summary>
        private bool _layoutIdentifyActive;
        /// <summary>
        /// A 0/1 flag accessed through Interlocked and Volatile; 1 while LoadDeviceListAsync is
        /// scanning. OnDeviceListChanged reads it before marshalling to the dispatcher.
        /// </summary>
        private int _deviceListLoading;
        private const double InfoRowLabelColumnWidth = 100;
        /// <summary>
        /// Width over height of the desktop picture in each thumbnail; ComputeLayoutThumbScreenSize
        /// uses the matching 0.5625 height over width when it has to shrink the picture.
        /// </summary>
        private const float LayoutThumbScreenAspectWOverH = 1.7777778f;
        /// <summary>
        /// Height over width of each thumbnail canvas; ComputeLayoutThumbCanvasHeight multiplies
        /// the canvas width by it.
        /// </summary>
        private const float LayoutThumbAspectHOverW = 0.29761904f;
        private const double LayoutThumbCellChromeW = 24; // Border Margin 4+4 + Padding 6+6 (horizontal)
        private const float LayoutThumbSlotLabelFontSize = 8;

        /// <summary>
        /// Normalized language at construction; RepopulateLanguagePickerItems falls back to it when
        /// _pendingLanguage is not a supported code.
        /// </summary>
        private readonly string _initialLanguage;
        /// <summary>
        /// Language chosen in the picker but not yet applied; it becomes ResultLanguage only when
        /// OK is pressed.
        /// </summary>
        private string _pendingLanguage;
        /// <summary>
        /// _updateClickBusy and _aboutRefreshBusy guard AboutUpdateButton_Click against re-entry,
        /// _aboutHoldAvailableLabel keeps the available-version text on the button while a re-check
        /// runs, and _aboutManualCheck makes the button offer a plain check.
        /// </summary>
        private bool _updateClickBusy;
        private bool _aboutRefreshBusy;
        private bool _aboutHoldAvailableLabel;
        private bool _aboutManualCheck;
        /// <summary>
        /// Keeps WireSettingsCursorManagement from adding its routed handlers a second time.
        /// </summary>
        private bool _settingsCursorHookRegistered;

        /// <summary>
        /// One entry per slot picker in the assign panel with the slot it edits; cleared and
        /// refilled on every rebuild and read in slot order by SyncLayoutResultFromCurrentUi.
        /// </summary>
        private readonly List<(SettingsFlyoutPicker picker, int slotIndex)> _slotPickers = new();
        /// <summary>
        /// Slot index to the last device chosen there; used as a last resort when a slot is cleared
        /// and neither the event's old value nor the cache names the device.
        /// </summary>
        private readonly Dictionary<int, int> _lastDeviceIndexPerSlot = new();
        /// <summary>
        /// Device index reported by the touch callback during identification; -1 means no touch
        /// arrived before the prompt closed.
        /// </summary>
        private int _touchDetectResult = -1;
        /// <summary>
        /// Paths switched to OneToOne only for touch identification;
        /// RevertTemporaryTouchIdentifyOneToOne sets each one back to None. Paths are compared
        /// case-insensitively.
        /// </summary>
        private readonly HashSet<string> _pathsSetOneToOneForTouchIdentify = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Device path to the controls that periodic link-metric events update in place; filled by
        /// BuildDeviceCard and cleared whenever the device list is rebuilt.
        /// </summary>
        private readonly Dictionary<string, (FluentIcon signalIcon, TextBlock qualityText)> _bleMetricLabels = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// False while LayoutTab has not been created.
        /// </summary>
        internal bool IsLayoutTabSelected => LayoutTab?.IsSelected ?? false;

        /// <summary>
        /// Walks every open window of the application so other code can learn whether any settings
        /// dialog currently shows the layout tab; false when there is no application object.
        /// </summary>
        internal static bool IsAnyOpenOnLayoutTab()
        {
            if (Application.Current == null)
                return false;
            foreach (Window window in Application.Current.Windows)
            {
                if (window is SoftwareSettingsDialog dialog && dialog.IsLayoutTabSelected)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// These start from the constructor arguments and are overwritten by slider handlers, touch
        /// identification and DialogOkButton_Click; callers read them after the dialog closes.
        /// </summary>
        public double ResultEraserRadius { get; private set; }
        public int ResultEraserThreshold { get; private set; }
        public bool ResultSubBoardSinglePoint { get; private set; }
        public bool ResultSubBoardAnnotation { get; private set; }
        public bool ResultRunAtStartup { get; private set; }
        public bool SessionSwitchRequested { get; private set; }
        public bool UpdateRestartRequested { get; private set; }
        public ShareMode ResultShareMode { get; private set; }
        public bool ResultLayoutApplied { get; private set; }
        /// <summary>
        /// Regions as a device index plus the slot rectangle in 0..1 screen fractions; null until
        /// SyncLayoutResultFromCurrentUi first runs.
        /// </summary>
        public List<(int deviceIndex, float x0, float y0, float x1, float y1)>? ResultLayoutRegions { get; private set; }
        /// <summary>
        /// Divider lines of the selected layout, or an empty list when no slot has a device.
        /// </summary>
        public List<(bool vertical, float position)>? ResultDividerLines { get; private set; }

        /// <summary>
        /// Read live from the text box instead of being stored on OK; blank or whitespace text
        /// yields the default folder on the desktop.
        /// </summary>
        public string ResultShareFolderPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ShareFolderPathTextBox?.Text))
                    return ShareFolderPathTextBox.Text.Trim();
                return GetDefaultShareFolderPath();
            }
        }

        public string ResultLanguage { get; private set; } = "zh";

        /// <summary>
        /// Language fields are set before InitializeComponent and every control write comes after
        /// it, because the named controls are only created by that call.
        /// </summary>
        public SoftwareSettingsDialog(
            bool runAtStartup,
            string currentShareFolderPath,
            ShareMode shareMode,
            double eraserRadius,
            int hidEraserThreshold,
            bool subBoardSinglePoint,
            bool subBoardAnnotation,
            string currentLanguage = "zh",
            HidDevice.DeviceManager? deviceManager = null,
            Action<Action<int>?>? setTouchDetectCallback = null)
        {
            // Seeding ResultLanguage here means a cancelled dialog still reports the starting
            // language.
            _initialLanguage = Localizer.NormalizeLanguage(currentLanguage);
            ResultLanguage = _initialLanguage;
            _pendingLanguage = _initialLanguage;
            _deviceManager = deviceManager;
            _setTouchDetectCallback = setTouchDetectCallback;
            InitializeComponent();

            ResultRunAtStartup = runAtStartup;
            RunAtStartupCheckBox.IsChecked = runAtStartup;
            ResultShareMode = shareMode;
            ApplyShareModeRadios(shareMode);
            ShareFolderPathTextBox.Text = string.IsNullOrWhiteSpace(currentShareFolderPath)
                ? GetDefaultShareFolderPath()
                : currentShareFolderPath.Trim();
            ResultEraserRadius = eraserRadius;
            EraserRadiusSlider.Value = eraserRadius;
            UpdateEraserRadiusLabel(eraserRadius);
            // The threshold is clamped to 100..1000 before it reaches the slider, so 50 becomes
            // 100 and 1500 becomes 1000; the eraser radius is passed through unchanged.
            ResultEraserThreshold = Math.Clamp(hidEraserThreshold, 100, 1000);
            EraserThresholdSlider.Value = ResultEraserThreshold;
            UpdateEraserThresholdLabel(ResultEraserThreshold);
            ResultSubBoardSinglePoint = subBoardSinglePoint;
            if (SubBoardSinglePointCheckBox != null)
                SubBoardSinglePointCheckBox.IsChecked = subBoardSinglePoint;
            ResultSubBoardAnnotation = subBoardAnnotation;
            if (SubBoardAnnotationCheckBox != null)
                SubBoardAnnotationCheckBox.IsChecked = subBoardAnnotation;
            // Placeholder text until the device tab runs its first scan.
            if (ConnectStatusText != null)
                ConnectStatusText.Text = Localizer.GetString("settings.scanning");

            // The device-list subscription is removed on Closed so the device manager stops
            // calling into a closed dialog.
            if (_deviceManager != null)
            {
                _deviceManager.DeviceListChanged += OnDeviceListChanged;
                Closed += (_, _) =>
                {
                    _deviceManager.DeviceListChanged -= OnDeviceListChanged;
                };
            }
            // Closing runs before Closed, so temporary OneToOne modes are reverted while the
            // dialog and its device manager are still in use.
            Closing += OnClosingRevertTouchIdentifyTempModes;
            Closed += SoftwareSettingsDialog_Closed;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Sends one board-position command with a timeout; only on success is the
        /// connected-layouts cache invalidated so the next query rereads the devices. An empty path
        /// sends nothing, and exceptions are logged instead of rethrown.
        /// </summary>
        private void SendSetBoardPosition(string path, BoardPosition position, int timeoutMs = 3000)
        {
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                if (_deviceManager?.TrySetBoardPosition(path, position, timeoutMs) == true)
                    _deviceManager?.InvalidateConnectedLayoutsCache();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("HID: SendSetBoardPosition path=" + path, ex);
            }
        }

        /// <summary>
        /// After a device command, refreshes device info and then either pushes the layout built
        /// from the pickers to the owner or asks the owner to rebuild its layout from the devices.
        /// Does nothing unless the owner is a MainWindow.
        /// </summary>
        private void SyncMainWindowHidLayoutAfterDeviceCommand(bool applyFromLayoutUi)
        {
            if (Owner is not MainWindow mw)
                return;
            _deviceManager?.InvalidateConnectedLayoutsCache();
            try
            {
                // Runs synchronously on the calling thread with a 2000 ms timeout; an exception is
                // logged and the sync carries on.
                _deviceManager?.RefreshConnectedDevicesCachedInfo(2_000, true, true);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Settings: RefreshConnectedDevicesCachedInfo after Set", ex);
            }

            // The picker regions are used only when applyFromLayoutUi is set, a layout is chosen
            // and at least one slot has a device; an all-unassigned layout falls through to the
            // forced refresh from devices.
            if (applyFromLayoutUi && _selectedLayout >= 0)
            {
                SyncLayoutResultFromCurrentUi();
                if (ResultLayoutRegions != null && ResultLayoutRegions.Count > 0)
                {
                    mw.ApplyHidLayoutFromSettingsResult(ResultLayoutRegions, ResultDividerLines);
                    return;
                }
            }

            mw.RefreshHidLayoutFromDevicesForce();
        }

        private void OnClosingRevertTouchIdentifyTempModes(object? sender, CancelEventArgs e)
        {
            // Closing without OK reverts the temporary OneToOne picks made for touch identification.
            if (DialogResult == true)
                return;
            // Cancel, the window close box, the version-tap session switch and
            // AcceptDownloadedUpdate all close without DialogResult true, so each of them reverts.
            RevertTemporaryTouchIdentifyOneToOne();
        }

        /// <summary>
        /// Copies and clears the set before sending, so a call made while the loop runs finds
        /// nothing left to revert; each path is set back to None and errors are swallowed.
        /// </summary>
        private void RevertTemporaryTouchIdentifyOneToOne()
        {
            if (_pathsSetOneToOneForTouchIdentify.Count == 0)
                return;
            var paths = _pathsSetOneToOneForTouchIdentify.ToList();
            _pathsSetOneToOneForTouchIdentify.Clear();
            foreach (var path in paths)
            {
                try { SendSetBoardPosition(path, HidDevice.BoardPosition.None); }
                catch { }
            }
        }

        /// <summary>
        /// Ignored while LoadDeviceListAsync is scanning. Other notifications are marshalled to the
        /// UI thread and routed by the selected tab, where 1 is the layout tab and 2 the device
        /// tab.
        /// </summary>
        private void OnDeviceListChanged(string reason)
        {
            if (Volatile.Read(ref _deviceListLoading) != 0)
            {
                return;
            }
            // The two periodic metric reasons only repaint signal icons and quality text in place;
            // a metric event while another tab is shown does nothing. Any other reason rescans the
            // device list or reloads layout data.
            bool softMetrics = string.Equals(reason, "BLE link quality periodic", StringComparison.Ordinal)
                || string.Equals(reason, "WiFiRssi", StringComparison.Ordinal);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var tabIdx = SettingsTabs?.SelectedIndex ?? -1;
                if (softMetrics)
                {
                    if (tabIdx == 2)
                    {
                        ApplyBleLinkMetricsFromCache();
                    }
                    return;
                }
                if (tabIdx == 2)
                {
                    _ = LoadDeviceListAsync();
                    return;
                }
                if (tabIdx == 1 && _layoutTabBuilt && _deviceManager != null)
                {
                    // true keeps the layout the user selected instead of choosing the
                    // best-matching one again.
                    _ = LoadLayoutDataOnceAsync(true);
                }
            }));
        }

        /// <summary>
        /// Updates the controls recorded in _bleMetricLabels from the current device list without
        /// rebuilding cards. Entries with no path, marked as USB duplicates or with no recorded row
        /// are skipped; Wi-Fi rows only get their icon, BLE rows also get quality text and its
        /// colour.
        /// </summary>
        private void ApplyBleLinkMetricsFromCache()
        {
            if (_deviceManager == null || _bleMetricLabels.Count == 0)
            {
                return;
            }
            List<HidDeviceInfo> list;
            try
            {
                // A failing read skips this round; the next metric event reads again.
                list = _deviceManager.GetConnectedDeviceList();
            }
            catch
            {
                return;
            }

            foreach (var info in list)
            {
                if (string.IsNullOrEmpty(info.DevicePath))
                {
                    continue;
                }
                if (info.SuppressTouchAsUsbDuplicate)
                {
                    continue;
                }
                if (!_bleMetricLabels.TryGetValue(info.DevicePath, out var row))
                {
                    continue;
                }
                if (WifiDeviceManager.IsWifiDevicePath(info.DevicePath))
                {
                    ApplyLinkSignalIcon(row.signalIcon, info.WifiRssiDbm, true);
                }
                else
                {
                    ApplyLinkSignalIcon(row.signalIcon, info.BleRssiDbm, false);
                    row.qualityText.Text = FormatBleLinkQuality(info.BleLinkQualityLabel, info.BleLinkAvgRttMs);
                    var color = BleQualityToColor(info.BleLinkQualityLabel);
                    row.qualityText.Foreground = color.HasValue
                        ? new SolidColorBrush(color.Value)
                        : (Brush)FindResource("TextSecondaryBrush");
                }
            }
        }

        /// <summary>
        /// Without a device manager the list shows the scan hint instead of scanning.
        /// </summary>
        private void RefreshDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            if (_deviceManager != null)
            {
                _ = LoadDeviceListAsync();
            }
            else
            {
                ShowDeviceListPlaceholder();
            }
        }

        /// <summary>
        /// Opens the Wi-Fi window modally, only when classroom Wi-Fi/BLE settings are enabled, and
        /// rescans the device list once it closes.
        /// </summary>
        private void WifiSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_deviceManager == null || !HidDevice.DeviceManager.ShowClassroomWifiBleSettings)
                return;

            var wnd = new WifiSettingsWindow(_deviceManager)
            {
                Owner = this,
            };
            wnd.ShowDialog();
            _ = LoadDeviceListAsync();
        }

        /// <summary>
        /// Any open flyout is closed first because pickers belong to a tab. The layout tab is built
        /// lazily on its first visit; the device tab rescans on every visit.
        /// </summary>
        private void SettingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CloseAllFlyoutPickers();
            var idx = SettingsTabs?.SelectedIndex ?? -1;
            if (idx == 1)
            {
                if (_deviceManager == null)
                {
                    return;
                }
                if (!_layoutTabBuilt)
                {
                    BuildLayoutTab();
                }
            }
            else if (idx == 2)
            {
                if (_deviceManager != null)
                {
                    _ = LoadDeviceListAsync();
                }
                else
                {
                    ShowDeviceListPlaceholder();
                }
            }
            // SelectionChanged is a routed event, so selection changes from child selectors arrive
            // here too; checking OriginalSource limits the manual update check to real tab
            // switches onto About.
            if (ReferenceEquals(e.OriginalSource, SettingsTabs) && ReferenceEquals(SettingsTabs?.SelectedItem, AboutTab))
            {
                ShowManualUpdateCheck();
            }
        }

        /// <summary>
        /// Used when there is no device manager: clears the cards and metric bindings, reports zero
        /// devices and adds the scan hint.
        /// </summary>
        private void ShowDeviceListPlaceholder()
        {
            if (ConnectStatusText == null || DeviceListPanel == null)
            {
                return;
            }
            ConnectStatusText.Text = Localizer.GetString("settings.scanning");
            _bleMetricLabels.Clear();
            DeviceListPanel.Children.Clear();
            ConnectStatusText.Text = string.Format(Localizer.GetString("settings.scan_complete"), "0");
            var hint = new TextBlock
            {
                Text = Localizer.GetString("settings.device_scan_hint"),
                FontSize = 13,
                Foreground = (Brush)FindResource("TextTertiaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };
            DeviceListPanel.Children.Add(hint);
        }

        /// <summary>
        /// Scans devices on a worker thread, then rebuilds the card grid on the UI thread.
        /// CompareExchange makes overlapping calls return at once; the finally block clears the
        /// flag and re-enables the refresh button on every exit, including the error and empty-list
        /// returns.
        /// </summary>
        private async Task LoadDeviceListAsync()
        {
            if (_deviceManager == null || RefreshDeviceButton == null || ConnectStatusText == null
                || DeviceListPanel == null || DeviceInfoHint == null)
            {
                return;
            }
            if (Interlocked.CompareExchange(ref _deviceListLoading, 1, 0) != 0)
            {
                return;
            }
            try
            {
                RefreshDeviceButton.IsEnabled = false;
                ConnectStatusText.Text = Localizer.GetString("settings.scanning_devices");
                SetConnectIcon("sync", Colors.Orange);

                List<HidDeviceInfo> devices;
                try
                {
                    // Refreshes with a 2000 ms timeout and reads the list off the UI thread; an
                    // exception shows its message in the status line and ends the scan.
                    devices = await Task.Run(() =>
                    {
                        _deviceManager.RefreshConnectedDevicesCachedInfo(2000, true, true);
                        return _deviceManager.GetConnectedDeviceList();
                    });
                }
                catch (Exception ex)
                {
                    ConnectStatusText.Text = string.Format(Localizer.GetString("settings.scan_error"), ex.Message);
                    return;
                }

                if (devices.Count > 0)
                {
                    // The device count fills both placeholders of the format string.
                    ConnectStatusText.Text = string.Format(Localizer.GetString("settings.connected_count"), devices.Count, devices.Count);
                    SetConnectIcon("check", Color.FromRgb(50, 205, 50));
                }
                else
                {
                    ConnectStatusText.Text = Localizer.GetString("settings.no_devices_found");
                    SetConnectIcon("dismiss", Color.FromRgb(255, 69, 0));
                }
                DeviceInfoHint.Text = string.Format(Localizer.GetString("settings.scan_complete"), DateTime.Now.ToString("HH:mm:ss"));

                // Paths from this scan with HardwareVerified true are handed back to the device
                // manager; false and null are left out.
                var verifiedPaths = devices
                    .Where(x => x.HardwareVerified == true)
                    .Select(x => x.DevicePath)
                    .ToList();
                _deviceManager.UpdateVerifiedPaths(verifiedPaths);

                // Metric bindings are cleared together with the cards they pointed at;
                // BuildDeviceCard registers new ones.
                _bleMetricLabels.Clear();
                DeviceListPanel.Children.Clear();
                if (devices.Count == 0)
                {
                    DeviceListPanel.Children.Add(new TextBlock
                    {
                        Text = Localizer.GetString("settings.no_hid_devices"),
                        FontSize = 13,
                        Foreground = (Brush)FindResource("TextTertiaryBrush"),
                        Margin = new Thickness(0, 8, 0, 0),
                    });
                    return;
                }

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Two cards per row with a 6 px gutter column between them: with 5 devices
                // rowCount is 3, card index 4 lands in row 2, column 0, and every card after the
                // first row gets a 6 px top gap.
                int rowCount = (devices.Count + 1) / 2;
                for (int r = 0; r < rowCount; r++)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                for (int i = 0; i < devices.Count; i++)
                {
                    var card = BuildDeviceCard(i + 1, devices[i], devices);
                    card.Margin = new Thickness(0, i >= 2 ? 6 : 0, 0, 0);
                    Grid.SetRow(card, i / 2);
                    Grid.SetColumn(card, i % 2 == 0 ? 0 : 2);
                    grid.Children.Add(card);
                }
                DeviceListPanel.Children.Add(grid);
            }
            finally
            {
                Interlocked.Exchange(ref _deviceListLoading, 0);
                RefreshDeviceButton.IsEnabled = true;
            }
        }

        private void SetConnectIcon(string glyph, Color color)
        {
            if (ConnectIcon == null)
            {
                return;
            }
            ConnectIcon.Icon = glyph;
            ConnectIcon.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// Builds one card: status icon, a title with link icons, an identifier line, optional
        /// Wi-Fi module status, a collaboration row and possibly a button to leave collaboration.
        /// index is the 1-based number in the title; all is passed on to GetUsbWifiCardStatus; the
        /// Border's Tag holds the device path.
        /// </summary>
        private Border BuildDeviceCard(int index, HidDeviceInfo info, IReadOnlyList<HidDeviceInfo>? all = null)
        {
            string statusGlyph = info.IsConnected ? "check" : "dismiss";
            Color statusColor = info.IsConnected ? Color.FromRgb(50, 205, 50) : Color.FromRgb(255, 69, 0);
            var statusIcon = new FluentIcon
            {
                Icon = statusGlyph,
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = new SolidColorBrush(statusColor),
            };
            string name = string.IsNullOrWhiteSpace(info.ProductName) ? Localizer.GetString("settings.unknown_device") : info.ProductName;
            var title = new TextBlock
            {
                Text = $"#{index}  {name}",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(title);

            FluentIcon? signalIcon = null;
            bool isBle = BleXsGattConstants.IsBleDevicePath(info.DevicePath);
            bool isWifi = WifiDeviceManager.IsWifiDevicePath(info.DevicePath);
            // Wi-Fi cards always show a signal icon; for USB-duplicate entries it shows the
            // no-reading glyph and is not registered for live updates. The empty TextBlock
            // registered for Wi-Fi is a placeholder, since ApplyBleLinkMetricsFromCache writes
            // quality text only for BLE paths.
            if (isWifi)
            {
                signalIcon = new FluentIcon
                {
                    FontSize = 16,
                    Margin = new Thickness(8, -2, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 212)),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                if (!info.SuppressTouchAsUsbDuplicate)
                {
                    // A disconnected device passes null, so the icon shows no reading.
                    ApplyLinkSignalIcon(signalIcon, info.IsConnected ? info.WifiRssiDbm : null, true);
                    titleRow.Children.Add(signalIcon);
                    if (!string.IsNullOrEmpty(info.DevicePath))
                    {
                        _bleMetricLabels[info.DevicePath] = (signalIcon, new TextBlock());
                    }
                }
                else
                {
                    signalIcon.Icon = BleXsGattConstants.RssiToWifiGlyph(null);
                    titleRow.Children.Add(signalIcon);
                }
            }
            else if (isBle)
            {
                // BLE cards get a fixed Bluetooth glyph, plus a signal icon unless the entry is a
                // USB duplicate; that signal icon is registered later together with the quality
                // row.
                titleRow.Children.Add(new FluentIcon
                {
                    Icon = "bluetooth",
                    FontSize = 16,
                    Margin = new Thickness(8, 0, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 212)),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                if (!info.SuppressTouchAsUsbDuplicate)
                {
                    signalIcon = new FluentIcon
                    {
                        FontSize = 18,
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    ApplyLinkSignalIcon(signalIcon, info.IsConnected ? info.BleRssiDbm : null, false);
                    titleRow.Children.Add(signalIcon);
                }
            }

            var secondaryBrush = (Brush)FindResource("TextSecondaryBrush");
            var detailText = new TextBlock { FontSize = 13 };
            string idText;
            // Wireless devices show checksums only: firmware 0x1A2B and checksum 0x00FF give "1A2B
            // | 00FF", and both zero leave the line empty. USB devices always end in VID&PID:
            // version 0x0102, collaborative info with firmware 0 and checksum 0x0033, VID 0x1234
            // and PID 0x5678 give "0102&0033 | 1234&5678".
            if (isBle || isWifi)
            {
                if (info.FirmwareChecksum != 0 && info.Checksum != 0)
                    idText = $"{info.FirmwareChecksum:X4} | {info.Checksum:X4}";
                else if (info.FirmwareChecksum != 0)
                    idText = $"{info.FirmwareChecksum:X4}";
                else if (info.CollaborativeInfo != null && info.Checksum != 0)
                    idText = $"{info.Checksum:X4}";
                else
                    idText = "";
            }
            else
            {
                string prefix = "";
                if (info.VersionNumber != 0)
                    prefix += $"{info.VersionNumber:X4}&";
                if (info.CollaborativeInfo != null)
                    prefix += info.FirmwareChecksum != 0 ? $"{info.FirmwareChecksum:X4} | {info.Checksum:X4} | " : $"{info.Checksum:X4} | ";
                idText = prefix + $"{info.VendorId:X4}&{info.ProductId:X4}";
            }
            if (!string.IsNullOrEmpty(idText))
            {
                detailText.Inlines.Add(new Run(idText) { Foreground = secondaryBrush });
            }
            // Unknown verification (null) adds nothing; true and false append a green or
            // orange-red status run.
            if (info.HardwareVerified.HasValue)
            {
                var verifiedBrush = info.HardwareVerified.Value
                    ? new SolidColorBrush(Colors.LimeGreen)
                    : new SolidColorBrush(Colors.OrangeRed);
                detailText.Inlines.Add(new Run(info.HardwareVerified.Value
                    ? Localizer.GetString("settings.verified")
                    : Localizer.GetString("settings.not_verified"))
                {
                    Foreground = verifiedBrush,
                });
            }

            var body = new StackPanel();
            body.Children.Add(titleRow);
            body.Children.Add(detailText);

            // Module status appears for USB devices only, a not-ready state only once C3ReadyKnown
            // is set, and an unsupported module shows nothing.
            if (!isBle && !isWifi)
            {
                var wifiStatus = info.GetUsbWifiCardStatus(all);
                if (wifiStatus != UsbWifiCardStatus.Unsupported
                    && (wifiStatus != UsbWifiCardStatus.NotReady || info.C3ReadyKnown))
                {
                    string statusKey = wifiStatus switch
                    {
                        UsbWifiCardStatus.Ready => "wifi.module.ready",
                        UsbWifiCardStatus.Connected => "wifi.module.connected",
                        _ => "wifi.module.not_ready",
                    };
                    body.Children.Add(new TextBlock
                    {
                        Text = Localizer.GetString(statusKey),
                        FontSize = 12,
                        Margin = new Thickness(0, 2, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = wifiStatus == UsbWifiCardStatus.NotReady
                            ? new SolidColorBrush(Color.FromRgb(196, 92, 38))
                            : (Brush)FindResource("TextSecondaryBrush"),
                    });
                }
            }

            // usbDuplicate applies only to wireless entries and inputPaused only to USB ones;
            // together with verified they pick which collaboration rows and buttons appear.
            bool verified = info.HardwareVerified == true;
            var collab = info.CollaborativeInfo;
            bool usbDuplicate = (isBle || isWifi) && info.SuppressTouchAsUsbDuplicate;
            bool inputPaused = !isBle && !isWifi && info.InputPaused;

            // The quality row exists only for a connected BLE device that is not a duplicate; its
            // value TextBlock is registered with the signal icon so periodic metric events can
            // update both.
            if (isBle && info.IsConnected && !usbDuplicate)
            {
                body.Children.Add(new Rectangle
                {
                    Height = 1,
                    Margin = new Thickness(0, 6, 0, 4),
                    Fill = (Brush)FindResource("DividerBrush"),
                });
                var qualityRow = MakeInfoRow(
                    Localizer.GetString("settings.ble_link_quality"),
                    FormatBleLinkQuality(info.BleLinkQualityLabel, info.BleLinkAvgRttMs),
                    BleQualityToColor(info.BleLinkQualityLabel),
                    out var qualityText);
                body.Children.Add(qualityRow);
                if (!string.IsNullOrEmpty(info.DevicePath) && signalIcon != null)
                {
                    _bleMetricLabels[info.DevicePath] = (signalIcon, qualityText);
                }
            }

            // At most one collaboration row is added, in this priority: a verified duplicate
            // reports projection via USB; a verified device with collaborative info reports its
            // position, unconfigured, or not supported; a verified connected device without that
            // info reports not supported.
            if (verified && usbDuplicate)
            {
                body.Children.Add(new Rectangle
                {
                    Height = 1,
                    Margin = new Thickness(0, 2, 0, 2),
                    Fill = (Brush)FindResource("DividerBrush"),
                });
                body.Children.Add(MakeInfoRow(
                    Localizer.GetString("settings.collab_feature"),
                    Localizer.GetString("meeting.device.projection_via_usb"),
                    Colors.DarkOrange));
            }
            else if (verified && collab != null)
            {
                body.Children.Add(new Rectangle
                {
                    Height = 1,
                    Margin = new Thickness(0, 2, 0, 2),
                    Fill = (Brush)FindResource("DividerBrush"),
                });
                if (collab.SupportsInteractive)
                {
                    string collabText = collab.BoardPosition == BoardPosition.None
                        ? Localizer.GetString("settings.supported_unconfigured")
                        : string.Format(Localizer.GetString("settings.supported_configured"), BoardPositionToLayoutLabel(collab.BoardPosition));
                    body.Children.Add(MakeInfoRow(Localizer.GetString("settings.collab_feature"), collabText, Colors.LimeGreen));
                }
                else
                {
                    body.Children.Add(MakeInfoRow(Localizer.GetString("settings.collab_feature"), Localizer.GetString("settings.not_supported"), Colors.Gray));
                }
            }
            else if (verified && info.IsConnected)
            {
                body.Children.Add(new Rectangle
                {
                    Height = 1,
                    Margin = new Thickness(0, 2, 0, 2),
                    Fill = (Brush)FindResource("DividerBrush"),
                });
                body.Children.Add(MakeInfoRow(Localizer.GetString("settings.collab_feature"), Localizer.GetString("settings.not_supported"), Colors.Gray));
            }

            // Leaving collaboration is offered only for a verified, connected, non-duplicate
            // device that supports it and currently holds a position; when its input is paused, a
            // note replaces the button.
            bool canClearCollab = !usbDuplicate && verified && info.IsConnected
                && collab?.SupportsInteractive == true && collab.BoardPosition != BoardPosition.None;
            if (canClearCollab && inputPaused)
            {
                body.Children.Add(new TextBlock
                {
                    Text = Localizer.GetString("meeting.device.input_paused"),
                    FontSize = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                });
            }
            else if (canClearCollab)
            {
                var clearBtn = new Button
                {
                    Content = Localizer.GetString("settings.close_collab_mode"),
                    FontSize = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 6, 12, 6),
                    Width = 140,
                };
                // FindResource throws for a missing key; the catch keeps the default button look
                // in that case.
                try
                {
                    clearBtn.Style = (Style)FindResource("InsetDefaultButtonStyle");
                }
                catch
                {
                }
                // Captured per card so each button clears its own device.
                var devicePath = info.DevicePath;
                // Disables the button, sends None off the UI thread, drops the device from the
                // layout cache if its index resolves, syncs the owner from the devices rather than
                // the pickers, and rescans, which replaces this card.
                clearBtn.Click += async (_, _) =>
                {
                    clearBtn.IsEnabled = false;
                    clearBtn.Content = Localizer.GetString("settings.closing");
                    await Task.Run(() => SendSetBoardPosition(devicePath, BoardPosition.None));
                    if (_deviceManager != null && _deviceManager.TryGetDeviceIndexByPath(devicePath, out var deviceIndex))
                    {
                        RemoveDeviceFromLayoutAssignmentCache(deviceIndex);
                    }
                    SyncMainWindowHidLayoutAfterDeviceCommand(false);
                    _ = LoadDeviceListAsync();
                };
                body.Children.Add(clearBtn);
            }

            var cardGrid = new Grid();
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(statusIcon, 0);
            Grid.SetColumn(body, 1);
            cardGrid.Children.Add(statusIcon);
            cardGrid.Children.Add(body);

            return new Border
            {
                Tag = info.DevicePath,
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(6),
                Background = (Brush)FindResource("SubtleFillBrush"),
                BorderBrush = (Brush)FindResource("DividerBrush"),
                BorderThickness = new Thickness(1),
                Child = cardGrid,
            };
        }

        /// <summary>
        /// Maps a board position to the label shown on device cards; an unknown value is shown as
        /// its number through the unknown_pos format.
        /// </summary>
        private static string BoardPositionToLayoutLabel(BoardPosition pos)
        {
            return pos switch
            {
                BoardPosition.OneToOne => Localizer.GetString("settings.layout1_label"),
                BoardPosition.Left => Localizer.GetString("settings.layout2_left"),
                BoardPosition.Right => Localizer.GetString("settings.layout2_right"),
                BoardPosition.Top => Localizer.GetString("settings.layout3_top"),
                BoardPosition.Bottom => Localizer.GetString("settings.layout3_bottom"),
                BoardPosition.TopLeft => Localizer.GetString("settings.layout4_tl"),
                BoardPosition.BottomLeft => Localizer.GetString("settings.layout4_bl"),
                BoardPosition.TopRight => Localizer.GetString("settings.layout4_tr"),
                BoardPosition.BottomRight => Localizer.GetString("settings.layout4_br"),
                BoardPosition.RowTop => Localizer.GetString("settings.layout5_top"),
                BoardPosition.RowMiddle => Localizer.GetString("settings.layout5_middle"),
                BoardPosition.RowBottom => Localizer.GetString("settings.layout5_bottom"),
                BoardPosition.SixTopLeft => Localizer.GetString("settings.layout6_tl"),
                BoardPosition.SixTopCenter => Localizer.GetString("settings.layout6_tc"),
                BoardPosition.SixTopRight => Localizer.GetString("settings.layout6_tr"),
                BoardPosition.SixBottomLeft => Localizer.GetString("settings.layout6_bl"),
                BoardPosition.SixBottomCenter => Localizer.GetString("settings.layout6_bc"),
                BoardPosition.SixBottomRight => Localizer.GetString("settings.layout6_br"),
                _ => string.Format(Localizer.GetString("settings.unknown_pos"), (int)pos),
            };
        }

        private static string BleRssiToSignalGlyph(int? rssiDbm)
        {
            return BleXsGattConstants.RssiToSignalGlyph(rssiDbm);
        }

        private void ApplyBleSignalIcon(FluentIcon icon, int? rssiDbm)
        {
            ApplyLinkSignalIcon(icon, rssiDbm, false);
        }

        /// <summary>
        /// Sets the glyph only when it differs, so periodic updates do not rewrite an unchanged
        /// icon. Wi-Fi icons take their colour from WifiRssiBrush with a blue fallback when it
        /// returns null; BLE icons are black. The tooltip shows the reading.
        /// </summary>
        private void ApplyLinkSignalIcon(FluentIcon icon, int? rssiDbm, bool wifi)
        {
            string glyph = wifi ? BleXsGattConstants.RssiToWifiGlyph(rssiDbm) : BleRssiToSignalGlyph(rssiDbm);
            if (!string.Equals(icon.Icon, glyph, StringComparison.Ordinal))
            {
                icon.Icon = glyph;
            }
            icon.Foreground = wifi
                ? BleXsGattConstants.WifiRssiBrush(rssiDbm) ?? new SolidColorBrush(Color.FromRgb(0, 120, 212))
                : (Brush)Brushes.Black;
            icon.ToolTip = FormatLinkSignalStrength(rssiDbm, wifi);
        }

        private static string FormatBleSignalStrength(int? rssiDbm)
        {
            return FormatLinkSignalStrength(rssiDbm, false);
        }

        /// <summary>
        /// For Wi-Fi a missing reading is formatted as 0 through GetValueOrDefault; for BLE it
        /// gives the not-available text.
        /// </summary>
        private static string FormatLinkSignalStrength(int? rssiDbm, bool wifi)
        {
            if (wifi)
            {
                return string.Format(Localizer.GetString("wifi.signal_fmt"), rssiDbm.GetValueOrDefault());
            }
            if (!rssiDbm.HasValue)
            {
                return Localizer.GetString("settings.ble_signal_na");
            }
            return string.Format(Localizer.GetString("settings.ble_signal_fmt"), rssiDbm.Value);
        }

        /// <summary>
        /// Known keys are excellent, good and poor; anything else, null included, shows the
        /// not-available label. The average round-trip time is added only for known keys, so good
        /// with 35 ms goes through ble_quality_fmt with the label and 35.
        /// </summary>
        private static string FormatBleLinkQuality(string qualityKey, int? avgRttMs)
        {
            string label = qualityKey switch
            {
                "excellent" => Localizer.GetString("settings.ble_quality_excellent"),
                "good" => Localizer.GetString("settings.ble_quality_good"),
                "poor" => Localizer.GetString("settings.ble_quality_poor"),
                _ => Localizer.GetString("settings.ble_quality_na"),
            };
            if (avgRttMs.HasValue && qualityKey is "excellent" or "good" or "poor")
            {
                return string.Format(Localizer.GetString("settings.ble_quality_fmt"), label, avgRttMs.Value);
            }
            return label;
        }

        /// <summary>
        /// Returns a colour for every key, grey for unknown ones.
        /// </summary>
        private static Color? BleQualityToColor(string qualityKey)
        {
            return qualityKey switch
            {
                "excellent" => Colors.LimeGreen,
                "good" => Colors.DarkOrange,
                "poor" => Colors.OrangeRed,
                _ => Colors.Gray,
            };
        }

        private Grid MakeInfoRow(string label, string value, Color? valueColor)
        {
            return MakeInfoRow(label, value, valueColor, out _);
        }

        /// <summary>
        /// Two-column row with a fixed 100 px label column; the value uses the secondary brush when
        /// no colour is given. The value TextBlock is handed out so callers can update it later, as
        /// the BLE quality row does.
        /// </summary>
        private Grid MakeInfoRow(string label, string value, Color? valueColor, out TextBlock valueText)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(InfoRowLabelColumnWidth) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Margin = new Thickness(0, 2, 0, 0);
            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            valueText = new TextBlock
            {
                Text = value,
                FontSize = 12,
                Foreground = valueColor.HasValue
                    ? new SolidColorBrush(valueColor.Value)
                    : (Brush)FindResource("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(labelText, 0);
            Grid.SetColumn(valueText, 1);
            row.Children.Add(labelText);
            row.Children.Add(valueText);
            return row;
        }

        /// <summary>
        /// Titles exist for layout indexes 0 to 5; any other value gives an empty string.
        /// </summary>
        private static string GetLayoutTitle(int index)
        {
            return index switch
            {
                0 => Localizer.GetString("settings.layout1_title"),
                1 => Localizer.GetString("settings.layout2_title"),
                2 => Localizer.GetString("settings.layout3_title"),
                3 => Localizer.GetString("settings.layout4_title"),
                4 => Localizer.GetString("settings.layout5_title"),
                5 => Localizer.GetString("settings.layout6_title"),
                _ => "",
            };
        }

        /// <summary>
        /// Builds the layout tab once: heading, a two-row, three-column thumbnail grid, a divider
        /// and the assign panel, then starts the first layout load, which picks the best-matching
        /// layout. Needs both the panel and a device manager.
        /// </summary>
        private void BuildLayoutTab()
        {
            if (LayoutTabPanel == null || _deviceManager == null)
                return;
            _layoutTabBuilt = true;
            LayoutTabPanel.Children.Clear();

            var heading = new TextBlock
            {
                Text = Localizer.GetString("settings.layout_title"),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("AccentBrush"),
                Margin = new Thickness(0, 8, 0, 8),
            };
            LayoutTabPanel.Children.Add(heading);

            var thumbGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            thumbGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            thumbGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < 3; c++)
            {
                thumbGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            // Resetting the recorded width makes the first PopulateLayoutThumbnails call build
            // even if the width equals an earlier one.
            _layoutThumbGrid = thumbGrid;
            _layoutThumbLastGridWidth = -1;
            _layoutThumbs = new Border[6];
            thumbGrid.MinHeight = 180;
            LayoutTabPanel.Children.Add(thumbGrid);
            // Thumbnails depend on the grid width, so they are rebuilt once the width is known or
            // changes.
            thumbGrid.SizeChanged += OnLayoutThumbGridSizeChanged;
            PopulateLayoutThumbnails();

            LayoutTabPanel.Children.Add(new Rectangle
            {
                Height = 1,
                Margin = new Thickness(0, 0, 0, 12),
                Fill = (Brush)FindResource("DividerBrush"),
            });

            _assignPanel = new StackPanel();
            LayoutTabPanel.Children.Add(_assignPanel);
            _ = LoadLayoutDataOnceAsync(false);
        }

        /// <summary>
        /// Fits the desktop picture into a canvas. Normally it fills the height less 4: innerW 244
        /// and ch 74 give scrH 70 and scrW about 124.4. If that is wider than innerW minus 48, the
        /// width is capped and the height becomes 0.5625 of it, centred: innerW 156 and ch 70 give
        /// scrW 108, scrH 60.75, scrY 4.625.
        /// </summary>
        private static void ComputeLayoutThumbScreenSize(float innerW, float ch, out float scrW, out float scrH, out float scrY)
        {
            float availH = Math.Max(4f, ch - 4f);
            scrY = 2f;
            scrH = availH;
            scrW = scrH * LayoutThumbScreenAspectWOverH;
            if (scrW > innerW - 48f)
            {
                scrW = Math.Max(36f, innerW - 48f);
                scrH = scrW * 0.5625f;
                scrY = 2f + Math.Max(0f, (availH - scrH) * 0.5f);
            }
        }

        /// <summary>
        /// Falls back from the grid width to the tab panel width, then the window width less 84 (at
        /// least 600), then 816 when nothing has been measured yet.
        /// </summary>
        private double EstimateLayoutThumbGridWidth()
        {
            if (_layoutThumbGrid != null && _layoutThumbGrid.ActualWidth > 0)
                return _layoutThumbGrid.ActualWidth;
            if (LayoutTabPanel != null && LayoutTabPanel.ActualWidth > 0)
                return LayoutTabPanel.ActualWidth;
            if (ActualWidth > 0)
                return Math.Max(600, ActualWidth - 84);
            return 816;
        }

        /// <summary>
        /// One third of the grid width less the cell chrome, at least 160: an 816 px grid gives 272
        /// per cell and a 248 px canvas; zero or negative width gives 252.
        /// </summary>
        private static float ComputeLayoutThumbCanvasWidth(double thumbGridWidth)
        {
            if (thumbGridWidth <= 0)
                return 252f;
            double cellW = thumbGridWidth / 3;
            return (float)Math.Max(160, cellW - LayoutThumbCellChromeW);
        }

        /// <summary>
        /// Height follows the fixed ratio, rounded and at least 70: a 248 px canvas gives
        /// round(73.8) = 74.
        /// </summary>
        private static float ComputeLayoutThumbCanvasHeight(float canvasW)
        {
            return (float)Math.Max(70, Math.Round((double)(canvasW * LayoutThumbAspectHOverW)));
        }

        /// <summary>
        /// Zero-width notifications, such as while the tab is hidden, are skipped.
        /// </summary>
        private void OnLayoutThumbGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width <= 0)
                return;
            PopulateLayoutThumbnails();
        }

        /// <summary>
        /// Rebuilds all six thumbnails for the current width. The early return skips the rebuild
        /// when the width moved less than half a pixel and all six are present, so repeated
        /// SizeChanged notifications at the same width do nothing.
        /// </summary>
        private void PopulateLayoutThumbnails()
        {
            if (_layoutThumbGrid == null)
                return;
            double gridW = _layoutThumbGrid.ActualWidth;
            if (gridW <= 0)
                gridW = EstimateLayoutThumbGridWidth();
            if (Math.Abs(gridW - _layoutThumbLastGridWidth) < 0.5 && _layoutThumbGrid.Children.Count == 6)
                return;
            _layoutThumbLastGridWidth = gridW;

            float canvasW = ComputeLayoutThumbCanvasWidth(gridW);
            float canvasH = ComputeLayoutThumbCanvasHeight(canvasW);
            // The picture is fitted into the inner width, the canvas less 2 px on each side.
            ComputeLayoutThumbScreenSize(canvasW - 4f, canvasH, out var scrW, out var scrH, out var scrY);

            _layoutThumbGrid.Children.Clear();
            if (_layoutThumbs.Length != 6)
                _layoutThumbs = new Border[6];
            for (int i = 0; i < 6; i++)
            {
                bool selected = i == _selectedLayout;
                var thumb = BuildLayoutThumbnail(i, selected, canvasW, canvasH, scrW, scrH, scrY);
                int layoutIdx = i;
                // Copying i into layoutIdx gives each click handler its own index rather than the
                // loop's final value.
                thumb.MouseLeftButtonDown += (_, _) => SelectLayout(layoutIdx);
                Grid.SetRow(thumb, i / 3);
                Grid.SetColumn(thumb, i % 3);
                _layoutThumbs[i] = thumb;
                _layoutThumbGrid.Children.Add(thumb);
            }
        }

        /// <summary>
        /// Draws slot rectangles and a desktop picture. Layout 1 places its two slots beside a
        /// centred screen; every other layout scales its slots into the area left of a
        /// right-aligned screen. With cw 248 and scrW 124.4: innerW 244, sideW about 57.8, centred
        /// screen at 61.8, right screen at 121.6, slots scaled into 115.6 by 70.
        /// </summary>
        private Border BuildLayoutThumbnail(int layoutIdx, bool selected, float cw, float ch, float scrW, float scrH, float scrY)
        {
            float innerW = cw - 4f;
            float sideW = (innerW - scrW - 4f) / 2f;
            float centeredScreenX = 2f + sideW + 2f;
            float rightSlotX = centeredScreenX + scrW + 2f;
            float slotAreaW = innerW - scrW;
            float rightScreenX = 2f + slotAreaW;
            bool sideBySide = layoutIdx == 1;

            var canvas = new Canvas
            {
                Width = cw,
                Height = ch,
                HorizontalAlignment = HorizontalAlignment.Center,
                SnapsToDevicePixels = true,
                Background = new SolidColorBrush(Color.FromRgb(28, 28, 38)),
            };
            var slots = LayoutSlots[layoutIdx];
            float slotW = Math.Max(8f, slotAreaW - 4f);
            float slotH = Math.Max(8f, ch - 4f);
            if (sideBySide)
            {
                // The left slot starts at x 4 and the right one just after the centred screen;
                // both are sideW less 4 wide and full height.
                for (int r = 0; r < Math.Min(2, slots.Length); r++)
                {
                    float x = r == 0 ? 4f : rightSlotX + 2f;
                    float y = 2f;
                    float w = Math.Max(4f, sideW - 4f);
                    float h = slotH;
                    AddSlotRect(canvas, x, y, w, h, SlotColors[r % SlotColors.Length], Localizer.GetString(slots[r].Name));
                }
            }
            else
            {
                // Slot fractions map into the left area: layout 3's top-right slot (X0 0.5, Y0 0,
                // X1 1, Y1 0.5) with slotW 115.6 and slotH 70 gives x about 61.8, y 2, w 57.8 and
                // h 35.
                for (int s = 0; s < slots.Length; s++)
                {
                    var slot = slots[s];
                    float x = 4f + slot.X0 * slotW;
                    float y = 2f + slot.Y0 * slotH;
                    float w = Math.Max(4f, (slot.X1 - slot.X0) * slotW);
                    float h = Math.Max(4f, (slot.Y1 - slot.Y0) * slotH);
                    AddSlotRect(canvas, x, y, w, h, SlotColors[s % SlotColors.Length], Localizer.GetString(slot.Name));
                }
            }

            float screenX = sideBySide ? centeredScreenX : rightScreenX;
            var desktop = BuildDesktopVisual(scrW, scrH);
            Canvas.SetLeft(desktop, screenX);
            Canvas.SetTop(desktop, scrY);
            canvas.Children.Add(desktop);

            var title = new TextBlock
            {
                Text = GetLayoutTitle(layoutIdx),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 4, 0, 0),
            };
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            stack.Children.Add(canvas);
            stack.Children.Add(title);

            var border = new Border
            {
                Margin = new Thickness(4),
                Padding = new Thickness(6, 6, 6, 4),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(2),
            };
            // Every thumbnail keeps a 2 px border, so selecting one only swaps the brush and the
            // cell does not change size.
            border.BorderBrush = selected ? (Brush)FindResource("AccentBrush") : new SolidColorBrush(Colors.Transparent);
            border.Background = (Brush)FindResource("SubtleFillBrush");
            border.Child = stack;
            border.Cursor = Cursors.Hand;
            return border;
        }

        /// <summary>
        /// A label is drawn only when the rectangle is at least 16 wide and 10 tall, and is trimmed
        /// to the rectangle width less 6.
        /// </summary>
        private static void AddSlotRect(Canvas cvs, float x, float y, float w, float h, Color color, string name)
        {
            var rect = new Rectangle
            {
                Width = w,
                Height = h,
                Fill = new SolidColorBrush(color),
                RadiusX = 2,
                RadiusY = 2,
            };
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            cvs.Children.Add(rect);
            if (w >= 16f && h >= 10f)
            {
                var label = new TextBlock
                {
                    Text = name,
                    FontSize = LayoutThumbSlotLabelFontSize,
                    MaxWidth = Math.Max(8f, w - 6f),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    SnapsToDevicePixels = true,
                    Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                };
                TextOptions.SetTextFormattingMode(label, TextFormattingMode.Display);
                Canvas.SetLeft(label, x + 3f);
                Canvas.SetTop(label, y + 2f);
                cvs.Children.Add(label);
            }
        }

        /// <summary>
        /// Draws a small desktop: sky gradient, a green hill ellipse 1.5 times the width and
        /// centred, two clouds when wider than 50, a taskbar at least 3 tall, and a start button
        /// when wider than 55. The clip keeps the overhanging hill inside the picture.
        /// </summary>
        private static UIElement BuildDesktopVisual(float w, float h)
        {
            var canvas = new Canvas { Width = w, Height = h };

            void AddCloud(float cx, float cy, float cw2, float ch2)
            {
                var cloud = new Ellipse
                {
                    Width = cw2,
                    Height = ch2,
                    Fill = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)),
                };
                Canvas.SetLeft(cloud, cx);
                Canvas.SetTop(cloud, cy);
                canvas.Children.Add(cloud);
            }

            canvas.Clip = new RectangleGeometry(new Rect(0, 0, w, h));
            float horizonY = h * 0.55f;

            var skyBrush = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
            skyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(105, 170, 215), 0));
            skyBrush.GradientStops.Add(new GradientStop(Color.FromRgb(170, 215, 238), 1));
            var sky = new Rectangle { Width = w, Height = h, Fill = skyBrush };
            Canvas.SetLeft(sky, 0);
            Canvas.SetTop(sky, 0);
            canvas.Children.Add(sky);

            var hillBrush = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
            hillBrush.GradientStops.Add(new GradientStop(Color.FromRgb(98, 168, 56), 0));
            hillBrush.GradientStops.Add(new GradientStop(Color.FromRgb(55, 108, 28), 1));
            float hillW = w * 1.5f;
            float hillH = h * 1f;
            var hill = new Ellipse { Width = hillW, Height = hillH, Fill = hillBrush };
            Canvas.SetLeft(hill, -(hillW - w) / 2f);
            Canvas.SetTop(hill, horizonY - hillH * 0.18f);
            canvas.Children.Add(hill);

            if (w > 50f)
            {
                AddCloud(w * 0.04f, h * 0.07f, w * 0.22f, h * 0.13f);
                AddCloud(w * 0.62f, h * 0.08f, w * 0.18f, h * 0.1f);
            }

            float taskbarH = Math.Max(3f, h * 0.1f);
            var taskbarBrush = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
            taskbarBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 88, 172), 0));
            taskbarBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 58, 130), 1));
            var taskbar = new Rectangle { Width = w, Height = taskbarH, Fill = taskbarBrush };
            Canvas.SetLeft(taskbar, 0);
            Canvas.SetTop(taskbar, h - taskbarH);
            canvas.Children.Add(taskbar);

            if (w > 55f)
            {
                float startW = Math.Min(22f, w * 0.23f);
                var startBrush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
                startBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 130, 0), 0));
                startBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 180, 0), 0.5));
                startBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0, 130, 0), 1));
                var start = new Rectangle
                {
                    Width = startW,
                    Height = taskbarH,
                    Fill = startBrush,
                    RadiusX = 3,
                    RadiusY = 3,
                };
                Canvas.SetLeft(start, 2);
                Canvas.SetTop(start, h - taskbarH);
                canvas.Children.Add(start);
            }
            return canvas;
        }

        /// <summary>
        /// Marks the chosen thumbnail, rebuilds the assign panel from cached device data without
        /// querying devices, and recreates thumbnails if the grid no longer holds all six.
        /// </summary>
        private void SelectLayout(int layoutIdx)
        {
            _selectedLayout = layoutIdx;
            for (int i = 0; i < _layoutThumbs.Length; i++)
            {
                if (_layoutThumbs[i] != null)
                {
                    bool selected = i == layoutIdx;
                    _layoutThumbs[i].BorderThickness = new Thickness(2);
                    _layoutThumbs[i].BorderBrush = selected ? (Brush)FindResource("AccentBrush") : new SolidColorBrush(Colors.Transparent);
                }
            }
            RebuildAssignPanelFromCache(layoutIdx);
            EnsureLayoutThumbnailsVisible();
        }

        /// <summary>
        /// Acts only when the grid lacks some of the six thumbnails; the width reset forces the
        /// rebuild, after which borders are restyled for the current selection.
        /// </summary>
        private void EnsureLayoutThumbnailsVisible()
        {
            if (_layoutThumbGrid == null)
                return;
            if (_layoutThumbGrid.Children.Count == 6)
                return;
            _layoutThumbLastGridWidth = -1;
            PopulateLayoutThumbnails();
            for (int i = 0; i < _layoutThumbs.Length; i++)
            {
                if (_layoutThumbs[i] != null)
                {
                    bool selected = i == _selectedLayout;
                    _layoutThumbs[i].BorderThickness = new Thickness(2);
                    _layoutThumbs[i].BorderBrush = selected ? (Brush)FindResource("AccentBrush") : new SolidColorBrush(Colors.Transparent);
                }
            }
        }

        /// <summary>
        /// Loads layouts, keeps interactive, hardware-verified devices and maps each assigned
        /// position to its device. ConfigureAwait(false) leaves the rest on a worker thread, so the
        /// UI update goes through Dispatcher.Invoke. The sequence number taken first lets a later
        /// load or slot command mark this result as stale.
        /// </summary>
        private async Task LoadLayoutDataOnceAsync(bool preserveSelectedLayout = false)
        {
            if (_deviceManager == null)
                return;
            int mySeq = Interlocked.Increment(ref _layoutUiRefreshSeq);
            List<DeviceLayoutInfo> layouts;
            try
            {
                // A null cached result triggers a full QueryConnectedLayouts on the worker thread;
                // a failure is logged and leaves the panel as it was.
                layouts = await Task.Run(() =>
                    _deviceManager.TryGetCachedConnectedLayoutsIfCurrent() ?? _deviceManager.QueryConnectedLayouts()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("HID: LoadLayoutDataOnceAsync Task.Run layouts", ex);
                return;
            }

            var interactive = layouts.Where(x => x.SupportsInteractive && x.HardwareVerified).ToList();
            // TryAdd keeps the first device listed for a position when two report the same one.
            var posToDevice = new Dictionary<BoardPosition, int>();
            foreach (var layout in interactive)
            {
                if (layout.Position != BoardPosition.None)
                    posToDevice.TryAdd(layout.Position, layout.DeviceIndex);
            }

            // Unless preserving, the layout covering most reported positions with distinct devices
            // wins and ties keep the lower index. With Left to device 3 and Right to device 5,
            // layout 0 matches 0 and layout 1 matches 2, so layout 1 is chosen; with nothing
            // reported the choice stays 0.
            int bestLayout = 0;
            if (!preserveSelectedLayout && posToDevice.Count > 0)
            {
                int bestCount = 0;
                for (int i = 0; i < LayoutPositions.Length; i++)
                {
                    var usedDevices = new HashSet<int>();
                    int matched = 0;
                    foreach (var pos in LayoutPositions[i])
                    {
                        if (posToDevice.TryGetValue(pos, out var devIdx) && usedDevices.Add(devIdx))
                            matched++;
                    }
                    if (matched > bestCount)
                    {
                        bestCount = matched;
                        bestLayout = i;
                    }
                }
            }

            // The picker lists hold only interactive, verified devices, in the order the layouts
            // came back.
            var devList = interactive.Select(x => (deviceIndex: x.DeviceIndex, displayName: x.DisplayName)).ToList();
            Dispatcher.Invoke(() =>
            {
                // A newer load or a slot command has bumped the sequence, so this result is
                // dropped instead of overwriting fresher picker state.
                if (mySeq != Volatile.Read(ref _layoutUiRefreshSeq))
                    return;
                _cachedDevList = devList;
                _cachedPosToDevice = new Dictionary<BoardPosition, int>(posToDevice);
                if (!preserveSelectedLayout)
                    _selectedLayout = bestLayout;
                for (int i = 0; i < _layoutThumbs.Length; i++)
                {
                    if (_layoutThumbs[i] != null)
                    {
                        bool selected = i == _selectedLayout;
                        _layoutThumbs[i].BorderThickness = new Thickness(2);
                        _layoutThumbs[i].BorderBrush = selected ? (Brush)FindResource("AccentBrush") : new SolidColorBrush(Colors.Transparent);
                    }
                }
                // The panel is rebuilt from the new cache even when the selection is preserved, so
                // positions reported by devices replace what the pickers showed.
                RebuildAssignPanelFromCache(_selectedLayout);
                EnsureLayoutThumbnailsVisible();
            });
        }

        private void RebuildAssignUiFromCacheAfterHidSet()
        {
            RebuildAssignPanelFromCache(_selectedLayout);
        }

        /// <summary>
        /// Keeps one position per device in the cache: every position the device held is removed,
        /// then boardPos is set, replacing any other device there. Device 4 at Left assigned to
        /// Right ends with only Right to 4. The pickers are then redrawn.
        /// </summary>
        private void ApplyCachedAssignAfterDeviceSet(BoardPosition boardPos, int deviceIndex)
        {
            // Created on demand when an assignment arrives before any layout load filled the
            // cache.
            _cachedPosToDevice ??= new Dictionary<BoardPosition, int>();
            foreach (var pos in _cachedPosToDevice.Where(kv => kv.Value == deviceIndex).Select(kv => kv.Key).ToList())
            {
                _cachedPosToDevice.Remove(pos);
            }
            _cachedPosToDevice[boardPos] = deviceIndex;
            RebuildAssignUiFromCacheAfterHidSet();
        }

        /// <summary>
        /// Changes only the cache and the pickers; the caller has already sent the device command.
        /// </summary>
        private void ApplyCachedUnassignAfterDeviceSet(BoardPosition boardPos)
        {
            _cachedPosToDevice?.Remove(boardPos);
            RebuildAssignUiFromCacheAfterHidSet();
        }

        /// <summary>
        /// Drops every position the device held and redraws the pickers when the layout tab is
        /// built and a layout is chosen; a missing or empty cache is left alone.
        /// </summary>
        private void RemoveDeviceFromLayoutAssignmentCache(int deviceIndex)
        {
            if (_cachedPosToDevice == null || _cachedPosToDevice.Count == 0)
                return;
            foreach (var pos in _cachedPosToDevice.Where(kv => kv.Value == deviceIndex).Select(kv => kv.Key).ToList())
            {
                _cachedPosToDevice.Remove(pos);
            }
            if (_layoutTabBuilt && _selectedLayout >= 0)
                RebuildAssignPanelFromCache(_selectedLayout);
        }

        /// <summary>
        /// Rebuilds the slot rows for one layout from _cachedDevList and _cachedPosToDevice, empty
        /// when no load has finished. Even slots go to the left column and odd ones to the right,
        /// so layout 3 shows top-left and top-right on the left. Each row has a label, a picker
        /// starting with Unassigned (-1), and an identify button tagged with its slot.
        /// </summary>
        private void RebuildAssignPanelFromCache(int layoutIdx)
        {
            if (_assignPanel == null)
                return;
            var devList = _cachedDevList ?? new List<(int deviceIndex, string displayName)>();
            var posToDevice = _cachedPosToDevice ?? new Dictionary<BoardPosition, int>();
            // Set before any picker is filled and cleared only after the loop, so selections made
            // here send no commands.
            _suppressApplyLayout = true;
            _assignPanel.Children.Clear();
            _slotPickers.Clear();
            // Per-slot memory is reset on each rebuild and refilled below from the cache.
            _lastDeviceIndexPerSlot.Clear();

            var slots = LayoutSlots[layoutIdx];
            AddAssignHeading(layoutIdx, slots.Length, devList.Count);
            double identifyMinWidth = MeasureAutoIdentifyButtonMinWidth(Localizer.GetString("settings.auto_identify"));

            var columns = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 0) };
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var leftGrid = CreateAssignSideGrid(72);
            leftGrid.Margin = new Thickness(20, 0, 20, 0);
            var rightGrid = CreateAssignSideGrid(72);
            rightGrid.Margin = new Thickness(20, 0, 20, 0);
            Grid.SetColumn(leftGrid, 0);
            Grid.SetColumn(rightGrid, 2);
            columns.Children.Add(leftGrid);
            columns.Children.Add(rightGrid);

            int rowCount = (slots.Length + 1) / 2;
            for (int r = 0; r < rowCount; r++)
            {
                leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var positions = LayoutPositions[layoutIdx];
            for (int slot = 0; slot < slots.Length; slot++)
            {
                var sideGrid = slot % 2 == 0 ? leftGrid : rightGrid;
                int row = slot / 2;
                double topMargin = row > 0 ? 10 : 0;

                var label = new TextBlock
                {
                    Text = Localizer.GetString(slots[slot].Name),
                    FontSize = 13,
                    TextAlignment = TextAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, topMargin, 8, 0),
                };

                var picker = CreateLayoutSlotPicker();
                picker.Height = AssignRowControlHeight;
                picker.MinHeight = AssignRowControlHeight;
                picker.MaxHeight = AssignRowControlHeight;
                picker.MinWidth = 80;
                picker.TriggerMinWidth = 80;
                picker.HorizontalAlignment = HorizontalAlignment.Stretch;
                picker.Margin = new Thickness(0, topMargin, 8, 0);

                var items = new List<SettingsFlyoutPickerItem>
                {
                    new SettingsFlyoutPickerItem(-1, Localizer.GetString("settings.unassigned"), true),
                };
                foreach (var (deviceIndex, displayName) in devList)
                {
                    items.Add(new SettingsFlyoutPickerItem(deviceIndex, displayName, true));
                }
                picker.SetItems(items);
                // A slot whose position holds no device, or that has no position entry, starts as
                // Unassigned.
                if (slot < positions.Length && posToDevice.TryGetValue(positions[slot], out var assigned))
                    picker.SelectedValue = assigned;
                else
                    picker.SelectedValue = -1;

                // Only real devices are remembered; an Unassigned slot leaves no entry.
                if (picker.SelectedValue is int selectedIndex && selectedIndex >= 0)
                    _lastDeviceIndexPerSlot[slot] = selectedIndex;
                picker.SelectionChanged += OnLayoutSlotSelectionChanged;

                var identifyButton = new Button
                {
                    Content = Localizer.GetString("settings.auto_identify"),
                    FontSize = 13,
                    Height = AssignRowControlHeight,
                    MinHeight = AssignRowControlHeight,
                    MaxHeight = AssignRowControlHeight,
                    VerticalAlignment = VerticalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, topMargin, 0, 0),
                    Padding = new Thickness(6, 0, 6, 0),
                    Tag = slot,
                };
                // Falls back to DefaultButtonStyle and then to no style when a resource is
                // missing.
                try
                {
                    identifyButton.Style = (Style)FindResource("InsetDefaultButtonStyle");
                }
                catch
                {
                    try
                    {
                        identifyButton.Style = (Style)FindResource("DefaultButtonStyle");
                    }
                    catch
                    {
                    }
                }
                // The minimum width comes from the measured label; NaN lets the button grow with
                // its content above that.
                identifyButton.MinWidth = identifyMinWidth;
                identifyButton.Width = double.NaN;
                identifyButton.Click += AutoDetectButton_Click;

                Grid.SetRow(label, row);
                Grid.SetColumn(label, 0);
                Grid.SetRow(picker, row);
                Grid.SetColumn(picker, 1);
                Grid.SetRow(identifyButton, row);
                Grid.SetColumn(identifyButton, 2);
                sideGrid.Children.Add(label);
                sideGrid.Children.Add(picker);
                sideGrid.Children.Add(identifyButton);
                // OnLayoutSlotSelectionChanged and SyncLayoutResultFromCurrentUi find each
                // picker's slot through this list.
                _slotPickers.Add((picker, slot));
            }

            _assignPanel.Children.Add(columns);
            _suppressApplyLayout = false;
        }

        /// <summary>
        /// Layout 1 gets a cross-project toggle beside the heading, starting from the owner's
        /// Layout2CrossProject; other layouts get the heading alone. Must be called after
        /// _assignPanel exists.
        /// </summary>
        private void AddAssignHeading(int layoutIdx, int slotCount, int deviceCount)
        {
            var heading = new TextBlock
            {
                Text = string.Format(Localizer.GetString("settings.assign_devices"), slotCount, deviceCount),
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            if (layoutIdx != 1)
            {
                heading.Margin = new Thickness(0, 0, 0, 4);
                _assignPanel!.Children.Add(heading);
                return;
            }

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var owner = Owner as MainWindow;
            var crossProjectButton = new ToggleButton
            {
                Content = Localizer.GetString("settings.layout2_cross_project"),
                FontSize = 13,
                Height = AssignRowControlHeight,
                MinHeight = AssignRowControlHeight,
                MaxHeight = AssignRowControlHeight,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Padding = new Thickness(16, 0, 16, 0),
                IsChecked = owner != null && owner.Layout2CrossProject,
            };
            try
            {
                crossProjectButton.Style = (Style)FindResource("Layout2CrossProjectButtonStyle");
            }
            catch
            {
            }
            crossProjectButton.MinWidth = MeasureAutoIdentifyButtonMinWidth(Localizer.GetString("settings.layout2_cross_project"));
            crossProjectButton.Click += Layout2CrossProjectButton_Click;

            Grid.SetColumn(heading, 0);
            Grid.SetColumn(crossProjectButton, 1);
            headerGrid.Children.Add(heading);
            headerGrid.Children.Add(crossProjectButton);
            _assignPanel!.Children.Add(headerGrid);
        }

        /// <summary>
        /// The ToggleButton has already flipped when Click fires. The new state is passed to the
        /// owner only for layout 1, outside touch identification and with a MainWindow owner;
        /// otherwise the flip is undone so the toggle keeps its old state.
        /// </summary>
        private void Layout2CrossProjectButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton toggle)
                return;
            if (_selectedLayout == 1 && !_layoutIdentifyActive && Owner is MainWindow mw)
            {
                mw.SetLayout2CrossProject(toggle.IsChecked == true);
                return;
            }
            toggle.IsChecked = toggle.IsChecked != true;
        }

        /// <summary>
        /// Columns: fixed label width, stretching picker, auto-width identify button.
        /// </summary>
        private static Grid CreateAssignSideGrid(double labelW)
        {
            var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelW) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            return grid;
        }

        /// <summary>
        /// Measures the text at 13 px Segoe UI with the window's DPI, adds 16 px of padding and
        /// keeps at least 64: text 50.2 px wide gives 67. A failed DPI lookup keeps a factor of 1.
        /// </summary>
        private double MeasureAutoIdentifyButtonMinWidth(string text)
        {
            double pixelsPerDip = 1;
            try
            {
                pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch
            {
            }
            var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 13, Brushes.Black, pixelsPerDip);
            return Math.Max(64, Math.Ceiling(formatted.Width) + 16);
        }

        /// <summary>
        /// Pickers share the window's flyout overlay and are tied to the tab control with required
        /// index 1, the layout tab.
        /// </summary>
        private SettingsFlyoutPicker CreateLayoutSlotPicker()
        {
            return new SettingsFlyoutPicker
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = AssignRowControlHeight,
                MinHeight = AssignRowControlHeight,
                MaxHeight = AssignRowControlHeight,
                Margin = new Thickness(0),
                FlyoutHost = SettingsFlyoutOverlayHost,
                TabControl = SettingsTabs,
                RequiredTabIndex = 1,
                TriggerMinWidth = 170,
                UseCompactTrigger = true,
            };
        }

        /// <summary>
        /// Finds the slot of the sending picker and passes the previously selected device so that
        /// clearing a slot knows which device to reset. As an async void handler it swallows
        /// exceptions here instead of letting them reach the dispatcher.
        /// </summary>
        private async void OnLayoutSlotSelectionChanged(object? sender, SettingsFlyoutPickerSelectionChangedEventArgs e)
        {
            if (_suppressApplyLayout)
                return;
            int? slotIndex = null;
            foreach (var (picker, index) in _slotPickers)
            {
                if (ReferenceEquals(picker, sender))
                {
                    slotIndex = index;
                    break;
                }
            }
            // Unassigned (-1) or a non-int old value counts as no previous device.
            int? previousDeviceIndex = e.OldValue is int oldIndex && oldIndex >= 0 ? oldIndex : null;
            try
            {
                await ApplyLayoutAndSendCommandsAsync(slotIndex, previousDeviceIndex);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Yields paths of cached devices that hold no position in the cache; placed devices are
        /// left as they are. Runs lazily, so the cache is read while the caller enumerates.
        /// </summary>
        private IEnumerable<string> EnumeratePathsForTempOneToOneFromLayoutCache()
        {
            if (_deviceManager == null || _cachedDevList == null)
                yield break;
            if (_cachedDevList.Count == 0)
                yield break;
            var assigned = new HashSet<int>();
            if (_cachedPosToDevice != null)
            {
                foreach (var devIdx in _cachedPosToDevice.Values)
                    assigned.Add(devIdx);
            }
            foreach (var (deviceIndex, _) in _cachedDevList)
            {
                if (assigned.Contains(deviceIndex))
                    continue;
                var path = _deviceManager.GetDevicePathByIndex(deviceIndex);
                if (!string.IsNullOrEmpty(path))
                    yield return path;
            }
        }

        /// <summary>
        /// Starts touch identification for the clicked slot, checking in order: touch support, a
        /// chosen layout, a valid slot and a loaded device cache. Then each unassigned cached
        /// device is set to OneToOne with a 1500 ms timeout and recorded so it can be reverted.
        /// </summary>
        private async void AutoDetectButton_Click(object sender, RoutedEventArgs e)
        {
            if (_setTouchDetectCallback == null)
            {
                AppPrompt.Show(this,
                    Localizer.GetString("settings.no_touch_support") + "\n\n请从下拉框中选择要分配到该槽位的设备。",
                    Localizer.GetString("settings.tab_interconnect_layout"),
                    MessageBoxButton.OK, MessageBoxImage.Information, PromptVisualTone.Standard);
                return;
            }
            if (_selectedLayout < 0)
            {
                AppPrompt.Show(this,
                    Localizer.GetString("settings.select_layout_first_detail"),
                    Localizer.GetString("settings.tab_interconnect_layout"),
                    MessageBoxButton.OK, MessageBoxImage.Information, PromptVisualTone.Standard);
                return;
            }
            if (sender is not Button button)
                return;

            // A missing or non-int tag falls back to slot 0.
            int slotIndex = button.Tag is int tagIndex ? tagIndex : 0;
            var slots = LayoutSlots[_selectedLayout];
            if (slotIndex < 0 || slotIndex >= slots.Length)
                return;

            // Runs before the cache check so modes from an earlier identification do not carry
            // into this attempt.
            RevertTemporaryTouchIdentifyOneToOne();
            if (_cachedDevList == null)
            {
                AppPrompt.Show(this,
                    Localizer.GetString("settings.auto_identify_need_layout_cache"),
                    Localizer.GetString("settings.tab_interconnect_layout"),
                    MessageBoxButton.OK, MessageBoxImage.Information, PromptVisualTone.Standard);
                return;
            }
            if (_deviceManager != null)
            {
                foreach (var path in EnumeratePathsForTempOneToOneFromLayoutCache())
                {
                    try
                    {
                        SendSetBoardPosition(path, BoardPosition.OneToOne, 1500);
                        _pathsSetOneToOneForTouchIdentify.Add(path);
                    }
                    catch
                    {
                    }
                }
            }

            string slotName = Localizer.GetString(slots[slotIndex].Name);
            _touchDetectResult = -1;
            // Blocks the cross-project toggle while identification runs; the finally clears it
            // even if identification throws.
            _layoutIdentifyActive = true;
            try
            {
                await IdentifyLayoutSlotAsync(slotIndex, slotName);
            }
            finally
            {
                _layoutIdentifyActive = false;
            }
        }

        /// <summary>
        /// Shows a modal prompt and waits for a touch or cancel. Afterwards the callback is removed
        /// and temporary modes are reverted before assigning, so the revert cannot undo the new
        /// position of the touched device. A result sends the slot's position with a 2000 ms
        /// timeout, waits 400 ms, then updates the cache and result properties.
        /// </summary>
        private async Task IdentifyLayoutSlotAsync(int slotIndex, string slotName)
        {
            if (_setTouchDetectCallback == null)
                return;
            var promptWindow = AppPrompt.CreateSingleButton(
                this,
                string.Format(Localizer.GetString("settings.touch_to_identify"), slotName),
                Localizer.GetString("settings.tab_interconnect_layout"),
                Localizer.GetString("dialog.cancel"));
            // The callback only stores the index and posts Close through the prompt's dispatcher
            // rather than closing it directly.
            _setTouchDetectCallback(devIdx =>
            {
                _touchDetectResult = devIdx;
                try
                {
                    promptWindow.Dispatcher.BeginInvoke(new Action(() => promptWindow.Close()));
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("HID: TouchDetect close prompt", ex);
                }
            });
            // ShowDialog returns once the prompt closes, by touch or by cancel; passing null then
            // unregisters the callback.
            promptWindow.ShowDialog();
            _setTouchDetectCallback(null);
            RevertTemporaryTouchIdentifyOneToOne();

            if (_touchDetectResult >= 0 && _deviceManager != null)
            {
                var positions = LayoutPositions[_selectedLayout];
                var pos = positions[slotIndex];
                string path = _deviceManager.GetDevicePathByIndex(_touchDetectResult);
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        await Task.Run(() =>
                        {
                            try
                            {
                                SendSetBoardPosition(path, pos, 2000);
                            }
                            catch (Exception ex)
                            {
                                CrashLogger.LogException("HID: TouchDetect SetBoardPosition path=" + path, ex);
                            }
                        });
                        await Task.Delay(400);
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException("HID: TouchDetect apply layout Task", ex);
                    }
                }
                // The cache and results are updated even when the device index resolves to no
                // path.
                ApplyCachedAssignAfterDeviceSet(pos, _touchDetectResult);
                SyncLayoutResultFromCurrentUi();
            }
        }

        /// <summary>
        /// Builds ResultLayoutRegions from the pickers in slot order; unassigned slots are skipped
        /// and a device picked twice counts only in its first slot. Layout 1 with device 3 on the
        /// left and nothing on the right gives one region (3, 0, 0, 0.5, 1) plus the vertical
        /// divider at 0.5. Sets ResultLayoutApplied even when no region results.
        /// </summary>
        private void SyncLayoutResultFromCurrentUi()
        {
            if (_selectedLayout < 0 || _deviceManager == null)
                return;
            var slots = LayoutSlots[_selectedLayout];
            var regions = new List<(int deviceIndex, float x0, float y0, float x1, float y1)>();
            var usedDevices = new HashSet<int>();
            foreach (var (picker, slotIndex) in _slotPickers)
            {
                if (picker.SelectedValue is int devIdx && devIdx >= 0 && usedDevices.Add(devIdx))
                {
                    var slot = slots[slotIndex];
                    regions.Add((devIdx, slot.X0, slot.Y0, slot.X1, slot.Y1));
                }
            }
            ResultLayoutApplied = true;
            ResultLayoutRegions = regions;
            ResultDividerLines = regions.Count == 0
                ? new List<(bool vertical, float position)>()
                : new List<(bool vertical, float position)>(LayoutDividers[_selectedLayout]);
        }

        /// <summary>
        /// Handles one slot change after syncing results. A picked device is sent the slot's
        /// position. A cleared slot resets the device named by the event's old value, else the
        /// cache, else the slot's last device; when none is known, devices are queried and the
        /// first verified interactive one at that position is reset. Each branch then updates the
        /// cache and syncs the owner.
        /// </summary>
        private async Task ApplyLayoutAndSendCommandsAsync(int? changedSlotIndex, int? previousSlotDeviceIndex = null)
        {
            if (_selectedLayout < 0 || _deviceManager == null)
                return;
            var positions = LayoutPositions[_selectedLayout];
            SyncLayoutResultFromCurrentUi();
            if (!changedSlotIndex.HasValue)
                return;

            int si = changedSlotIndex.Value;
            var entry = _slotPickers.FirstOrDefault(p => p.slotIndex == si);
            if (entry.picker == null)
                return;
            // Bumping the sequence discards any layout load still running, so its older device
            // data cannot overwrite this change.
            Interlocked.Increment(ref _layoutUiRefreshSeq);

            if (entry.picker.SelectedValue is int targetDevIdx && targetDevIdx >= 0)
            {
                string path = _deviceManager.GetDevicePathByIndex(targetDevIdx);
                // A device index without a path sends nothing and leaves the cache unchanged.
                if (path == null)
                    return;
                var pos = positions[si];
                _lastDeviceIndexPerSlot[si] = targetDevIdx;
                await Task.Run(() =>
                {
                    try
                    {
                        SendSetBoardPosition(path, pos);
                    }
                    catch (Exception ex)
                    {
                        CrashLogger.LogException("HID: ApplyLayout SetBoardPosition assign path=" + path, ex);
                    }
                });
                ApplyCachedAssignAfterDeviceSet(pos, targetDevIdx);
                SyncMainWindowHidLayoutAfterDeviceCommand(true);
                return;
            }

            // Past the assign branch only an int below zero means a cleared slot; any other value
            // ends here.
            if (entry.picker.SelectedValue is not int clearedValue || clearedValue >= 0)
                return;

            var clearBoardPos = positions[si];
            int clearDeviceIndex = -1;
            if (previousSlotDeviceIndex is int previous && previous >= 0)
            {
                clearDeviceIndex = previous;
            }
            else if (_cachedPosToDevice != null && _cachedPosToDevice.TryGetValue(clearBoardPos, out var cachedIndex))
            {
                clearDeviceIndex = cachedIndex;
            }
            else if (_lastDeviceIndexPerSlot.TryGetValue(si, out var lastIndex) && lastIndex >= 0)
            {
                clearDeviceIndex = lastIndex;
            }
            _lastDeviceIndexPerSlot.Remove(si);

            if (clearDeviceIndex >= 0)
            {
                string clearPath = _deviceManager.GetDevicePathByIndex(clearDeviceIndex);
                if (clearPath != null)
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            SendSetBoardPosition(clearPath, BoardPosition.None);
                        }
                        catch (Exception ex)
                        {
                            CrashLogger.LogException("HID: ApplyLayout clear slot path=" + clearPath, ex);
                        }
                    });
                }
                ApplyCachedUnassignAfterDeviceSet(clearBoardPos);
                SyncMainWindowHidLayoutAfterDeviceCommand(true);
                return;
            }

            // Copied to locals for the worker lambda; only the first matching device is reset.
            var hid = _deviceManager;
            var boardPosForQuery = clearBoardPos;
            await Task.Run(() =>
            {
                try
                {
                    foreach (var layout in hid.QueryConnectedLayouts())
                    {
                        if (layout.SupportsInteractive && layout.HardwareVerified && layout.Position == boardPosForQuery)
                        {
                            try
                            {
                                SendSetBoardPosition(layout.DevicePath, BoardPosition.None);
                            }
                            catch (Exception ex)
                            {
                                CrashLogger.LogException("HID: ApplyLayout clear by query path=" + layout.DevicePath, ex);
                            }
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("HID: ApplyLayout QueryConnectedLayouts clear", ex);
                }
            });
            // The cache entry is removed even when no device at that position was found.
            ApplyCachedUnassignAfterDeviceSet(boardPosForQuery);
            SyncMainWindowHidLayoutAfterDeviceCommand(true);
        }

        private static string GetDisplayVersionWithProfileSuffix()
        {
            return AppVersionDisplay.GetDisplayVersionWithProfileSuffix();
        }

        /// <summary>
        /// Folder named UserFile on the current user's desktop.
        /// </summary>
        private static string GetDefaultShareFolderPath()
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "UserFile");
        }

        /// <summary>
        /// Wiring that needs the loaded window: title, the language picker bound to the general tab
        /// and overlay, the update-service subscription when updates are enabled (removed in
        /// SoftwareSettingsDialog_Closed), localized text, icon, the version tap gesture, pen click
        /// fallback and cursor handling.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            DisableStylusPressAndHoldForTouchSliders();
            string title = Localizer.GetString("menu.whiteboard_settings");
            Title = title;
            TitleText.Text = title;
            LanguagePicker.TabControl = SettingsTabs;
            LanguagePicker.RequiredTabIndex = 0;
            LanguagePicker.ShowOptionsInGrid = true;
            LanguagePicker.FlyoutHost = SettingsFlyoutOverlayHost;
            LanguagePicker.SelectionChanged += LanguagePicker_SelectionChanged;
            SettingsFlyoutOverlayHost?.AttachToWindow(this);
            if (AppUpdateService.IsEnabled)
            {
                AppUpdateService.Changed += OnAppUpdateChanged;
            }
            RefreshLocalizedStrings();
            LoadAppIcon();
            WireAboutVersionSessionSwitchTaps();
            ClickGuard.AttachDialog(this, GetDialogPenClickFallbackButtons);
            WireSettingsCursorManagement();
            UpdateSettingsCursorFromCurrentPosition();
        }

        /// <summary>
        /// Turns off press-and-hold and flicks on the window and both sliders so touch drags on a
        /// slider are not turned into right-click or flick gestures; any failure is ignored.
        /// </summary>
        private void DisableStylusPressAndHoldForTouchSliders()
        {
            try
            {
                Stylus.SetIsPressAndHoldEnabled(this, false);
                Stylus.SetIsFlicksEnabled(this, false);
                if (EraserRadiusSlider != null)
                {
                    Stylus.SetIsPressAndHoldEnabled(EraserRadiusSlider, false);
                    Stylus.SetIsFlicksEnabled(EraserRadiusSlider, false);
                }
                if (EraserThresholdSlider != null)
                {
                    Stylus.SetIsPressAndHoldEnabled(EraserThresholdSlider, false);
                    Stylus.SetIsFlicksEnabled(EraserThresholdSlider, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Buttons handed to ClickGuard: OK and Cancel always, the update button when present, plus
        /// whatever the flyout overlay adds.
        /// </summary>
        private IReadOnlyList<Button> GetDialogPenClickFallbackButtons()
        {
            var buttons = new List<Button>(4) { DialogOkButton, DialogCancelButton };
            if (AboutUpdateButton != null)
                buttons.Add(AboutUpdateButton);
            SettingsFlyoutOverlayHost?.CollectPenFallbackButtons(buttons);
            return buttons;
        }

        private void CloseAllFlyoutPickers()
        {
            SettingsFlyoutOverlayHost?.Close();
        }

        /// <summary>
        /// Reapplies every localized string, checking each control for null, then rebuilds the
        /// language items and the update button and reformats both slider labels.
        /// </summary>
        private void RefreshLocalizedStrings()
        {
            if (GeneralTab != null)
                GeneralTab.Header = Localizer.GetString("settings.tab_general");
            if (LayoutTab != null)
                LayoutTab.Header = Localizer.GetString("settings.tab_interconnect_layout");
            if (DeviceInfoTab != null)
                DeviceInfoTab.Header = Localizer.GetString("settings.tab_device_info");
            if (RefreshDeviceButton != null)
                RefreshDeviceButton.Content = Localizer.GetString("settings.refresh_devices");
            if (WifiSettingsButton != null)
            {
                WifiSettingsButton.Content = Localizer.GetString("wifi.list.title");
                WifiSettingsButton.Visibility = HidDevice.DeviceManager.ShowClassroomWifiBleSettings ? Visibility.Visible : Visibility.Collapsed;
            }
            if (DeviceInfoHint != null)
                DeviceInfoHint.Text = Localizer.GetString("settings.device_scan_hint");
            if (AboutTab != null)
                AboutTab.Header = Localizer.GetString("settings.tab_about");
            if (EraserSectionHeader != null)
                EraserSectionHeader.Text = Localizer.GetString("settings.eraser_section");
            if (EraserRadiusLabel != null)
                EraserRadiusLabel.Text = Localizer.GetString("settings.eraser_radius");
            if (EraserThresholdLabel != null)
                EraserThresholdLabel.Text = Localizer.GetString("settings.eraser_threshold");
            if (SubBoardPointsSectionHeader != null)
                SubBoardPointsSectionHeader.Text = Localizer.GetString("settings.sub_board_points_section");
            if (SubBoardSinglePointCheckBox != null)
                SubBoardSinglePointCheckBox.Content = Localizer.GetString("settings.sub_board_single_point");
            if (SubBoardSinglePointHint != null)
                SubBoardSinglePointHint.Text = Localizer.GetString("settings.sub_board_single_point_hint");
            if (SubBoardAnnotationCheckBox != null)
                SubBoardAnnotationCheckBox.Content = Localizer.GetString("settings.sub_board_annotation");
            if (SubBoardAnnotationHint != null)
                SubBoardAnnotationHint.Text = Localizer.GetString("settings.sub_board_annotation_hint");
            if (ShareModeSectionHeader != null)
                ShareModeSectionHeader.Text = Localizer.GetString("settings.share_mode_section");
            if (ShareModeCloudRadio != null)
                ShareModeCloudRadio.Content = Localizer.GetString("settings.share_mode_internet");
            if (ShareModeLanRadio != null)
                ShareModeLanRadio.Content = Localizer.GetString("settings.share_mode_lan");
            if (RunAtStartupSectionHeader != null)
                RunAtStartupSectionHeader.Text = Localizer.GetString("settings.run_at_startup_section");
            if (RunAtStartupCheckBox != null)
                RunAtStartupCheckBox.Content = Localizer.GetString("settings.run_at_startup");
            if (LanguageSectionHeader != null)
                LanguageSectionHeader.Text = Localizer.GetString("settings.language_section");
            if (LanguageLabel != null)
                LanguageLabel.Text = Localizer.GetString("settings.language");
            RepopulateLanguagePickerItems();
            if (StorageSectionHeader != null)
                StorageSectionHeader.Text = Localizer.GetString("settings.storage_path_section");
            if (SharePathLabel != null)
                SharePathLabel.Text = Localizer.GetString("settings.share_folder_path");
            if (SharePathHint != null)
                SharePathHint.Text = Localizer.GetString("settings.share_folder_hint");
            if (ShareFolderBrowseButton != null)
                ShareFolderBrowseButton.Content = Localizer.GetString("dialog.browse");
            if (DialogCancelButton != null)
                DialogCancelButton.Content = Localizer.GetString("dialog.cancel");
            if (DialogOkButton != null)
                DialogOkButton.Content = Localizer.GetString("dialog.ok");
            if (AboutAppName != null)
                AboutAppName.Text = Localizer.GetString("settings.about_app_name");
            if (AboutVersion != null)
                AboutVersion.Text = string.Format(CultureInfo.CurrentCulture, Localizer.GetString("settings.about_version"), GetDisplayVersionWithProfileSuffix());
            if (AboutBuilt != null)
                AboutBuilt.Text = AppVersionDisplay.FormatBuildTimeLine();
            if (AboutCopyright != null)
                AboutCopyright.Text = Localizer.GetString("settings.about_copyright");
            RefreshAboutUpdateUi();
            UpdateEraserRadiusLabel(EraserRadiusSlider.Value);
            UpdateEraserThresholdLabel((int)EraserThresholdSlider.Value);
        }

        /// <summary>
        /// An unsupported pending language is reset to the initial one before the items are rebuilt
        /// and the selection is applied.
        /// </summary>
        private void RepopulateLanguagePickerItems()
        {
            if (LanguagePicker == null)
                return;
            if (Array.IndexOf(Localizer.SupportedLanguages, _pendingLanguage) < 0)
                _pendingLanguage = _initialLanguage;
            LanguagePicker.SetItems(Localizer.SupportedLanguages.Select(lang =>
                new SettingsFlyoutPickerItem(lang, Localizer.GetLanguageDisplayName(lang), true)));
            LanguagePicker.SelectedValue = _pendingLanguage;
        }

        /// <summary>
        /// Only records a supported choice; nothing is applied until OK.
        /// </summary>
        private void LanguagePicker_SelectionChanged(object? sender, SettingsFlyoutPickerSelectionChangedEventArgs e)
        {
            if (e.NewValue is not string lang)
                return;
            if (Array.IndexOf(Localizer.SupportedLanguages, lang) < 0)
                return;
            _pendingLanguage = lang;
        }

        /// <summary>
        /// Events that arrive before EraserRadiusValueText exists are ignored.
        /// </summary>
        private void EraserRadiusSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (EraserRadiusValueText == null)
                return;
            double value = EraserRadiusSlider.Value;
            ResultEraserRadius = value;
            UpdateEraserRadiusLabel(value);
        }

        /// <summary>
        /// F0 rounds to whole pixels, so 12.6 shows "13 px".
        /// </summary>
        private void UpdateEraserRadiusLabel(double v)
        {
            if (EraserRadiusValueText != null)
                EraserRadiusValueText.Text = string.Format(CultureInfo.CurrentCulture, "{0:F0} px", v);
        }

        /// <summary>
        /// The cast truncates, so 349.7 becomes 349.
        /// </summary>
        private void EraserThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (EraserThresholdValueText == null)
                return;
            int value = (int)EraserThresholdSlider.Value;
            ResultEraserThreshold = value;
            UpdateEraserThresholdLabel(value);
        }

        private void UpdateEraserThresholdLabel(int v)
        {
            if (EraserThresholdValueText != null)
                EraserThresholdValueText.Text = v.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// A null icon leaves the defaults; otherwise it is set on the About image and the window,
        /// and the image's border background is cleared.
        /// </summary>
        private void LoadAppIcon()
        {
            var icon = AppBrandIcon.TryLoadImageSource();
            if (icon == null)
                return;
            if (AppIconImage != null)
                AppIconImage.Source = icon;
            try
            {
                Icon = icon;
            }
            catch
            {
            }
            if (AppIconImage?.Parent is Border iconBorder)
                iconBorder.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Uses the WinForms folder dialog seeded with the current text; cancelling keeps the text,
        /// and an exception is logged and shown as a warning.
        /// </summary>
        private void ShareFolderBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = Localizer.GetString("settings.share_folder_path"),
                    SelectedPath = ShareFolderPathTextBox.Text.Trim(),
                };
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    ShareFolderPathTextBox.Text = dialog.SelectedPath;
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Settings: ShareFolder browse", ex);
                AppPrompt.Show(this, ex.Message, Localizer.GetString("menu.whiteboard_settings"),
                    MessageBoxButton.OK, MessageBoxImage.Warning, PromptVisualTone.Standard);
            }
        }

        /// <summary>
        /// Any mode other than Lan checks the cloud option.
        /// </summary>
        private void ApplyShareModeRadios(ShareMode mode)
        {
            if (ShareModeCloudRadio == null || ShareModeLanRadio == null)
                return;
            if (mode == ShareMode.Lan)
            {
                ShareModeLanRadio.IsChecked = true;
                return;
            }
            ShareModeCloudRadio.IsChecked = true;
        }

        private ShareMode ReadShareModeFromRadios()
        {
            return ShareModeLanRadio?.IsChecked == true ? ShareMode.Lan : ShareMode.Cloud;
        }

        /// <summary>
        /// Copies every control into the result properties, replaces an unsupported language with
        /// zh, and syncs layout results only if the layout tab was built. DialogResult true is set
        /// before Close, so the Closing handler skips its revert.
        /// </summary>
        private void DialogOkButton_Click(object sender, RoutedEventArgs e)
        {
            CloseAllFlyoutPickers();
            ResultEraserRadius = EraserRadiusSlider.Value;
            ResultEraserThreshold = (int)EraserThresholdSlider.Value;
            ResultSubBoardSinglePoint = SubBoardSinglePointCheckBox?.IsChecked == true;
            ResultSubBoardAnnotation = SubBoardAnnotationCheckBox?.IsChecked == true;
            ResultRunAtStartup = RunAtStartupCheckBox.IsChecked == true;
            ResultShareMode = ReadShareModeFromRadios();
            string language = _pendingLanguage;
            if (Array.IndexOf(Localizer.SupportedLanguages, language) < 0)
                language = "zh";
            ResultLanguage = language;
            if (_layoutTabBuilt)
                SyncLayoutResultFromCurrentUi();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// DialogResult false makes the Closing handler revert any temporary OneToOne modes.
        /// </summary>
        private void DialogCancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseAllFlyoutPickers();
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Five taps on the About version line, each within a second of the one before, ask for the
        /// meeting session: the dialog closes with SessionSwitchRequested set.
        /// </summary>
        private void WireAboutVersionSessionSwitchTaps() => AboutVersionTaps.Wire(AboutVersion, () =>
        {
            SessionSwitchRequested = true;
            Close();
        });

        /// <summary>
        /// Registered with handledEventsToo set to true so the handlers still run after controls
        /// mark the events handled. Touch input hides the cursor and real mouse input shows it
        /// again.
        /// </summary>
        private void WireSettingsCursorManagement()
        {
            if (_settingsCursorHookRegistered)
                return;
            _settingsCursorHookRegistered = true;
            AddHandler(Stylus.PreviewStylusDownEvent, new StylusDownEventHandler(Settings_PreviewStylus_HideCursorForTouch), true);
            AddHandler(Stylus.PreviewStylusMoveEvent, new StylusEventHandler(Settings_PreviewStylus_HideCursorForTouch), true);
            AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler(Settings_PostMouseMove_ShowCursor), true);
            AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(Settings_PostMouseDown_ShowCursor), true);
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application, which is why Closed resets it.
        /// </summary>
        private static void Settings_PreviewStylus_HideCursorForTouch(object sender, StylusEventArgs e)
        {
            if (e.StylusDevice?.TabletDevice?.Type != TabletDeviceType.Touch)
                return;
            Mouse.OverrideCursor = Cursors.None;
        }

        /// <summary>
        /// Mouse events promoted from stylus or touch carry a StylusDevice and are ignored, so only
        /// a real mouse brings the cursor back.
        /// </summary>
        private void Settings_PostMouseMove_ShowCursor(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null)
                return;
            UpdateSettingsCursorFromCurrentPosition();
        }

        private void Settings_PostMouseDown_ShowCursor(object sender, MouseButtonEventArgs e)
        {
            if (e.StylusDevice != null)
                return;
            UpdateSettingsCursorFromCurrentPosition();
        }

        private static void UpdateSettingsCursorFromCurrentPosition()
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Closes without setting DialogResult, so temporary modes are reverted; the caller reads
        /// UpdateRestartRequested.
        /// </summary>
        public void AcceptDownloadedUpdate()
        {
            UpdateRestartRequested = true;
            Close();
        }

        /// <summary>
        /// Unsubscribes from update changes and clears any cursor override left by touch input.
        /// </summary>
        private void SoftwareSettingsDialog_Closed(object? sender, EventArgs e)
        {
            AppUpdateService.Changed -= OnAppUpdateChanged;
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Re-posts itself to the dispatcher when raised off the UI thread, and ignores changes
        /// while the window is not loaded.
        /// </summary>
        private void OnAppUpdateChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnAppUpdateChanged));
                return;
            }
            if (!IsLoaded)
                return;
            RefreshAboutUpdateUi();
        }

        /// <summary>
        /// Turns the update phase into button text, style and enabled state. A manual check shows
        /// an enabled plain check button unless an update is available. Otherwise the held
        /// available label wins during a re-check; checking, downloading and installing disable the
        /// button; up-to-date or failed checks disable it with grey text; available and
        /// ready-to-install use the accent style.
        /// </summary>
        private void RefreshAboutUpdateUi()
        {
            if (AboutUpdateButton == null)
                return;
            if (!AppUpdateService.IsEnabled)
            {
                AboutUpdateButton.Visibility = Visibility.Collapsed;
                return;
            }

            if (_aboutManualCheck && AppUpdateService.Current.Phase != AppUpdatePhase.Available)
            {
                AboutUpdateButton.Visibility = Visibility.Visible;
                AboutUpdateButton.Content = Localizer.GetString("settings.about_update_check");
                AboutUpdateButton.Style = (Style)FindResource("DefaultButtonStyle");
                AboutUpdateButton.IsEnabled = !_updateClickBusy;
                AboutUpdateButton.Cursor = AboutUpdateButton.IsEnabled ? Cursors.Hand : Cursors.Arrow;
                AboutUpdateButton.ClearValue(Control.ForegroundProperty);
                return;
            }

            var view = AppUpdateService.Current;
            bool holdAvailable = _aboutHoldAvailableLabel
                && view.Phase is AppUpdatePhase.Checking or AppUpdatePhase.Available
                && !string.IsNullOrEmpty(view.RemoteVersion);
            // holdAvailable suppresses the checking state so the version label stays on the button
            // during the re-check started by AboutUpdateButton_Click.
            bool checking = !holdAvailable && (_aboutRefreshBusy || view.Phase == AppUpdatePhase.Checking);
            bool busy = checking || holdAvailable || view.Phase is AppUpdatePhase.Downloading or AppUpdatePhase.Installing;
            bool current = !checking && view.Phase is AppUpdatePhase.UpToDate or AppUpdatePhase.CheckFailed;
            bool accent = holdAvailable || (!checking && view.Phase is AppUpdatePhase.Available or AppUpdatePhase.ReadyToInstall);

            AboutUpdateButton.Visibility = Visibility.Visible;
            string label;
            if (holdAvailable)
            {
                label = string.Format(CultureInfo.CurrentCulture, Localizer.GetString("settings.about_update_available"), view.RemoteVersion);
            }
            else if (checking)
            {
                label = Localizer.GetString("settings.about_update_checking");
            }
            else
            {
                // Download progress is a fraction turned into a whole percent and clamped to
                // 0..100, so 0.456 shows 46.
                label = view.Phase switch
                {
                    AppUpdatePhase.Checking => Localizer.GetString("settings.about_update_checking"),
                    AppUpdatePhase.UpToDate or AppUpdatePhase.CheckFailed => Localizer.GetString("settings.about_update_current"),
                    AppUpdatePhase.Available => string.Format(CultureInfo.CurrentCulture, Localizer.GetString("settings.about_update_available"), view.RemoteVersion),
                    AppUpdatePhase.Downloading => string.Format(CultureInfo.CurrentCulture, Localizer.GetString("settings.about_update_downloading"),
                        (int)Math.Clamp(Math.Round(view.Progress * 100), 0, 100)),
                    AppUpdatePhase.ReadyToInstall => Localizer.GetString("settings.about_update_now"),
                    AppUpdatePhase.DownloadFailed => Localizer.GetString("settings.about_update_failed"),
                    AppUpdatePhase.UacCancelled => Localizer.GetString("settings.about_update_uac_cancelled"),
                    AppUpdatePhase.Installing => Localizer.GetString("settings.about_update_installing"),
                    _ => Localizer.GetString("settings.about_update_check"),
                };
            }
            AboutUpdateButton.Content = label;
            AboutUpdateButton.Style = (Style)FindResource(accent ? "AccentButtonStyle" : "DefaultButtonStyle");
            // Either busy flag, a busy phase or the current state disables the button.
            AboutUpdateButton.IsEnabled = !_updateClickBusy && !_aboutRefreshBusy && !busy && !current;
            AboutUpdateButton.Cursor = AboutUpdateButton.IsEnabled ? Cursors.Hand : Cursors.Arrow;
            if (current)
            {
                AboutUpdateButton.Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 142));
                return;
            }
            AboutUpdateButton.ClearValue(Control.ForegroundProperty);
        }

        /// <summary>
        /// Runs when the About tab is selected. Download, ready, UAC-cancelled and install phases
        /// leave the button alone; a failed download shows the retry state; any other phase offers
        /// a manual check unless an update is already available.
        /// </summary>
        private void ShowManualUpdateCheck()
        {
            if (!AppUpdateService.IsEnabled || _aboutRefreshBusy)
                return;
            var phase = AppUpdateService.Current.Phase;
            if (phase == AppUpdatePhase.DownloadFailed)
            {
                _aboutManualCheck = false;
                RefreshAboutUpdateUi();
                return;
            }
            if (phase is AppUpdatePhase.Downloading or AppUpdatePhase.ReadyToInstall or AppUpdatePhase.UacCancelled or AppUpdatePhase.Installing)
                return;
            _aboutManualCheck = phase != AppUpdatePhase.Available;
            RefreshAboutUpdateUi();
        }

        /// <summary>
        /// In manual-check mode it calls CheckNowAsync(false). Otherwise ready or UAC-cancelled
        /// confirms and launches the installer, up-to-date or failed checks do nothing, available
        /// re-checks with the label held and downloads if still available, a failed download
        /// restarts, and any other phase checks. Exceptions are swallowed; the finally clears every
        /// busy flag and redraws unless a restart is closing the window.
        /// </summary>
        private async void AboutUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (!AppUpdateService.IsEnabled || _updateClickBusy || _aboutRefreshBusy)
                return;
            _updateClickBusy = true;
            bool manualCheck = _aboutManualCheck;
            if (manualCheck)
            {
                _aboutManualCheck = false;
                _aboutRefreshBusy = true;
            }
            RefreshAboutUpdateUi();
            try
            {
                if (manualCheck)
                {
                    await AppUpdateService.CheckNowAsync(false);
                    return;
                }

                var view = AppUpdateService.Current;
                if (view.Phase is AppUpdatePhase.ReadyToInstall or AppUpdatePhase.UacCancelled)
                {
                    _aboutManualCheck = false;
                    // A declined or failed launch leaves the dialog open; success sets
                    // UpdateRestartRequested before Close, which also keeps the finally block from
                    // redrawing.
                    if (!await AppUpdateService.TryConfirmAndLaunchAsync())
                        return;
                    UpdateRestartRequested = true;
                    Close();
                    return;
                }
                if (view.Phase is AppUpdatePhase.UpToDate or AppUpdatePhase.CheckFailed)
                    return;
                if (view.Phase == AppUpdatePhase.Available)
                {
                    _aboutHoldAvailableLabel = true;
                    RefreshAboutUpdateUi();
                    await AppUpdateService.CheckNowAsync(true);
                    // The download starts only if the window is still loaded and the re-check
                    // still reports an update.
                    if (IsLoaded && AppUpdateService.Current.Phase == AppUpdatePhase.Available)
                        AppUpdateService.StartDownload();
                    return;
                }
                if (view.Phase == AppUpdatePhase.DownloadFailed)
                {
                    AppUpdateService.StartDownload();
                    return;
                }
                await AppUpdateService.CheckNowAsync(false);
            }
            catch (Exception)
            {
            }
            finally
            {
                _updateClickBusy = false;
                _aboutRefreshBusy = false;
                _aboutHoldAvailableLabel = false;
                if (IsLoaded && !UpdateRestartRequested)
                    RefreshAboutUpdateUi();
            }
        }

        /// <summary>
        /// Slot rectangles per layout as screen fractions, named by localization keys. Index i
        /// lines up with LayoutPositions[i] and LayoutDividers[i], and slot s maps to position s,
        /// so both tables must keep the same order and lengths (1, 2, 2, 4, 3, 6).
        /// </summary>
        private static readonly SlotDef[][] LayoutSlots =
        {
            new[]
            {
                new SlotDef { Name = "settings.layout_slot_fullscreen", X0 = 0f, Y0 = 0f, X1 = 1f, Y1 = 1f },
            },
            new[]
            {
                new SlotDef { Name = "settings.layout_slot_left", X0 = 0f, Y0 = 0f, X1 = 0.5f, Y1 = 1f },
                new SlotDef { Name = "settings.layout_slot_right", X0 = 0.5f, Y0 = 0f, X1 = 1f, Y1 = 1f },
            },
            new[]
            {
                new SlotDef { Name = "settings.layout_slot_top", X0 = 0f, Y0 = 0f, X1 = 1f, Y1 = 0.5f },
                new SlotDef { Name = "settings.layout_slot_bottom", X0 = 0f, Y0 = 0.5f, X1 = 1f, Y1 = 1f },
            },
            new[]
            {
                new SlotDef { Name = "settings.layout_slot_top_left", X0 = 0f, Y0 = 0f, X1 = 0.5f, Y1 = 0.5f },
                new SlotDef { Name = "settings.layout_slot_bottom_left", X0 = 0f, Y0 = 0.5f, X1 = 0.5f, Y1 = 1f },
                new SlotDef { Name = "settings.layout_slot_top_right", X0 = 0.5f, Y0 = 0f, X1 = 1f, Y1 = 0.5f },
                new SlotDef { Name = "settings.layout_slot_bottom_right", X0 = 0.5f, Y0 = 0.5f, X1 = 1f, Y1 = 1f },
            },
            new[]
            {
                new SlotDef { Name = "settings.layout_slot_top", X0 = 0f, Y0 = 0f, X1 = 1f, Y1 = 0.333f },
                new SlotDef { Name = "settings.layout_slot_middle", X0 = 0f, Y0 = 0.333f, X1 = 1f, Y1 = 0.667f },
                new SlotDef { Name = "settings.layout_slot_bottom", X0 = 0f, Y0 = 0.667f, X1 = 1f, Y1 = 1f },
            },
            new[]
            {
                new SlotDef { Name = "settings.layout_slot_six_tl", X0 = 0f, Y0 = 0f, X1 = 0.333f, Y1 = 0.5f },
                new SlotDef { Name = "settings.layout_slot_six_tc", X0 = 0.333f, Y0 = 0f, X1 = 0.667f, Y1 = 0.5f },
                new SlotDef { Name = "settings.layout_slot_six_tr", X0 = 0.667f, Y0 = 0f, X1 = 1f, Y1 = 0.5f },
                new SlotDef { Name = "settings.layout_slot_six_bl", X0 = 0f, Y0 = 0.5f, X1 = 0.333f, Y1 = 1f },
                new SlotDef { Name = "settings.layout_slot_six_bc", X0 = 0.333f, Y0 = 0.5f, X1 = 0.667f, Y1 = 1f },
                new SlotDef { Name = "settings.layout_slot_six_br", X0 = 0.667f, Y0 = 0.5f, X1 = 1f, Y1 = 1f },
            },
        };

        /// <summary>
        /// vertical true is a line at that x fraction, false a line at that y fraction; the
        /// six-slot layout has vertical lines at 0.333 and 0.667 and a horizontal one at 0.5.
        /// </summary>
        private static readonly (bool vertical, float position)[][] LayoutDividers =
        {
            Array.Empty<(bool, float)>(),
            new[] { (true, 0.5f) },
            new[] { (false, 0.5f) },
            new[] { (true, 0.5f), (false, 0.5f) },
            new[] { (false, 0.333f), (false, 0.667f) },
            new[] { (true, 0.333f), (true, 0.667f), (false, 0.5f) },
        };

        /// <summary>
        /// Board position sent to a device for each slot, in LayoutSlots order;
        /// LoadLayoutDataOnceAsync also scores these lists against the positions devices report to
        /// pick the starting layout.
        /// </summary>
        private static readonly BoardPosition[][] LayoutPositions =
        {
            new[] { BoardPosition.OneToOne },
            new[] { BoardPosition.Left, BoardPosition.Right },
            new[] { BoardPosition.Top, BoardPosition.Bottom },
            new[] { BoardPosition.TopLeft, BoardPosition.BottomLeft, BoardPosition.TopRight, BoardPosition.BottomRight },
            new[] { BoardPosition.RowTop, BoardPosition.RowMiddle, BoardPosition.RowBottom },
            new[]
            {
                BoardPosition.SixTopLeft, BoardPosition.SixTopCenter, BoardPosition.SixTopRight,
                BoardPosition.SixBottomLeft, BoardPosition.SixBottomCenter, BoardPosition.SixBottomRight,
            },
        };

        /// <summary>
        /// Thumbnail slot fills, chosen by slot index modulo the six entries.
        /// </summary>
        private static readonly Color[] SlotColors =
        {
            Color.FromRgb(45, 90, 62),
            Color.FromRgb(60, 115, 80),
            Color.FromRgb(30, 65, 44),
            Color.FromRgb(75, 138, 100),
            Color.FromRgb(22, 50, 34),
            Color.FromRgb(52, 102, 70),
        };

        /// <summary>
        /// Name is a localization key; X0, Y0, X1 and Y1 are the slot's left, top, right and bottom
        /// as fractions of the screen.
        /// </summary>
        private struct SlotDef
        {
            public string Name;
            public float X0;
            public float Y0;
            public float X1;
            public float Y1;
        }
    }
}
