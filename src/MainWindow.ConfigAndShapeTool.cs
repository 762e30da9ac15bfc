/*
 * Loads and saves the window's settings as indented JSON, and sets up the shape tool's picker
 * flyout and overlay input. LoadConfig resolves a read path and fixes the save path in
 * _configPathResolved. It then copies each setting that passes its range or parse check into a
 * field, pushes pen and eraser values into the canvas and ink adapters, and rewrites the file when
 * migration or AI-model normalisation reports a change. SaveConfig builds a fresh AppConfig from
 * the same fields and menu toggles, so a setting read on load must also be written there to
 * survive a round trip. Colors travel as #AARRGGBB strings through FormatColorHex and
 * TryParseColorHex. SetupShapeTool fills the picker grid and attaches overlay and drag handlers,
 * each guarded by a flag so repeated calls don't attach twice.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Net.Http;
using System.Text.Json;
using Windows.Data.Pdf;
using WinRT;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core.Preview;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>
        /// Forwards to the selection controller; comparing with == true turns a null _selection
        /// into false, so callers read a missing controller as "not handled".
        /// </summary>
        private bool TryDismissFingerFlyoutTransientSelectOnPenDownOutside(StylusDownEventArgs e) =>
            _selection?.TryDismissFingerFlyoutTransientSelectOnPenDownOutside(e) == true;

        private bool HandleFingerFlyoutTransientSelectStylusUp(StylusEventArgs e) =>
            _selection?.HandleFingerFlyoutTransientSelectStylusUp(e) == true;

        /// <summary>
        /// Does nothing when _selection is null.
        /// </summary>
        private void UpdateSelectionBoundsVisual() =>
            _selection?.UpdateSelectionBoundsVisual();

        private bool HasTextSelection => _selection?.HasTextSelection == true;

        private void UpdateSelectionActionMenu() =>
            _selection?.UpdateSelectionActionMenu();

        private bool HitTestResizeHandle(Point pInk) => _selection?.HitTestResizeHandle(pInk) == true;
        private bool HitTestRotateHandle(Point pInk) => _selection?.HitTestRotateHandle(pInk) == true;
        /// <summary>
        /// Static, so it reads the shared static _configPathResolved; SaveConfig does not go
        /// through here but resolves the save path itself and stores the result back into that
        /// field.
        /// </summary>
        private static string GetConfigFilePath()
        {
            // 优先使用启动时已解析的路径，保证 Load 与 Save 一致
            if (_configPathResolved != null)
                return _configPathResolved;
            // 兜底情况下使用统一的配置路径解析（可写优先）
            return AppConfigPaths.ResolveSavePath();
        }

        /// <summary>
        /// Every failure is logged and swallowed. A resolve failure or null load path returns
        /// before reading, and a read or parse failure abandons the remaining steps, so fields
        /// assigned before the exception stay applied and the rest keep their prior values.
        /// </summary>
        private void LoadConfig()
        {
            // Stays null if resolution throws, which the check below turns into an early return.
            string? path = null;
            try
            {
                // Load and save paths come from separate calls, so they need not name the same
                // file.
                path = AppConfigPaths.ResolveLoadPath();
                // 启动时确定“保存用路径”，确保后续 SaveConfig 写到同一处
                _configPathResolved = AppConfigPaths.ResolveSavePath();
            }
            catch (Exception ex) { CrashLogger.LogException("Config: resolve candidate paths", ex); }
            // Nothing to read: fields keep their current values and nothing is saved.
            if (path == null) return;
            try
            {
                // A missing or unreadable file throws here and lands in the catch below, logged
                // together with the path.
                var json = File.ReadAllText(path);
                // A file holding the JSON literal null gives null and returns quietly; malformed
                // JSON throws instead.
                var config = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(json);
                if (config == null) return;
                // The result is a flag that later decides whether to rewrite the file; the reads
                // below all use config, the same object handed to Migrate.
                var migrated = AppConfigMigration.Migrate(config);
                // Each numeric setting has its own accepted range. A value outside it, such as an
                // eraser radius of 4, leaves the field's current value in place. The radius takes
                // the settings slider's whole range (5 up).
                if (config.EraserRadius.HasValue && config.EraserRadius.Value >= 5 && config.EraserRadius.Value <= 200)
                    _eraserRadius = (float)config.EraserRadius.Value;
                // Main-screen threshold accepts 1 to 2000 and HID threshold 5 to 1000; a value
                // such as 2500 is ignored and the current threshold stays.
                if (config.MainScreenEraserThreshold.HasValue && config.MainScreenEraserThreshold.Value >= 1 && config.MainScreenEraserThreshold.Value <= 2000)
                    _mainScreenEraserSizeThreshold = config.MainScreenEraserThreshold.Value;
                if (config.EraserThreshold.HasValue && config.EraserThreshold.Value >= 5 && config.EraserThreshold.Value <= 1000)
                    _hidEraserSizeThreshold = config.EraserThreshold.Value;
                // Booleans have no range; only a missing value (null) leaves the field unchanged.
                if (config.SubBoardSinglePoint.HasValue)
                    _subBoardSinglePoint = config.SubBoardSinglePoint.Value;
                if (config.SubBoardAnnotation.HasValue)
                    _subBoardAnnotationEnabled = config.SubBoardAnnotation.Value;
                if (config.CloudBoardAnnotation.HasValue)
                    _cloudBoardAnnotationEnabled = config.CloudBoardAnnotation.Value;
                // Widths are accepted from 1.0 to 24.0 inclusive and narrowed to float.
                if (config.MainPenWidth.HasValue && config.MainPenWidth.Value >= 1.0 && config.MainPenWidth.Value <= 24.0)
                    _mainPenWidth = (float)config.MainPenWidth.Value;
                // The trimmed text must parse as #AARRGGBB; anything else, such as the 7-character
                // "#FF0000", keeps the current color.
                if (!string.IsNullOrWhiteSpace(config.MainPenColor) && TryParseColorHex(config.MainPenColor.Trim(), out var pc))
                    _mainPenColor = pc;
                if (config.AnnotationPenWidth.HasValue && config.AnnotationPenWidth.Value >= 1.0 && config.AnnotationPenWidth.Value <= 24.0)
                    _annotationPenWidth = (float)config.AnnotationPenWidth.Value;
                if (!string.IsNullOrWhiteSpace(config.AnnotationPenColor) && TryParseColorHex(config.AnnotationPenColor.Trim(), out var ac))
                    _annotationPenColor = ac;
                // Stored trimmed and lower-cased, and only if Localizer accepts it; an unsupported
                // or missing language keeps the current one.
                if (Localizer.IsSupportedLanguage(config.Language))
                    _currentLanguage = config.Language.Trim().ToLowerInvariant();
                // Normalises the AI model fields; its result joins the migration flag to decide on
                // the rewrite at the end.
                var aiMigrated = ApplyLoadedAiModel(config);
                // The file's meeting flag is kept in _startInMeetingFromFile while the live flag
                // is reset, and since SaveConfig writes _startInMeeting, every save stores false.
                _startInMeetingFromFile = config.StartInMeeting;
                _startInMeeting = false;  // 手写板恒为普通模式启动，不承接配置里的会议状态
                // Toggle states go straight onto the menu controls, only when each control exists;
                // SaveConfig reads them back from the same controls, so a missing control is saved
                // as false.
                if (config.BoardDualPenEnabled.HasValue && MenuBoardDualPenToggle != null)
                    MenuBoardDualPenToggle.IsChecked = config.BoardDualPenEnabled.Value;
                if (config.BoardFingerPenSelectionEnabled.HasValue && MenuBoardFingerPenToggle != null)
                    MenuBoardFingerPenToggle.IsChecked = config.BoardFingerPenSelectionEnabled.Value;
                if (config.BoardRotateEraserEnabled.HasValue && MenuBoardRotateEraserToggle != null)
                    MenuBoardRotateEraserToggle.IsChecked = config.BoardRotateEraserEnabled.Value;
                if (config.BoardPressureEnabled.HasValue && MenuBoardPressureToggle != null)
                    MenuBoardPressureToggle.IsChecked = config.BoardPressureEnabled.Value;
                // Unlike the other pens, a missing or out-of-range large-pen width or color does
                // not keep the old value but copies the main pen's, which is already loaded above,
                // so this must stay after the main-pen lines.
                if (config.LargePenWidth.HasValue && config.LargePenWidth.Value >= 1.0 && config.LargePenWidth.Value <= 24.0)
                    _largePenWidth = (float)config.LargePenWidth.Value;
                else
                    _largePenWidth = _mainPenWidth;
                if (!string.IsNullOrWhiteSpace(config.LargePenColor) && TryParseColorHex(config.LargePenColor.Trim(), out var lc))
                    _largePenColor = lc;
                else
                    _largePenColor = _mainPenColor;
                // Reset first, so unrecognised text means 0; "select" gives 1 and "page" gives 2,
                // matched ignoring case. SaveConfig writes 0 back as "erase".
                _penFlyoutFingerSubTool = 0;
                if (!string.IsNullOrWhiteSpace(config.PenFlyoutFingerSubTool))
                {
                    var ps = config.PenFlyoutFingerSubTool.Trim();
                    if (ps.Equals("select", StringComparison.OrdinalIgnoreCase))
                        _penFlyoutFingerSubTool = 1;
                    else if (ps.Equals("page", StringComparison.OrdinalIgnoreCase))
                        _penFlyoutFingerSubTool = 2;
                }
                // Defaults to Pen; only "highlighter" or "laser", in any case, change it.
                _inkTool = CalmeFen.Ink.BoardInkTool.Pen;
                if (!string.IsNullOrWhiteSpace(config.InkTool))
                {
                    var ts = config.InkTool.Trim();
                    if (ts.Equals("highlighter", StringComparison.OrdinalIgnoreCase))
                        _inkTool = CalmeFen.Ink.BoardInkTool.Highlighter;
                    else if (ts.Equals("laser", StringComparison.OrdinalIgnoreCase))
                        _inkTool = CalmeFen.Ink.BoardInkTool.Laser;
                }

                // Tool to return to after the laser: Highlighter if that was loaded, otherwise
                // Pen, so a saved laser resumes as Pen.
                _inkToolBeforeLaser = _inkTool == CalmeFen.Ink.BoardInkTool.Highlighter
                    ? CalmeFen.Ink.BoardInkTool.Highlighter
                    : CalmeFen.Ink.BoardInkTool.Pen;
                // Width must be 12 to 24 before snapping; a missing or out-of-range value keeps
                // the current width.
                if (config.HighlighterWidth.HasValue
                    && config.HighlighterWidth.Value >= 12
                    && config.HighlighterWidth.Value <= 24)
                    _highlighterWidth =
                        CalmeFen.Ink.InkPenDrawingAttributes.SnapHighlighterWidth((float)config.HighlighterWidth.Value);
                // The parsed color passes through WithHighlighterAlpha, and SaveConfig applies the
                // same call again before formatting.
                if (!string.IsNullOrWhiteSpace(config.HighlighterColor)
                    && TryParseColorHex(config.HighlighterColor.Trim(), out var hc))
                    _highlighterColor =
                        CalmeFen.Ink.InkPenDrawingAttributes.WithHighlighterAlpha(hc);
                // Laser color and width are reset to DefaultRed and 4 before reading, so earlier
                // state never carries over; a parsed color goes through OpaqueRgb.
                _laserColor = CalmeFen.Ink.LaserPointerLayer.DefaultRed;
                if (!string.IsNullOrWhiteSpace(config.LaserColor)
                    && TryParseColorHex(config.LaserColor.Trim(), out var lpc))
                    _laserColor = CalmeFen.Ink.InkPenDrawingAttributes.OpaqueRgb(lpc);
                _laserWidth = 4f;
                // No range check here; any present width is handed to SnapWidth.
                if (config.LaserWidth.HasValue)
                    _laserWidth = CalmeFen.Ink.LaserPointerLayer.SnapWidth((float)config.LaserWidth.Value);
                // Only a positive threshold is kept; zero, negative or missing all store null, so
                // 0 gives null and 30 gives 30.
                _largePenContactDiameterThreshold = config.LargePenContactDiameterThreshold is > 0 ? config.LargePenContactDiameterThreshold : null;
                // A blank path keeps the current share folder; a non-blank one is stored
                // untrimmed.
                if (!string.IsNullOrWhiteSpace(config.ShareFolderPath))
                    _shareFolderPath = config.ShareFolderPath;
                // Parsed even when the value is missing, so ShareModeUtil decides what an absent
                // mode becomes.
                _shareMode = CalmeFen.Share.ShareModeUtil.Parse(config.ShareMode);
                // Blank becomes null; the trimmed URL is pushed to ShareServiceConfig straight
                // away.
                _cloudShareBaseUrl = string.IsNullOrWhiteSpace(config.CloudShareBaseUrl)
                    ? null
                    : config.CloudShareBaseUrl.Trim();
                ShareServiceConfig.SetBaseUrl(_cloudShareBaseUrl);
                if (config.RunAtStartup.HasValue)
                    _runAtStartup = config.RunAtStartup.Value;
                // Background and grid are applied to the board at once, but only when the stored
                // value parses; otherwise neither the field nor the board changes.
                if (!string.IsNullOrWhiteSpace(config.BoardBackgroundColor) && TryParseColorHex(config.BoardBackgroundColor.Trim(), out var boardBg))
                {
                    _boardBackgroundColor = boardBg;
                    ApplyBoardBackgroundColor();
                }
                // Enum.TryParse here is case-sensitive and also accepts numeric strings.
                if (!string.IsNullOrWhiteSpace(config.BoardGridType) && Enum.TryParse<BoardGridType>(config.BoardGridType, out var gridType))
                {
                    _boardGridType = gridType;
                    ApplyBoardGrid();
                }
                // Only "classic" or "bloom", after trim and lower-casing, are accepted.
                if (!string.IsNullOrWhiteSpace(config.BloomStartupState))
                {
                    var noteStartup = config.BloomStartupState.Trim().ToLowerInvariant();
                    if (noteStartup == "classic" || noteStartup == "bloom")
                        _bloomStartupState = noteStartup;
                }
                if (config.ToolbarMirrored.HasValue)
                    _toolbarMirrored = config.ToolbarMirrored.Value;
                if (config.Layout2CrossProject.HasValue)
                    _layout2CrossProject = config.Layout2CrossProject.Value;
                // Runs after all fields are set so the canvas and both ink adapters get the final
                // pen and eraser values; a null adapter is skipped.
                ApplyMainPenToInkCanvas();
                _inkAdapter?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
                _inkAdapterHidPage?.SetLargeTouchEraserThreshold(_mainScreenEraserSizeThreshold);
                ApplyRotateObjectEraserSettingToInkAdapters(true);
                // The single | evaluates both flags; the file is rewritten only when one reports a
                // change.
                if (migrated | aiMigrated)
                    SaveConfig();
            }
            catch (Exception ex) { CrashLogger.LogException("Config: Load failed path=" + path, ex); }
        }

        /// <summary>从配置加载 AI 模型；返回配置是否需要改写。</summary>
        private bool ApplyLoadedAiModel(AppConfig config)
        {
            // Each known key fixes the portal name and URL in effect; the return value says
            // whether the name or URL stored in the file differ from those.
            var key = CalmeFen.AiAnswer.AiAnswerModelOptions.NormalizeKey(config.AiAnswerModel);
            // This key carries an empty name and URL, so any non-blank stored name or URL marks
            // the file as stale.
            if (key == "doubao_app")
            {
                _aiAnswerModelKey = "doubao_app";
                _aiAnswerPortalName = "";
                _aiAnswerPortalUrl = "";
                return !string.IsNullOrWhiteSpace(config.AiAnswerPortalName) ||
                       !string.IsNullOrWhiteSpace(config.AiAnswerPortalUrl);
            }

            // The URL comparison ignores case; any non-blank stored name counts as a change.
            if (key == "doubao")
            {
                _aiAnswerModelKey = "doubao";
                _aiAnswerPortalName = "";
                _aiAnswerPortalUrl = "https://www.doubao.com/";
                return !string.IsNullOrWhiteSpace(config.AiAnswerPortalName) ||
                       !string.Equals(config.AiAnswerPortalUrl, "https://www.doubao.com/",
                           StringComparison.OrdinalIgnoreCase);
            }

            if (key == "chatgpt")
            {
                _aiAnswerModelKey = "chatgpt";
                _aiAnswerPortalName = "";
                _aiAnswerPortalUrl = "https://chatgpt.com/";
                return !string.IsNullOrWhiteSpace(config.AiAnswerPortalName) ||
                       !string.Equals(config.AiAnswerPortalUrl, "https://chatgpt.com/",
                           StringComparison.OrdinalIgnoreCase);
            }

            // A key found in the custom store takes that entry's Id, Name and Url; the name is
            // compared case-sensitively and the URL ignoring case.
            if (CalmeFen.AiAnswer.AiCustomModelStore.TryGet(key, out var custom))
            {
                _aiAnswerModelKey = custom.Id;
                _aiAnswerPortalName = custom.Name;
                _aiAnswerPortalUrl = custom.Url;
                var nameChanged = !string.Equals(config.AiAnswerPortalName, custom.Name, StringComparison.Ordinal);
                var urlChanged =
                    !string.Equals(config.AiAnswerPortalUrl, custom.Url, StringComparison.OrdinalIgnoreCase);
                return nameChanged | urlChanged;
            }

            // 已删除的自定义模型 ID：回退豆包并改写配置
            _aiAnswerModelKey = "doubao";
            _aiAnswerPortalName = "";
            _aiAnswerPortalUrl = "https://www.doubao.com/";
            return true;
        }

        /// <summary>
        /// Properties not assigned here take AppConfig's defaults and replace whatever the file
        /// held.
        /// </summary>
        private void SaveConfig()
        {
            // ConfigVersion is always written as 1; a blank share folder, portal name or URL is
            // stored as null, and a grid of None is stored as null.
            var config = new AppConfig
            {
                ConfigVersion = 1,
                Language = _currentLanguage,
                RunAtStartup = _runAtStartup,
                ShareFolderPath = string.IsNullOrWhiteSpace(_shareFolderPath) ? null : _shareFolderPath,
                ShareMode = CalmeFen.Share.ShareModeUtil.ToConfigValue(_shareMode),
                CloudShareBaseUrl = _cloudShareBaseUrl,
                AiAnswerModel = _aiAnswerModelKey,
                AiAnswerPortalName = string.IsNullOrWhiteSpace(_aiAnswerPortalName) ? null : _aiAnswerPortalName,
                AiAnswerPortalUrl = string.IsNullOrWhiteSpace(_aiAnswerPortalUrl) ? null : _aiAnswerPortalUrl,
                StartInMeeting = _startInMeeting,
                MainPenWidth = _mainPenWidth,
                MainPenColor = FormatColorHex(_mainPenColor),
                AnnotationPenWidth = _annotationPenWidth,
                AnnotationPenColor = FormatColorHex(_annotationPenColor),
                BoardDualPenEnabled = MenuBoardDualPenToggle?.IsChecked == true,
                LargePenWidth = _largePenWidth,
                LargePenColor = FormatColorHex(_largePenColor),
                LargePenContactDiameterThreshold = _largePenContactDiameterThreshold,
                PenFlyoutFingerSubTool = _penFlyoutFingerSubTool switch { 1 => "select", 2 => "page", _ => "erase" },
                InkTool = _inkTool == CalmeFen.Ink.BoardInkTool.Highlighter
                    ? "highlighter"
                    : _inkTool == CalmeFen.Ink.BoardInkTool.Laser
                        ? "laser"
                        : "pen",
                HighlighterWidth = _highlighterWidth,
                HighlighterColor =
                    FormatColorHex(CalmeFen.Ink.InkPenDrawingAttributes.WithHighlighterAlpha(_highlighterColor)),
                LaserWidth = _laserWidth,
                LaserColor = FormatColorHex(_laserColor),
                BoardFingerPenSelectionEnabled = MenuBoardFingerPenToggle?.IsChecked == true,
                BoardRotateEraserEnabled = MenuBoardRotateEraserToggle?.IsChecked == true,
                BoardPressureEnabled = MenuBoardPressureToggle?.IsChecked == true,
                SubBoardSinglePoint = _subBoardSinglePoint,
                SubBoardAnnotation = _subBoardAnnotationEnabled,
                CloudBoardAnnotation = _cloudBoardAnnotationEnabled,
                EraserRadius = _eraserRadius,
                EraserThreshold = _hidEraserSizeThreshold,
                MainScreenEraserThreshold = _mainScreenEraserSizeThreshold,
                BoardBackgroundColor = FormatColorHex(_boardBackgroundColor),
                BoardGridType = _boardGridType == BoardGridType.None ? null : _boardGridType.ToString(),
                BloomStartupState = _bloomStartupState,
                ToolbarMirrored = _toolbarMirrored,
                Layout2CrossProject = _layout2CrossProject
            };
            // Serialisation and write errors are logged and swallowed, so a failed save keeps the
            // old file and the old _configPathResolved.
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(config, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
                // Resolved afresh here rather than through GetConfigFilePath; an empty result
                // skips the save without logging.
                var path = AppConfigPaths.ResolveSavePath();
                if (string.IsNullOrEmpty(path)) return;
                // Creates the parent folder on first save; a bare file name has no directory and
                // skips this step.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(path, json);
                // Recorded only after a successful write, so later GetConfigFilePath calls point
                // at the file just written.
                _configPathResolved = path;
            }
            catch (Exception ex) { CrashLogger.LogException("Config: Save", ex); }
        }

        /// <summary>
        /// Alpha comes first, so opaque red formats as #FFFF0000.
        /// </summary>
        private static string FormatColorHex(System.Windows.Media.Color c)
        {
            return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>
        /// Accepts only the 9-character #AARRGGBB form that FormatColorHex writes; "#80FF0000"
        /// gives A=128, R=255, G=0, B=0, while "#FF0000" fails the length check.
        /// </summary>
        private static bool TryParseColorHex(string s, out System.Windows.Media.Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(s) || s.Length != 9 || s[0] != '#')
                return false;
            try
            {
                // A non-hex pair such as "GG" makes Convert.ToByte throw FormatException; the
                // filter below turns that into false with color left at default.
                var a = Convert.ToByte(s.Substring(1, 2), 16);
                var r = Convert.ToByte(s.Substring(3, 2), 16);
                var g = Convert.ToByte(s.Substring(5, 2), 16);
                var b = Convert.ToByte(s.Substring(7, 2), 16);
                color = System.Windows.Media.Color.FromArgb(a, r, g, b);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
            {
                return false;
            }
        }
        // ========== Shape Tool Lifecycle ==========
        private bool IsShapePickerFlyoutOpen => IsToolbarFlyoutRootOpen(ShapePickerPopupRootBorder);

        /// <summary>
        /// Grid buttons first, then overlay input, then drag handlers; each step returns early when
        /// its control is null.
        /// </summary>
        private void SetupShapeTool()
        {
            InitializeShapePickerGrid();
            WireShapeOverlayIfNeeded();
            WireShapePickerPinDragHandlers();
        }

        /// <summary>
        /// _shapeOverlayWired makes repeated calls harmless; Preview events let the shape handlers
        /// see stylus, mouse and touch before the canvas's children do.
        /// </summary>
        private void WireShapeOverlayIfNeeded()
        {
            if (_shapeOverlayWired || SelectionOverlayCanvas == null) return;
            _shapeOverlayWired = true;
            SelectionOverlayCanvas.PreviewStylusDown += ShapeOverlay_PreviewStylusDown;
            SelectionOverlayCanvas.PreviewStylusMove += ShapeOverlay_PreviewStylusMove;
            SelectionOverlayCanvas.PreviewStylusUp += ShapeOverlay_PreviewStylusUp;
            SelectionOverlayCanvas.PreviewMouseLeftButtonDown += ShapeOverlay_PreviewMouseLeftButtonDown;
            SelectionOverlayCanvas.PreviewMouseMove += ShapeOverlay_PreviewMouseMove;
            SelectionOverlayCanvas.PreviewMouseLeftButtonUp += ShapeOverlay_PreviewMouseLeftButtonUp;
            SelectionOverlayCanvas.PreviewTouchDown += ShapeOverlay_PreviewTouchDown;
            SelectionOverlayCanvas.PreviewTouchMove += ShapeOverlay_PreviewTouchMove;
            SelectionOverlayCanvas.PreviewTouchUp += ShapeOverlay_PreviewTouchUp;
        }

        /// <summary>
        /// Clears and rebuilds the grid with one 48×48 button per ShapeKind value in declaration
        /// order, so calling it again does not duplicate buttons; FindResource throws if the style
        /// key is missing.
        /// </summary>
        private void InitializeShapePickerGrid()
        {
            if (ShapePickerGrid == null) return;
            var itemStyle = (Style)FindResource("ShapePickerItemButtonStyle");
            ShapePickerGrid.Children.Clear();
            foreach (CalmeFen.Shapes.ShapeKind kind in Enum.GetValues(typeof(CalmeFen.Shapes.ShapeKind)))
            {
                // Tag carries the kind so the click handler can read it back with a pattern match.
                var button = new Button
                {
                    Width = 48,
                    Height = 48,
                    Margin = new Thickness(2),
                    Tag = kind,
                    Style = itemStyle
                };
                // The icon takes no hits, so presses land on the button itself.
                var iconPath = new System.Windows.Shapes.Path
                {
                    Data = CalmeFen.Shapes.ShapeIconGeometry.GetIcon(kind),
                    Stretch = Stretch.Uniform,
                    Stroke = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
                    StrokeThickness = 1.4,
                    Fill = Brushes.Transparent,
                    Width = 28,
                    Height = 28,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                button.Content = iconPath;
                button.Click += ShapePickerItem_Click;
                ShapePickerGrid.Children.Add(button);
            }
        }

        /// <summary>
        /// Closes the More flyout before opening the picker.
        /// </summary>
        private void MorePopupShapeButton_Click(object sender, RoutedEventArgs e)
        {
            SetMoreFlyoutOpen(false);
            OpenShapePickerTool();
        }

        private void OpenShapePickerTool()
        {
            // Already open: nothing to do.
            if (IsShapePickerFlyoutOpen) return;
            SetShapePickerFlyoutOpen(true);
        }

        private void ShapePickerItem_Click(object sender, RoutedEventArgs e)
        {
            // Ignores any sender that is not a Button tagged with a ShapeKind.
            if (sender is not Button { Tag: CalmeFen.Shapes.ShapeKind kind }) return;
            EnterShapeToolMode(kind);
            HighlightShapePickerButton(sender as Button);
        }
        /// <summary>
        /// True only while the flyout is both pinned and actually open.
        /// </summary>
        private bool ShouldKeepShapePickerFlyoutOpen => _shapePickerFlyoutPinned && IsShapePickerFlyoutOpen;

        /// <summary>
        /// Unpinning clears pin and user-position state and moves the flyout back to its computed
        /// position. Pinning first records the current position as the user's, then sets the flag.
        /// Both paths resync the ink adapter's popup state.
        /// </summary>
        private void ShapePickerPinButton_Click(object sender, RoutedEventArgs e)
        {
            // A tap while the flyout is closed changes nothing.
            if (!IsShapePickerFlyoutOpen)
                return;

            if (_shapePickerFlyoutPinned)
            {
                ClearShapePickerPinState();
                UpdateShapePickerFlyoutPosition();
                SyncInkAdapterToolPopupState();
                return;
            }

            CaptureShapePickerFlyoutPositionAsUser();
            _shapePickerFlyoutPinned = true;
            UpdateShapePickerPinVisual();
            SyncInkAdapterToolPopupState();
        }

        /// <summary>
        /// Pinned shows the icon rotated −45° and a move cursor on the drag handle, while unpinned
        /// resets both; an existing RotateTransform is reused rather than replaced.
        /// </summary>
        private void UpdateShapePickerPinVisual()
        {
            if (ShapePickerPinIcon != null)
            {
                ShapePickerPinIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
                double pinRot = _shapePickerFlyoutPinned ? -45 : 0;
                if (ShapePickerPinIcon.RenderTransform is RotateTransform pinTt)
                    pinTt.Angle = pinRot;
                else
                    ShapePickerPinIcon.RenderTransform = new RotateTransform(pinRot);
            }

            if (ShapePickerDragHandle != null)
                ShapePickerDragHandle.Cursor = _shapePickerFlyoutPinned ? Cursors.SizeAll : Cursors.Arrow;
        }

        /// <summary>
        /// Ends any drag gesture in progress and refreshes the pin visual after clearing both
        /// flags.
        /// </summary>
        private void ClearShapePickerPinState()
        {
            _shapePickerFlyoutPinned = false;
            _shapePickerFlyoutHasUserPosition = false;
            EndShapePickerFlyoutDragGesture();
            UpdateShapePickerPinVisual();
        }

        /// <summary>
        /// Handlers are added with handledEventsToo set to true, so the drag handle still sees
        /// events that inner controls marked handled; lost touch and stylus capture events are
        /// observed as well.
        /// </summary>
        private void WireShapePickerPinDragHandlers()
        {
            if (ShapePickerDragHandle == null || _shapePickerFlyoutDragHandlersWired)
                return;
            _shapePickerFlyoutDragHandlersWired = true;
            ShapePickerDragHandle.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(ShapePickerDragHandle_PreviewMouseLeftButtonDown), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewMouseMoveEvent,
                new MouseEventHandler(ShapePickerDragHandle_PreviewMouseMove), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler(ShapePickerDragHandle_PreviewMouseLeftButtonUp), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewTouchDownEvent,
                new EventHandler<TouchEventArgs>(ShapePickerDragHandle_PreviewTouchDown), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewTouchMoveEvent,
                new EventHandler<TouchEventArgs>(ShapePickerDragHandle_PreviewTouchMove), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewTouchUpEvent,
                new EventHandler<TouchEventArgs>(ShapePickerDragHandle_PreviewTouchUp), true);
            ShapePickerDragHandle.AddHandler(UIElement.LostTouchCaptureEvent,
                new EventHandler<TouchEventArgs>(ShapePickerDragHandle_LostTouchCapture), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewStylusDownEvent,
                new StylusDownEventHandler(ShapePickerDragHandle_PreviewStylusDown), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewStylusMoveEvent,
                new StylusEventHandler(ShapePickerDragHandle_PreviewStylusMove), true);
            ShapePickerDragHandle.AddHandler(UIElement.PreviewStylusUpEvent,
                new StylusEventHandler(ShapePickerDragHandle_PreviewStylusUp), true);
            ShapePickerDragHandle.AddHandler(UIElement.LostStylusCaptureEvent,
                new StylusEventHandler(ShapePickerDragHandle_LostStylusCapture), true);
        }

        /// <summary>
        /// True when src is the pin button itself or any element inside it, such as its icon.
        /// </summary>
        private bool IsShapePickerPinButtonSource(DependencyObject? src)
        {
            if (src == null || ShapePickerPinButton == null) return false;
            return ReferenceEquals(src, ShapePickerPinButton) || ShapePickerPinButton.IsAncestorOf(src);
        }

    }
}
