/*
 * Holds the main board window's shared state and wires it up at construction. The constructor
 * builds the layout and tool flows and loads the settings file. It then applies the loaded values
 * to logging, startup registration, language and the floating icon window, and starts the HID
 * hot-plug host with callbacks for touch frames, device-list changes, shortcut keys and eraser
 * hulls. Choices that depend on startup mode are deferred to Loaded handlers. The rest covers the
 * board colour and tiled grid brush, the "more" flyout, toolbar enablement driven by the verified
 * device count, the meeting AI shortcut toggle and two settings dialogs.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Ink;
using System.Windows.Input;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Windows.Threading;
using System.Text.Json;
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Windows.Interop;
using System.Threading.Tasks;
using UserControl = System.Windows.Controls.UserControl;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using CalmeFen.AiAnswer;
using CalmeFen.BoardInBoard;
using CalmeFen.DesktopAnnotation;
using CalmeFen.Ink;
using CalmeFen.PageImages;
using CalmeFen.PageTexts;
using CalmeFen.Pages;
using CalmeFen.Ruler;
using CalmeFen.Shapes;
using CalmeFen.Undo;

namespace CalmeFen
{
    public partial class MainWindow : Window
    {
        private readonly BoardInBoard.BoardInBoardSession _boardInBoardSession = new();
        /// <summary>
        /// Region per HID device index, with a second map keyed by device path whose keys compare
        /// case-insensitively.
        /// </summary>
        private readonly Dictionary<int, HidNormRect> _hidDeviceRegions = new();
        private readonly Dictionary<string, HidNormRect> _hidNormRectByDevicePath = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<(bool IsVertical, float Coord)> _hidDividerLines = new();
        private readonly object _hidDeviceLayoutLock = new();
        /// <summary>
        /// Pairs of physical size values per split device index, mirrored by device path like the
        /// region maps above.
        /// </summary>
        private readonly Dictionary<int, (int Phys, int Pw)> _hidSplitPhysicalSizes = new();
        private readonly Dictionary<string, (int Phys, int Pw)> _hidPhysicalSizeByDevicePath = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, string> _hidProductNameByDeviceIndex = new();
        private readonly object _hidSplitLock = new();
        /// <summary>
        /// Contact ids currently down, and the subset treated as eraser contacts.
        /// </summary>
        private readonly HashSet<int> _hidContacts = new();
        private readonly HashSet<int> _hidEraserContacts = new();
        private readonly Dictionary<int, Stroke> _hidStrokeByContact = new();
        /// <summary>
        /// The concurrent maps, unlike the plain collections around them, can be read and written
        /// from more than one thread without an outer lock.
        /// </summary>
        private readonly ConcurrentDictionary<int, HidWetLive> _hidWetLive = new();
        private readonly ConcurrentDictionary<int, byte> _hidUiExclusiveContacts = new();
        private readonly ConcurrentDictionary<int, byte> _hidIgnoredMeetingContacts = new();
        private readonly FingerPageSwipe _meetingFingerPageSwipe = new();
        private readonly Dictionary<int, Point> _hidEraserLastSampleByContact = new();
        private readonly Dictionary<int, (int DeviceIndex, long LastTick)> _hidContactActivity = new();
        private readonly Dictionary<int, HidHullRectangleFit.Track> _hidHullRectTrack = new();
        /// <summary>
        /// -1 is the start value for both device indexes; 1 is the neutral starting zoom scale for
        /// stroke width.
        /// </summary>
        private int _hidZoomDeviceIndex = -1;
        private double _hidLastStrokeWidthZoomScale = 1;
        private int _hidZoomDeviceIndexToRestore = -1;

        private readonly List<Button> _aiMenuPickButtons = new();

        private float _mainPenWidth = 4f;
        private Color _mainPenColor = Colors.White;
        private float _highlighterWidth = 16f;
        /// <summary>
        /// Alpha 80 of 255 makes highlighter strokes about 31% opaque, so ink underneath stays
        /// visible.
        /// </summary>
        private Color _highlighterColor = Color.FromArgb(80, 253, 216, 53);
        private Color _laserColor = LaserPointerLayer.DefaultRed;
        private float _laserWidth = 4f;
        /// <summary>
        /// Default board colour. The colour picker's cancel path restores the colour held before
        /// the dialog opened.
        /// </summary>
        private Color _boardBackgroundColor = Color.FromRgb(27, 58, 45);
        private float _largePenWidth = 4f;
        private Color _largePenColor = Colors.White;
        private float _annotationPenWidth = 4f;
        private Color _annotationPenColor = Color.FromRgb(229, 57, 53);
        /// <summary>
        /// Eraser radius and size thresholds start at these defaults. The main-screen threshold can
        /// later be replaced from the dual-pen dialog and pushed to every window and adapter that
        /// uses it.
        /// </summary>
        private float _eraserRadius = 52f;
        private int _hidEraserSizeThreshold = 200;
        private int _mainScreenEraserSizeThreshold = 20;
        private string _currentLanguage = "zh";
        private string _bloomStartupState = "classic";
        /// <summary>
        /// "doubao" is also the key ShowAiCustomModelsDialog falls back to when the selected model
        /// no longer exists.
        /// </summary>
        private string _aiAnswerModelKey = "doubao";
        private string _aiAnswerPortalName = "";
        private string _aiAnswerPortalUrl = "https://www.doubao.com/";
        private string _shareFolderPath = "";
        private readonly UndoController _undoController = new();
        private readonly ToolbarInputHitResolver _toolbarInputHit = new();
        /// <summary>
        /// One inner list per page; it starts with a single empty list so page 0 exists before
        /// anything is added.
        /// </summary>
        private readonly List<List<PageImageItem>> _pageImageStore = new() { new List<PageImageItem>() };
        /// <summary>
        /// On-screen elements keyed by the Guid of the item they show.
        /// </summary>
        private readonly Dictionary<Guid, Image> _pageImageVisuals = new();
        private readonly InkPageStore _inkPages = new();
        private readonly List<PageThumbCache> _pageThumbCache = new();
        private readonly List<Border> _pageThumbHosts = new();
        private string _inlineEditStartText = "";
        /// <summary>
        /// Text items per page, seeded with one empty page like the image store.
        /// </summary>
        private readonly List<List<PageTextItem>> _pageTextStore = new() { new List<PageTextItem>() };
        private readonly Dictionary<Guid, FrameworkElement> _pageTextVisuals = new();
        private readonly RulerConstraintService _rulerConstraintService = new();
        /// <summary>
        /// Placed ruler-type tools, one map per tool kind, each keyed by Guid.
        /// </summary>
        private readonly Dictionary<Guid, StraightRulerControl> _rulerControls = new();
        private readonly Dictionary<Guid, CompassControl> _compassControls = new();
        private readonly Dictionary<Guid, SetSquareControl> _setSquareControls = new();
        private readonly Dictionary<Guid, ProtractorControl> _protractorControls = new();
        private ShapeKind _selectedShapeKind = ShapeKind.Rectangle;

        // Start, settings and exit (shell).
        /// <summary>The settings file chosen at load; saves go to the same file.</summary>
        private static string? _configPathResolved;
        /// <summary>
        /// Readonly and assigned only in the constructor, from the startup argument.
        /// </summary>
        private readonly bool _startWithDesktopMode;
        private bool _runAtStartup;
        private bool _startInMeeting;
        /// <summary>The meeting flag as the settings file had it; the board itself always starts as a board.</summary>
        private bool _startInMeetingFromFile;
        private string? _cloudShareBaseUrl;
        /// <summary>Contact diameter above which a touch counts as the large pen; null leaves it off.</summary>
        private double? _largePenContactDiameterThreshold;
        private Share.ShareMode _shareMode = Share.ShareMode.Cloud;
        private bool _cloudBoardAnnotationEnabled;
        /// <summary>System touch is taken only while a verified device is connected (UpdateVerifiedDependentUI).</summary>
        private bool _allowSystemTouch;
        /// <summary>Set while a courseware import runs; the HID writing page is then brought forward afterwards.</summary>
        private bool _coursewareImportActive;
        private FloatingIconWindow? _floatingIconWindow;
        private TrayIcon? _trayIcon;
        /// <summary>Set once the window is closing for good; repeated exit requests return early.</summary>
        private bool _isExiting;

        /// <summary>
        /// Order matters here. The Setup calls run before LoadConfig, and logging, startup
        /// registration and Localizer run after it, because they read _shareFolderPath,
        /// _runAtStartup and _currentLanguage from the loaded settings.
        /// </summary>
        public MainWindow(bool startWithDesktopMode = false)
        {
            _startWithDesktopMode = startWithDesktopMode;
            InitializeComponent();
            BuildLayout();
            SetupToolbarInputHitResolver();
            SetupCanvasDrop();

            // Every window resize re-places the toolbar flyouts so they stay anchored to their
            // buttons.
            SizeChanged += (_, _) =>
            {
                UpdateToolbarFlyoutPositions();
            };

            SetupMoreFlyout();
            SetupMagnifierFlow();
            SetupRecordingSession();
            SetupShareFlow();
            SetupImageUploadSession();
            SetupDesktopSnipSession();
            SetupAiAnswerSnippingFlow();
            SetupShapeTool();
            SetupInkPages();
            SetupMainInkCanvas();
            SetupHidBackgroundInkAdapter();
            SetupRulerTool();
            LoadConfig();
            CrashLogger.SetLogDirectory(_shareFolderPath);
            PagePreviewScrollDebug.SetLogDirectory(_shareFolderPath);
            CrashLogger.PrepareRuntimeContextForErrorLog(_shareFolderPath, _startWithDesktopMode);
            CalmeFen.WindowsStartupRegistration.Apply(_runAtStartup);
            Localizer.Load(_currentLanguage);
            // Set only after Localizer.Load so the title uses the configured language.
            Title = Localizer.GetString("app.name");
            TrySetWindowIcon();
            TryShowTrayIcon();
            Closed += MainWindow_Closed;
            Activated += OnMainWindowActivated;
            Deactivated += OnMainWindowDeactivated;
            StateChanged += MainWindow_StateChanged_SyncDesktopMode;
            // 在主线程创建热插拔宿主
            _hidInterconnectHost = new HidBoardInk.MainWindowHidInterconnectHost(
                Dispatcher,
                () => _isBoardLocked,
                TryHandleHidTouchFrameOnBackground,
                ProcessHidTouchFrame,
                OnHidDeviceListChanged,
                OnHidShortcutKeyReceived,
                OnHidEraserHullReceived);
            // Rescans for devices every 5000 ms, i.e. every 5 seconds.
            _hidInterconnectHost.StartScanning(intervalMs: 5000);
            Loaded += MainWindow_Loaded_HidLayout;
            _floatingIconWindow = new FloatingIconWindow();
            _floatingIconWindow.RestoreRequested += RestoreFromDesktopMode;
            _floatingIconWindow.ScreenSnipRequested += OnFloatingScreenSnipRequested;
            _floatingIconWindow.AiAnswerRequested += OnFloatingAiAnswerRequested;
            _floatingIconWindow.HidCanvasSizeChanged += FloatingIconWindow_HidCanvasSizeChanged;
            // Annotation pen changes made in the floating window are copied back into the fields
            // and written to the settings file at once.
            _floatingIconWindow.AnnotationPenOptionsChanged += (width, color) =>
            {
                _annotationPenWidth = width;
                _annotationPenColor = color;
                SaveConfig();
            };
            // These pushes come after LoadConfig, so the floating window starts with the loaded
            // values rather than the field defaults.
            _floatingIconWindow.SetInitialPenOptions(_annotationPenWidth, _annotationPenColor);
            _floatingIconWindow.SetAnnotationEraserRadius(_eraserRadius);
            _floatingIconWindow.SetAnnotationMainScreenEraserThreshold(_mainScreenEraserSizeThreshold);
            // 第二次及以后启动经 AiAnswer 快捷键打开助手时复用已创建的 WebView2，明显更快。
            Loaded += MainWindow_Loaded_PreloadAiAnswer;
            // When both flags are set, meeting mode wins and the desktop-mode Loaded handler is
            // never attached.
            if (_startWithDesktopMode && !_startInMeeting)
            {
                Loaded += MainWindow_Loaded_EnterDesktopAfterStartupArg;
            }

            if (_startInMeeting)
            {
                // 冷启进会议：后续 AiAnswer 预热会 Show() 主窗口；关闭 activation 提升并把 stub 挪到屏幕外，避免预热阶段主窗口短暂上浮到最前。
                ShowActivated = false;
                ParkClassroomOffScreenForMeeting();
                Loaded += MainWindow_Loaded_EnterMeetingIfConfigured;
            }
            // The remaining UI setup runs after the language is loaded and the config applied, so
            // labels and enablement start from final values.
            SetupSelectionController();
            SetupPagePreviewCoordinator();
            RefreshUiLanguage();
            UpdatePageNavigationUi();
            InitializeBottomToolbar();
            SetupMenuMouseOnlyHovers();
            WireEraserSlideThumbForDigitizer();
            WirePenPopupPinDragHandlers();
            WirePagePreviewScrollForDigitizer();
            SetupTimerFlyoutCoordinator();
            // Runs once here so button enablement and system-touch acceptance match the verified
            // device count at startup.
            UpdateVerifiedDependentUI();
            ApplyBoardBackgroundColor();
            // The bloom state compares case-insensitively. The chrome is prepared before layout,
            // and MainWindow_Loaded_ApplyBloomStartupState finishes the work once loaded.
            if (string.Equals(_bloomStartupState, "bloom", StringComparison.OrdinalIgnoreCase))
            {
                BottomToolbarHost.PrepareStartupBloomChrome();
            }
            Loaded += MainWindow_Loaded_ApplyBloomStartupState;
            // The session-restore offer is attached only for a plain board start, neither meeting
            // nor desktop mode.
            if (!_startInMeeting && !_startWithDesktopMode)
            {
                Loaded += MainWindow_Loaded_OfferClassroomSessionRestore;
            }

            // The last AddHandler argument is handledEventsToo. The Recover and Release handlers
            // pass true, so they still run when an earlier handler has marked the event handled;
            // the dismiss and close handlers pass false.
            AddHandler(Stylus.PreviewStylusDownEvent, new StylusDownEventHandler(MainWindow_PreviewStylusDown_DismissToolPopupsOnInkSurface), false);
            AddHandler(Stylus.PreviewStylusDownEvent, new StylusDownEventHandler(MainWindow_PreviewStylusDown_RecoverInkIfAiWebOverlayStuck), true);
            AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(MainWindow_PreviewTouchDown_DismissToolPopupsOnInkSurface), false);
            AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(MainWindow_PreviewTouchDown_RecoverInkIfAiWebOverlayStuck), true);
            AddHandler(UIElement.PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(MainWindow_PreviewTouchDown_CloseToolPopupsOutsideToolbarTriggers), false);
            AddHandler(UIElement.PreviewTouchUpEvent, new EventHandler<TouchEventArgs>(MainWindow_PreviewTouchUp_ReleaseSnipMenuInkSuppress), true);
            AddHandler(UIElement.PreviewStylusUpEvent, new StylusEventHandler(MainWindow_PreviewStylusUp_ReleaseSnipMenuInkSuppress), true);
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(MainWindow_PreviewMouseLeftButtonDown_DismissToolPopupsOnInkSurface), false);
            AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(MainWindow_PreviewMouseLeftButtonDown_CloseToolPopupsOutsideToolbarTriggers), false);
        }

        /// <summary>
        /// The same shortcut toggles through three states. With a meeting chrome dialog open it
        /// does nothing. A visible snipping overlay is cancelled, a visible explain pair is
        /// dismissed, and only when neither is showing does a new snipping flow start.
        /// </summary>
        internal void TryExecuteMeetingAiShortcut()
        {
            if (_meetingChromeDialogOpen) return;

            // The field is copied to a local, so the null and visibility checks and the close call
            // all act on the same overlay.
            var overlay = _activeAiSnippingOverlay;
            if (overlay != null && overlay.IsVisible)
            {
                try
                {
                    // Any exception from closing is swallowed; the method still returns without
                    // starting a new flow.
                    overlay.CancelAndClose();
                }
                catch
                {
                    // ignored
                }
                return;
            }

            if (IsMeetingExplainVisible())
            {
                DismissMeetingExplainPair();
                return;
            }

            StartMeetingExplainSnippingFlow();
        }

        // ---- 白板底色选色 ----

        private void MenuBoardBgColorBorder_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled and the menu closed first, so the picker opens with no menu popup
            // behind it.
            e.Handled = true;
            CloseMenuPopup();
            ShowBgColorPickerWindow();
        }

        private void ShowBgColorPickerWindow()
        {
            // The current colour and grid are captured because the preview callbacks overwrite the
            // fields live while the dialog is open.
            var originalBoardColor = _boardBackgroundColor;
            var originalGridType = _boardGridType;
            var dlg = new BgColorPickerDialog(_boardBackgroundColor, _boardGridType)
            {
                Owner = this
            };
            dlg.PreviewColorChanged = previewColor =>
            {
                _boardBackgroundColor = previewColor;
                ApplyBoardBackgroundColor();
            };
            dlg.PreviewGridChanged = previewGrid =>
            {
                _boardGridType = previewGrid;
                ApplyBoardGrid();
            };

            // Stylus capture is released before the modal dialog, so the dialog can receive pen
            // input.
            CalmeFen.Ink.InkCanvasStrokeAdapter.ReleaseStylusCapture();
            if (ShowModalDialogCooperatingWithAiAnswer(dlg) == true)
            {
                if (dlg.SelectedColor.HasValue)
                {
                    // A missing grid selection on confirm falls back to BoardGridType.None.
                    // ApplyBoardBackgroundColor also redraws the grid, so one call covers both.
                    _boardBackgroundColor = dlg.SelectedColor.Value;
                    _boardGridType = dlg.SelectedGridType ?? BoardGridType.None;
                    ApplyBoardBackgroundColor();
                    SaveConfig();
                    return;
                }
            }

            // 取消 → 恢复打开前的底色与网格
            if (dlg.DialogResult != true)
            {
                // Restores the colour and grid held before the dialog opened.
                _boardBackgroundColor = originalBoardColor;
                _boardGridType = originalGridType;
                ApplyBoardBackgroundColor();
            }
        }

        private void MenuBoardBgColor_Click(object sender, RoutedEventArgs e)
        {
            // 点击颜色圆点：不关闭面板，让用户继续点击颜色块
        }

        /// <summary>
        /// Pushes the board colour to every surface that shows it: window background, menu colour
        /// dot, toolbar glow and bloom overlay, grid, page thumbnails and the board-in-board panel.
        /// </summary>
        private void ApplyBoardBackgroundColor()
        {
            Background = new SolidColorBrush(_boardBackgroundColor);
            if (MenuBoardBgColorDot != null)
            {
                MenuBoardBgColorDot.Background = new SolidColorBrush(_boardBackgroundColor);
            }
            UpdateToolbarGlowEffect(_boardBackgroundColor);
            ToolbarBloomOverlayHost.UpdateForBoardBackground(_boardBackgroundColor);
            // The grid has to be redrawn here because its line colour depends on how light the
            // background is.
            ApplyBoardGrid();
            RefreshPageThumbnails();
            _boardInBoardPanel?.ApplyBoardBackground(_boardBackgroundColor);
        }

        internal void ApplyBoardGrid()
        {
            if (BoardGridCanvas == null) return;
            var bg = _boardBackgroundColor;
            // Grid tone: darker backgrounds get a near-white wash,
            // lighter ones get a soft black line.
            int lum = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000;
            bool isLight = lum > 128;
            Color lineColor = isLight
                ? Color.FromArgb(80, 0, 0, 0)
                : Color.FromArgb(64, 255, 255, 255);

            // No grid clears the canvas brush and passes null to the board-in-board panel, so both
            // go blank.
            if (_boardGridType == BoardGridType.None)
            {
                BoardGridCanvas.Background = null;
                _boardInBoardPanel?.ApplyBoardGrid(null);
                return;
            }

            // One tile is 40 × 40 device-independent units; the pattern repeats every 40 units in
            // both directions.
            const double c = 40;
            var drawing = new DrawingGroup();
            using (var dc = drawing.Open())
            {
                // 全透明打底让 40×40 瓦片内的留白处保持非 null，否则 DrawingBrush 会丢整瓦
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, c, c));

                var pen = new Pen(new SolidColorBrush(lineColor), 0.5);
                pen.Freeze();

                switch (_boardGridType)
                {
                    case BoardGridType.Ruled:
                        // Lines sit at 39.5, inside the tile edge, so the 0.5-wide pen is not
                        // clipped. Tiling then gives one line every 40 units.
                        dc.DrawLine(pen, new Point(0, c - 0.5), new Point(c, c - 0.5));
                        break;

                    case BoardGridType.Grid:
                        dc.DrawLine(pen, new Point(0, c - 0.5), new Point(c, c - 0.5));
                        dc.DrawLine(pen, new Point(c - 0.5, 0), new Point(c - 0.5, c));
                        break;

                    case BoardGridType.Dot:
                        double dotR = isLight ? 1.2 : 1.4;
                        var dotBrush = new SolidColorBrush(lineColor);
                        dotBrush.Freeze();
                        // One dot per tile, centred at the tile's lower-right corner (39.5, 39.5),
                        // slightly larger on dark backgrounds.
                        dc.DrawEllipse(dotBrush, null, new Point(c - 0.5, c - 0.5), dotR, dotR);
                        break;

                    case BoardGridType.Diagonal:
                        // Corner-to-corner lines in both directions join across tiles into a
                        // continuous diagonal lattice.
                        dc.DrawLine(pen, new Point(0, c), new Point(c, 0));
                        dc.DrawLine(pen, new Point(0, 0), new Point(c, c));
                        break;
                }
            }
            // The frozen drawing can be shared, and the same brush instance is handed to the
            // board-in-board panel below.
            drawing.Freeze();

            BoardGridCanvas.Background = new DrawingBrush
            {
                Drawing = drawing,
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, c, c),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            _boardInBoardPanel?.ApplyBoardGrid(BoardGridCanvas.Background);
        }

        private void MenuBoardDualPenThreshold_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            CloseMenuPopup();

            // Takes the current large-pen threshold, main-screen eraser threshold, effective pen
            // width, pen colour and board colour. Cancelling leaves every setting untouched.
            var dlg = new DualPenThresholdDialog(
                _largePenContactDiameterThreshold,
                _mainScreenEraserSizeThreshold,
                GetEffectiveMainPenWidthForCanvas(),
                _mainPenColor,
                _boardBackgroundColor)
            { Owner = this };
            if (ShowModalDialogCooperatingWithAiAnswer(dlg) != true)
            {
                return;
            }

            // A positive result enables the large pen. Null, zero or a negative result turns it
            // off by storing null.
            _largePenContactDiameterThreshold = dlg.ResultThreshold is > 0 ? dlg.ResultThreshold : null;
            // The eraser threshold changes only when the dialog returns a value; otherwise the old
            // one is kept.
            if (dlg.ResultMainScreenEraserThreshold is int mainEraser)
            {
                _mainScreenEraserSizeThreshold = mainEraser;
            }

            // The threshold is pushed to every consumer even if unchanged. The null-conditional
            // calls skip windows and adapters that do not exist yet.
            _floatingIconWindow?.SetAnnotationMainScreenEraserThreshold(_mainScreenEraserSizeThreshold);
            _meetingWindow?.SetMainScreenEraserThreshold(_mainScreenEraserSizeThreshold);
            _inkAdapter?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
            _inkAdapterHidPage?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
            SaveConfig();
            RefreshWetInkPenStyleSnapshot();
        }

        /// <summary>
        /// Async void because it is an event handler; the menu closes before the settings flow is
        /// awaited.
        /// </summary>
        private async void MenuPopupSoftwareSettings_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            CloseMenuPopup();
            await OpenSoftwareSettingsAsync();
        }

        private bool IsMoreFlyoutOpen => IsToolbarFlyoutRootOpen(MorePopupRootBorder);

        private void SetupMoreFlyout()
        {
            if (MorePopupWrapPanel != null)
            {
                // 强制固定 4 列宽：让“上下顺序”在各个区域之间保持一致。
                if (this.TryFindResource("ToolbarMoreButtonWidth") is double innerBtnW && innerBtnW > 0)
                {
                    MorePopupWrapPanel.Width = innerBtnW * 4;
                }
            }
            SetupCurtainReveal();
        }

        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle. If the more, shape-picker or ruler-picker flyout is open, the
            // click closes all three and opens nothing.
            if (IsMoreFlyoutOpen || IsShapePickerFlyoutOpen || IsRulerPickerFlyoutOpen)
            {
                SetMoreFlyoutOpen(false);
                CloseAllShapeFlyouts(false);
                CloseAllRulerFlyouts(false);
                return;
            }

            // 同一时刻只保留一个浮层：先关菜单 / 笔 / 橡皮等，再开「更多」
            CloseMenuPopup();
            SetPenFlyoutOpen(false);
            SetEraserFlyoutOpen(false);
            SetPagePreviewFlyoutOpen(false);
            SetShapePickerFlyoutOpen(false);
            SetRulerPickerFlyoutOpen(false);
            SetMoreFlyoutOpen(true);
        }

        private void MorePopupExperimentButton_Click(object sender, RoutedEventArgs e)
        {
            SetMoreFlyoutOpen(false);
            OpenExperimentChooser();
        }

        /// <summary>
        /// Returns early when already in the requested state, so positioning and the popup-state
        /// sync run only on a real change.
        /// </summary>
        private void SetMoreFlyoutOpen(bool open)
        {
            if (MorePopupRootBorder == null) return;
            if (open == IsMoreFlyoutOpen) return;

            if (open)
            {
                ApplyToolbarFlyoutRootOpenState(MorePopupRootBorder, true);
                // Positioned once now and again at Loaded priority, after the pending layout pass
                // has given the flyout its final size.
                UpdateMoreFlyoutPosition();
                MoreFlyout_OpenedOrClosed(null, EventArgs.Empty);
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateMoreFlyoutPosition));
            }
            else
            {
                ApplyToolbarFlyoutRootOpenState(MorePopupRootBorder, false);
                MoreFlyout_OpenedOrClosed(null, EventArgs.Empty);
            }
        }

        private void DismissMoreFlyoutIfOpen()
        {
            if (IsMoreFlyoutOpen)
                SetMoreFlyoutOpen(false);
        }

        private void UpdateMoreFlyoutPosition()
        {
            // Does nothing while closed or before the named elements exist. Layout or positioning
            // exceptions are swallowed, leaving the flyout where it was.
            if (MoreButton == null || MorePopupRootBorder == null || PenFlyoutOverlay == null || !IsMoreFlyoutOpen) return;
            try
            {
                MorePopupRootBorder.UpdateLayout();
                Button anchorButton = MoreButton;
                var anchor = ResolveFlyoutAnchorElement(anchorButton);
                PositionToolbarFlyoutAboveAnchor(MorePopupRootBorder, anchorButton, anchor);
            }
            catch
            {
                // ignored
            }
        }

        private void MorePopupRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 尺寸确定后再切内层圆角，避免 Clip 早于子项布局
            if (MorePopupInnerClipBorder != null)
            {
                // Corner radius 6 for the inner clip.
                Share.ShareDialogChrome.ApplyRoundedClip(MorePopupInnerClipBorder, 6);
            }
            UpdateMoreFlyoutPosition();
        }

        private void MoreFlyout_OpenedOrClosed(object sender, EventArgs e)
        {
            // Tells the ink adapter that a tool popup opened or closed, so ink handling can
            // follow.
            SyncInkAdapterToolPopupState();
        }

        /// <summary>
        /// A verified device exists only when a manager is present with a count above zero; with no
        /// host, everything below stays disabled.
        /// </summary>
        private void UpdateVerifiedDependentUI()
        {
            bool hasVerified = DeviceManager != null && DeviceManager.VerifiedDeviceCount > 0;
            if (_inkAdapter != null)
                _inkAdapter.AcceptSystemTouch = hasVerified;
            // Losing verification aborts any wet strokes in progress and closes every flyout that
            // the now-disabled buttons open.
            if (!hasVerified)
                _mainWetInkPlugIn?.AbortTransientWetStrokes();
            _allowSystemTouch = hasVerified;

            if (ShareButton != null)
                ShareButton.IsEnabled = hasVerified;
            if (AiAnswerButton != null)
                AiAnswerButton.IsEnabled = hasVerified;
            if (TransferImageButton != null)
                TransferImageButton.IsEnabled = hasVerified;
            if (MoreButton != null)
                MoreButton.IsEnabled = hasVerified;
            if (ToolbarNewSessionButton != null)
                ToolbarNewSessionButton.IsEnabled = hasVerified;
            if (!hasVerified)
            {
                SetMoreFlyoutOpen(false);
                CloseAllShapeFlyouts(false);
                CloseAllRulerFlyouts(false);
            }

            ToolbarBloomOverlayHost?.RefreshPetalPresentation();
            // The same flag is mirrored to the floating, board-in-board and meeting windows when
            // they exist.
            _floatingIconWindow?.SyncVerifiedTouchCapability(hasVerified);
            _boardInBoardPanel?.SyncVerifiedTouchCapability(hasVerified);
            _meetingWindow?.SyncVerifiedTouchCapability(hasVerified);
        }

        /// <summary>
        /// Null until the HID host is created in the constructor.
        /// </summary>
        internal HidDevice.DeviceManager? DeviceManager => _hidInterconnectHost?.Manager;

        private void ShowAiCustomModelsDialog()
        {
            var dlg = new AiCustomModelsWindow(_aiAnswerModelKey) { Owner = this };
            // The dialog result is not checked; the selection is re-validated below whatever way
            // the dialog closed.
            dlg.ShowDialog();

            // The "before" values are read after the dialog closes. Changes are therefore measured
            // against the state before the fallback and before RememberSelectedAiPortal run, not
            // before the dialog.
            string beforeKey = _aiAnswerModelKey;
            string beforeUrl = _aiAnswerPortalUrl;
            string beforeName = _aiAnswerPortalName;
            // If the selected key is neither built-in nor found in the custom store, for example
            // because it was deleted in the dialog, the selection falls back to "doubao".
            if (!AiAnswerModelOptions.IsBuiltInKey(_aiAnswerModelKey)
                && !AiCustomModelStore.TryGet(_aiAnswerModelKey, out _))
            {
                _aiAnswerModelKey = "doubao";
            }

            RememberSelectedAiPortal();
            SaveConfig();
            bool keyChanged = !string.Equals(beforeKey, _aiAnswerModelKey, StringComparison.OrdinalIgnoreCase);
            // URL changes compare case-insensitively and name changes case-sensitively. Either one
            // reapplies the portal only when the open tool window is showing that same key.
            bool urlChanged = !string.Equals(beforeUrl, _aiAnswerPortalUrl, StringComparison.OrdinalIgnoreCase)
                              || !string.Equals(beforeName, _aiAnswerPortalName, StringComparison.Ordinal);
            bool portalOpen = _aiAnswerToolWindow != null
                              && string.Equals(_aiAnswerToolWindow.PortalKey, _aiAnswerModelKey, StringComparison.OrdinalIgnoreCase);
            if (keyChanged || (urlChanged && portalOpen))
            {
                ApplySelectedAiPortalToWindow();
            }

            // The model menu is rebuilt on every close so it lists any models added or removed in
            // the dialog.
            RebuildAiModelMenu();
        }
    }
}
