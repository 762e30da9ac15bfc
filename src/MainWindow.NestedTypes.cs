/*
 * Adapts MainWindow's private state and UI to subsystems for AI snipping, desktop snipping, page
 * preview, screen recording, compass arcs and selection through small nested "chrome" classes.
 * Each chrome holds only a back-reference to the window and reads or forwards to window members on
 * every call, so subsystems always see current state without caching it. Shared static JSON
 * options and brushes sit beside them. A few plain value holders carry pen-device rectangles, live
 * wet-ink samples, courseware-open cancellation and thumbnail cache entries.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Collections.Concurrent;
using CalmeFen.AiAnswer;
using CalmeFen.Ink;
using CalmeFen.Ruler;
using CalmeFen.Snipping;
using CalmeFen.Recording;
using CalmeFen.Selection;
using CalmeFen.DesktopAnnotation;
using CalmeFen.Undo;
using CalmeFen.PageImages;
using CalmeFen.Pages;
using CalmeFen.PageTexts;
using CalmeFen.Prompt;
using System.Windows.Controls.Primitives;
using DrawingSize = System.Windows.Size;
using WinForms = System.Windows.Forms;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfSize = System.Windows.Size;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using SystemSound = System.Media.SystemSound;

namespace CalmeFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared serializer settings, created once per type: writing produces indented JSON, while
    /// reading binds property names without regard to case, so differently cased keys still map
    /// onto the same members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions JsonReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Taken from InkEraserPreviewChrome so the main window's eraser preview uses the same fill as
    /// that chrome's own color and brush.
    /// </summary>
    internal static readonly System.Windows.Media.Color MainInkEraserPreviewFillColor =
        InkEraserPreviewChrome.FillColor;

    internal static readonly System.Windows.Media.SolidColorBrush MainInkEraserPreviewFillBrush =
        InkEraserPreviewChrome.FillBrush;

    /// <summary>
    /// 浮窗「豆包AI 右屏窗口」与 AiPartnerOverlayShell / 豆包 CDP 会话一并移除：仅保留豆包独立小窗。
    /// </summary>
    private static readonly bool ShowMeetingDoubaoWindow = false;

    /// <summary>
    /// 随机上传：网格无空闲格时的落格备用点（归一化画布坐标）。
    /// </summary>
    private static readonly (double Xf, double Yf)[] UploadFallbackSlotFractions =
    [
        (0.22, 0.22),
        (0.78, 0.22),
        (0.78, 0.78),
        (0.22, 0.78),
        (0.2, 0.5),
        (0.8, 0.5),
        (0.5, 0.18),
        (0.5, 0.82),
    ];

    /// <summary>笔书写选择：选中工具栏上的浮层卡压底（浅灰）。</summary>
    private static readonly Brush PenPopupThicknessSelectedBrush =
        new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));

    /// <summary>非选中项透明（浮层卡已无固定底色）。</summary>
    private static readonly Brush PenPopupThicknessUnselectedBrush =
        new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

    /// <summary>
    /// Opaque accent brush, RGB 0x00,0x78,0xD4, built directly with new SolidColorBrush rather than
    /// through the CreateFrozen helpers used by the brushes below.
    /// </summary>
    private static readonly Brush PenPopupColorAccentBrush =
        new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));

    /// <summary>
    /// White idle icon brush, built from RGB 255,255,255 by CreateFrozenPenPopupBrush.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush PenPopupDualPenIconIdleBrush =
        CreateFrozenPenPopupBrush(255, 255, 255);

    /// <summary>
    /// Alpha 85 of 255 gives white at about one third opacity for the idle card border.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush PenPopupFingerCardIdleBorderBrush =
        CreateFrozenPenPopupArgb(85, 255, 255, 255);

    /// <summary>
    /// Alpha 179 of 255 gives a light grey of 224,224,224 at about 70% opacity for idle tab icons.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush PenPopupTabIconIdleBrush =
        CreateFrozenPenPopupArgb(179, 224, 224, 224);

    /// <summary>
    /// Dropping the reference lets the null checks and ?. calls in AiAnswerSnippingChrome treat the
    /// window as gone instead of reaching a closed window.
    /// </summary>
    private void OnAiAnswerToolWindowClosed(object sender, System.EventArgs e)
    {
        _aiAnswerToolWindow = null;
    }

    /// <summary>
    /// Gives the AI snipping flow read access to touch and model settings and lets it drive the AI
    /// answer window and any open snipping overlay, all through the window instance passed in.
    /// </summary>
    private sealed class AiAnswerSnippingChrome : IAiAnswerSnippingChrome
    {
        private readonly MainWindow _w;

        public AiAnswerSnippingChrome(MainWindow w) => _w = w;

        /// <summary>
        /// Read live on each access, so a changed touch setting is seen by the next snip without
        /// rebuilding this object.
        /// </summary>
        public bool AllowSystemTouch => _w._allowSystemTouch;

        /// <summary>
        /// Uses the meeting AI owner window when TryGetMeetingAiOwnerWindow finds one; otherwise
        /// the main window owns new dialogs.
        /// </summary>
        public System.Windows.Window Owner =>
            _w.TryGetMeetingAiOwnerWindow(out var o) ? o : _w;

        /// <summary>
        /// Returns false only when no overlay exists or it is hidden, so the caller starts a new
        /// snip. Otherwise it acts on the existing overlay and returns true to mark the request as
        /// consumed. For example, confirmBeforeCapture=false with showWindowOnTapWithoutDrag=true
        /// exits the snip and shows the AI window. confirmBeforeCapture=true cancels whatever the
        /// other flag says.
        /// </summary>
        public bool TryHandleExistingOverlay(bool confirmBeforeCapture, bool showWindowOnTapWithoutDrag)
        {
            var existing = _w._activeAiSnippingOverlay;
            if (existing == null || !existing.IsVisible)
                return false;
            // Any exception from closing the overlay is swallowed, and the method still reports
            // true.
            try
            {
                if (confirmBeforeCapture)
                    existing.CancelAndClose();
                else if (showWindowOnTapWithoutDrag)
                    existing.ExitSnipAndShowAiPartner();
                else
                    existing.CancelAndClose();
            }
            catch
            {
            }

            return true;
        }

        public bool TryToggleHideDoubaoIfVisible() => _w.TryToggleHideDoubaoAiPopupIfVisible();

        public bool IsAiWindowShownToUser
        {
            get
            {
                // Copied to a local so the null check and the IsShownToUser read use the same
                // instance.
                var w = _w._aiAnswerToolWindow;
                return w != null && w.IsShownToUser;
            }
        }

        public void HideAiWindowForDismissal() => _w._aiAnswerToolWindow?.HideForUserDismissal();

        public void EnsurePreloaded() => _w.EnsureAiAnswerToolWindowPreloaded();

        public bool IsDoubaoModel =>
            AiAnswerModelOptions.IsDoubaoAppKey(_w._aiAnswerModelKey);

        /// <summary>
        /// The null-forgiving operator assumes _aiAnswerToolWindow already exists, for example
        /// after EnsurePreloaded; a null window throws NullReferenceException here and in
        /// StartWebSnipping.
        /// </summary>
        public void StartDoubaoSnipping(bool showWindowOnTapWithoutDrag, bool confirmBeforeCapture) =>
            _w._aiAnswerToolWindow!.StartSnippingFlowForDoubaoDesktopApp(showWindowOnTapWithoutDrag, confirmBeforeCapture);

        public void StartWebSnipping(bool showWindowOnTapWithoutDrag, bool confirmBeforeCapture) =>
            _w._aiAnswerToolWindow!.StartSnippingFlow(showWindowOnTapWithoutDrag, confirmBeforeCapture);
    }

    /// <summary>
    /// Exposes desktop-mode state, the current page and the snipping HID target to the desktop
    /// snipping overlay, and forwards the return-to-board and image-insert steps to the window.
    /// </summary>
    private sealed class DesktopSnipChrome : IDesktopSnipChrome
    {
        private readonly MainWindow _w;

        public DesktopSnipChrome(MainWindow w) => _w = w;

        public bool AllowSystemTouch => _w._allowSystemTouch;
        public bool IsDesktopMode => _w._isInDesktopMode;
        public int CurrentPageIndex => _w._inkPages.CurrentIndex;

        /// <summary>
        /// The property pattern is true only when a target is set and that target reports its
        /// overlay as visible; a null target yields false.
        /// </summary>
        public bool IsAnySnippingOverlayVisible =>
            _w._activeSnippingHidTarget is { IsSnippingOverlayVisible: true };

        /// <summary>
        /// Hides or shows the floating icon window's chrome so it does not appear in the capture;
        /// with no floating window this does nothing.
        /// </summary>
        public void SetFloatingChromeHidden(bool hidden) =>
            _w._floatingIconWindow?.SetChromeHiddenForScreenCapture(hidden);

        public void SetHidTarget(ISnippingOverlayHidTarget target) =>
            _w.SetActiveSnippingHidTarget(target);

        public void ClearHidTargetIf(ISnippingOverlayHidTarget target) =>
            _w.ClearActiveSnippingHidTargetIf(target);

        public void PrepareReturnToMain(DesktopSnippingOverlayWindow snip) =>
            _w.PrepareDesktopSnipReturnToMain(snip);

        public void RestoreFromDesktopMode() => _w.RestoreFromDesktopMode();

        /// <summary>
        /// Delegates the choice of the page that receives the snip; a false return means there is
        /// no usable target page.
        /// </summary>
        public bool TryResolveTargetPage(int activePageIndex, out int targetPage) =>
            _w.TryResolveDesktopSnipTargetPageIndex(activePageIndex, out targetPage);

        /// <summary>
        /// Passes the capture's screen-pixel origin and size along with the bitmap, so the window
        /// can place the image after leaving desktop mode.
        /// </summary>
        public void FinishInsertAfterRestore(
            int targetPage,
            int screenLeft,
            int screenTop,
            int screenW,
            int screenH,
            System.Windows.Media.Imaging.BitmapSource bmpSource) =>
            _w.FinishDesktopSnipSaveAfterRestore(targetPage, screenLeft, screenTop, screenW, screenH, bmpSource);

        public void ShowCaptureFailed() => _w.ShowDesktopSnipCaptureFailedPrompt();
    }

    /// <summary>
    /// Immutable rectangle of four floats; the constructor stores the corners as given and neither
    /// orders nor clamps them.
    /// </summary>
    private readonly struct HidNormRect
    {
        public readonly float X0;
        public readonly float Y0;
        public readonly float X1;
        public readonly float Y1;

        public HidNormRect(float x0, float y0, float x1, float y1)
        {
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
        }
    }

    /// <summary>
    /// Immutable sample pairing a device index with an X,Y position and a tick value, so each value
    /// stays consistent once captured.
    /// </summary>
    private readonly struct HidWetLive
    {
        public readonly int DeviceIndex;
        public readonly double X;
        public readonly double Y;
        public readonly long Tick;

        public HidWetLive(int deviceIndex, double x, double y, long tick)
        {
            DeviceIndex = deviceIndex;
            X = x;
            Y = y;
            Tick = tick;
        }
    }

    /// <summary>
    /// Requested is volatile, so a flag set on one thread is seen by a loop polling it on another
    /// without taking a lock; Added is an ordinary counter.
    /// </summary>
    private sealed class CoursewareOpenCancel
    {
        public volatile bool Requested;
        public int Added;
    }

    /// <summary>
    /// Keeps two integer signatures next to the rendered image, so a caller can compare signatures
    /// before reusing Image; Image is null until one is stored.
    /// </summary>
    private sealed class PageThumbCache
    {
        public int ContentSig;
        public int ChromeSig;
        public System.Windows.Media.ImageSource? Image;
    }

    /// <summary>
    /// Hands the page preview flyout the window's layout elements, page counts and background
    /// color, and forwards page switching, deletion, persistence and thumbnail filling to the
    /// window.
    /// </summary>
    private sealed class PagePreviewChrome : IPagePreviewChrome
    {
        private readonly MainWindow _w;

        public PagePreviewChrome(MainWindow w) => _w = w;

        public Window Owner => _w;
        public ScrollViewer ScrollViewer => _w.PagePreviewScrollViewer;
        public Panel ThumbnailHost => _w.PageThumbnailStack;
        public FrameworkElement Panel => _w.PagePreviewPanel;
        public Border RootBorder => _w.PagePreviewRootBorder;
        public FrameworkElement RootGrid => _w.RootGrid;
        public InkCanvas MainInkCanvas => _w.MainInkCanvas;
        public InkCanvas HidBackgroundInkCanvas => _w.HidBackgroundInkCanvas;
        public FrameworkElement BottomToolbar => _w.BottomToolbarHost;
        /// <summary>
        /// Falls back to RightToolbarBorder when there is no bottom toolbar host or the host has no
        /// page toolbar border.
        /// </summary>
        public FrameworkElement PageToolbar => _w.BottomToolbarHost?.PageToolbarBorder ?? _w.RightToolbarBorder;
        /// <summary>
        /// False when no bottom toolbar host exists, so preview layout then assumes an unmirrored
        /// toolbar.
        /// </summary>
        public bool IsToolbarMirrored => _w.BottomToolbarHost != null && _w.BottomToolbarHost.IsToolbarMirrored;

        public bool IsFlyoutOpen => _w.IsPagePreviewFlyoutOpen;
        /// <summary>
        /// True exactly while _hidSaveCollect is non-null.
        /// </summary>
        public bool IsCollectingPage => _w._hidSaveCollect != null;
        public ToolbarInputHitResolver? ToolbarInputHit => _w._toolbarInputHit;
        public int PageCount => _w._inkPages.Count;
        public int CurrentIndex => _w._inkPages.CurrentIndex;
        public System.Windows.Media.Color BoardBackgroundColor => _w._boardBackgroundColor;

        public void SetFlyoutOpen(bool open) => _w.SetPagePreviewFlyoutOpen(open);
        public void RequestSwitchPage(int index) => _w.SwitchToInkPage(index);
        public void RequestDeletePage(int index) => _w.TryDeleteInkPage(index);
        public void CancelCollectPreviewAutoHide() => _w.CancelCollectPreviewAutoHide();
        public void PersistDisplayedPages() => _w.PersistAllDisplayedPagesToStore();
        public void SyncBackgroundCount() => _w._inkPages.SyncBackgroundCount();
        public void UpdatePageNavigationUi() => _w.UpdatePageNavigationUi();
        public void DismissMoreFlyout() => _w.DismissMoreFlyoutIfOpen();
        public bool PageSuppressesHidDividers(int pageIndex) => _w.PageSuppressesHidDividers(pageIndex);
        public bool IsHidRecordingFirstPage(int pageIndex) => _w.IsHidRecordingFirstPage(pageIndex);

        public void GetPageFit(double cw, double ch, out double scale, out double offsetX, out double offsetY,
            out double canvasW, out double canvasH) =>
            _w.GetPagePreviewFit(cw, ch, out scale, out offsetX, out offsetY, out canvasW, out canvasH);

        public void FillThumbnail(Border host, int pageIndex, double cw, double ch) =>
            _w.TryFillPagePreviewThumbnail(host, pageIndex, cw, ch);

        /// <summary>
        /// Copies under _hidDeviceLayoutLock so the caller gets its own list to iterate while other
        /// code changes the shared divider lines; with no lines it still returns a new empty list,
        /// never the shared one.
        /// </summary>
        public List<(bool, float)> CopyHidDividerLines()
        {
            lock (_w._hidDeviceLayoutLock)
            {
                return _w._hidDividerLines.Count > 0
                    ? new List<(bool, float)>(_w._hidDividerLines)
                    : new List<(bool, float)>();
            }
        }

        /// <summary>
        /// Uses WPF's FindResource, which throws when the key is not found instead of returning
        /// null.
        /// </summary>
        public object? FindResource(object key) => _w.FindResource(key);
    }

    /// <summary>
    /// Connects a recording session to the toolbar toggle, the indicator window, the output folder
    /// and the user prompts.
    /// </summary>
    private sealed class RecordingChrome : IRecordingSessionChrome
    {
        private readonly MainWindow _w;

        public RecordingChrome(MainWindow w) => _w = w;

        public System.Windows.Threading.Dispatcher Dispatcher => _w.Dispatcher;

        /// <summary>
        /// The output folder comes from CrashLogger's resolver applied to the configured share
        /// folder path.
        /// </summary>
        public string GetOutputDirectory() =>
            CrashLogger.ResolveShareOutputDirectory(_w._shareFolderPath);

        public void SetToolbarSelected(bool selected) =>
            _w.SetToolbarToggleSelected(_w.RecordScreenButton, selected);

        public void PrepareIndicator() => _w.EnsureRecordingIndicatorPrepared();

        /// <summary>
        /// _recordingIndicatorWindow is dereferenced directly, so PrepareIndicator has to run
        /// first; HideIndicator uses ?. and accepts a window that was never created.
        /// </summary>
        public void ShowIndicator() =>
            _w._recordingIndicatorWindow.ShowAndStartTimer(_w.GetRecordingIndicatorScreenAnchor());

        public void HideIndicator() => _w._recordingIndicatorWindow?.HideAndStopTimer();

        public void ShowFailPrompt(string message, bool missingVcRedist)
        {
            // When missingVcRedist is true the localized runtime-missing text replaces the
            // caller's message entirely, and message is not shown.
            string msg = missingVcRedist
                ? Localizer.GetString("message.record_fail_missing_vcredist")
                : message;
            _w.ShowAppPromptCooperatingWithAiAnswer(
                msg,
                Localizer.GetString("message.record_fail"),
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                CalmeFen.Prompt.PromptVisualTone.Standard);
        }

        /// <summary>
        /// The saved file path fills the placeholder in the localized completion format string, and
        /// the prompt uses the success tone.
        /// </summary>
        public void ShowSavedPrompt(string path) =>
            _w.ShowAppPromptCooperatingWithAiAnswer(
                string.Format(Localizer.GetString("message.record_complete_path"), path),
                Localizer.GetString("message.record_complete"),
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                CalmeFen.Prompt.PromptVisualTone.Success);
    }

    /// <summary>
    /// Routes compass arc drawing to the current stroke adapter. The adapter is fetched through the
    /// delegate on every call, so a later replacement of the adapter is picked up. With a null
    /// adapter, TryBeginArc returns false and the other calls do nothing.
    /// </summary>
    private sealed class CompassArcInkSink : CompassControl.ICompassArcInkSink
    {
        private readonly Func<InkCanvasStrokeAdapter?> _getAdapter;

        public CompassArcInkSink(Func<InkCanvasStrokeAdapter?> getAdapter) => _getAdapter = getAdapter;

        /// <summary>
        /// The is { } a pattern both rejects a null adapter and binds it; points are passed on as
        /// separate X and Y values.
        /// </summary>
        public bool TryBeginArc(int sourceDeviceId, int contactId, Point tipInk) =>
            _getAdapter() is { } a && a.TryBeginCompassArcSession(sourceDeviceId, contactId, tipInk.X, tipInk.Y);

        public void UpdateArc(int sourceDeviceId, int contactId, Point center, double radius, double startDeg,
            double endDeg) =>
            _getAdapter()?.UpdateCompassArcSession(sourceDeviceId, contactId, center.X, center.Y, radius, startDeg,
                endDeg);

        public void CompleteArc(int sourceDeviceId, int contactId, Point center, double radius, double startDeg,
            double endDeg) =>
            _getAdapter()?.CompleteCompassArcSession(sourceDeviceId, contactId, center.X, center.Y, radius, startDeg,
                endDeg);

        public void CancelArc(int sourceDeviceId, int contactId) =>
            _getAdapter()?.CancelCompassArcSession(sourceDeviceId, contactId);
    }

    private sealed partial class SelectionChrome : ISelectionChrome
    {
        /// <summary>
        /// Gives the selection controller the lasso, bounds, handles and menu controls, and
        /// forwards moves, scaling, undo commits, inline text editing and z-order changes to the
        /// window or its static helpers.
        /// </summary>
        private readonly MainWindow _w;
        private Button[]? _colorButtons;
        private Ellipse[]? _colorChecks;

        public SelectionChrome(MainWindow w) => _w = w;

        public Window Owner => _w;
        public InkCanvas InkCanvas => _w.MainInkCanvas;
        public SelectionOverlayCanvas Overlay => _w.SelectionOverlayCanvas;
        public Polyline LassoPolyline => _w.SelectionLassoPolyline;
        public System.Windows.Shapes.Rectangle BoundsRect => _w.SelectionBoundsRect;
        public Polyline BoundsRotatedPolyline => _w.SelectionBoundsRotatedPolyline;
        public Ellipse HandleTL => _w.SelectionHandleTL;
        public Ellipse HandleTR => _w.SelectionHandleTR;
        public Ellipse HandleBL => _w.SelectionHandleBL;
        public Ellipse HandleBR => _w.SelectionHandleBR;
        public Line RotateStem => _w.SelectionRotateStem;
        public Border HandleRotate => _w.SelectionHandleRotate;
        public Border ActionMenu => _w.SelectionActionMenu;
        public Button MenuBringToFront => _w.SelectionMenuBringToFront;
        public Button MenuColor => _w.SelectionMenuColor;
        public Button MenuFont => _w.SelectionMenuFont;
        public Button MenuCopy => _w.SelectionMenuCopy;
        public Button MenuDelete => _w.SelectionMenuDelete;
        public Border ColorPanel => _w.SelectionColorPanel;
        public FrameworkElement BottomToolbar => _w.BottomToolbarHost;
        public bool IsPenFlyoutPinned => _w._penFlyoutPinned;
        public bool IsInlinePageTextEditActive => _w.IsInlinePageTextEditActive;
        public int CurrentPageIndex => _w._inkPages.CurrentIndex;

        /// <summary>
        /// With no ink adapter the mode change is ignored.
        /// </summary>
        public void SetInkAdapterSelectToolMode(bool on)
        {
            if (_w._inkAdapter != null)
                _w._inkAdapter.SelectToolMode = on;
        }

        public void AbortWetInk() => _w._mainWetInkPlugIn?.AbortTransientWetStrokes();
        public void AbandonBloomGesture() => _w.ToolbarBloomOverlayHost?.AbandonActiveCorePointerGesture();
        public void SetPenFlyoutOpen(bool open) => _w.SetPenFlyoutOpen(open);
        public void SetSelectButtonSelected(bool selected) => _w.SetToolbarToggleSelected(_w.SelectButton, selected);
        public void SetPenButtonSelected(bool selected) => _w.SetToolbarToggleSelected(_w.PenButton, selected);

        public void ExitShapeToolMode() => _w.ExitShapeToolMode();
        public void ExitEraserToolMode() => _w.ExitEraserToolMode();
        public void ExitLaserForToolbarTool() => _w.ExitLaserForToolbarTool();
        public void CommitInlinePageTextEdit(bool accept) => _w.CommitInlinePageTextEdit(accept);
        public void AbortInlinePageTextEditUi() => _w.AbortInlinePageTextEditUi();
        public bool TryPlaceInlineEditCaretAtInkPoint(Point pInk) => _w.TryPlaceInlineEditCaretAtInkPoint(pInk);
        public void SyncSelectedPageImageVisuals() => _w.SyncSelectedPageImageVisuals();
        public void SyncSelectedPageTextVisuals() => _w.SyncSelectedPageTextVisuals();

        /// <summary>
        /// These transforms call static MainWindow helpers, so they act on the passed items
        /// directly and do not use _w.
        /// </summary>
        public void TranslatePageImages(IEnumerable<PageImageItem> items, double dx, double dy) =>
            MainWindow.TranslatePageImageItems(items, dx, dy);

        public void ScalePageImagesAt(IEnumerable<PageImageItem> items, double sx, double sy, Point anchor) =>
            MainWindow.ScalePageImageItemsAt(items, sx, sy, anchor);

        public void RotatePageImagesAt(IEnumerable<PageImageItem> items, double deltaDeg, Point pivot) =>
            MainWindow.RotatePageImageItemsAt(items, deltaDeg, pivot);

        public void TranslatePageTexts(IEnumerable<PageTextItem> items, double dx, double dy) =>
            MainWindow.TranslatePageTextItems(items, dx, dy);

        public void ScalePageTextsAt(IEnumerable<PageTextItem> items, double sx, double sy, Point anchor) =>
            MainWindow.ScalePageTextItemsAt(items, sx, sy, anchor);

        public void RotatePageTextsAt(IEnumerable<PageTextItem> items, double deltaDeg, Point pivot) =>
            MainWindow.RotatePageTextItemsAt(items, deltaDeg, pivot);

        public void FitPageTextItemToContent(PageTextItem item) => MainWindow.FitPageTextItemToContent(item);

        public List<PageImageItem> CloneCurrentPageImagesSnapshot() => _w.CloneCurrentPageImagesSnapshot();
        public List<PageTextItem> CloneCurrentPageTextsSnapshot() => _w.CloneCurrentPageTextsSnapshot();
        public List<Stroke> CloneAllStrokesSnapshot() => _w.CloneAllStrokesSnapshot();

        public void OnPageImagesUndoCommitted(IReadOnlyList<PageImageItem> before, IReadOnlyList<PageImageItem> after) =>
            _w.OnPageImagesUndoSessionCommitted(before, after);

        public void OnPageTextsUndoCommitted(IReadOnlyList<PageTextItem> before, IReadOnlyList<PageTextItem> after) =>
            _w.OnPageTextsUndoSessionCommitted(before, after);

        public void OnStrokesUndoCommitted(IReadOnlyList<Stroke> before, IReadOnlyList<Stroke> after) =>
            _w.OnEraserUndoSessionCommitted(before, after);

        public void PushUndo(IUndoStep step) => _w._undoController.Push(step);
        public void ShowPageTextFontFlyoutIfNeeded() => _w.ShowPageTextFontFlyoutIfNeeded();
        public void EditSelectedPageTextIfAny() => _w.EditSelectedPageTextIfAny();

        /// <summary>
        /// True while an inline-edit touch selection is tracked by id.
        /// </summary>
        public bool IsInlineEditTouchSelectActive => _w._inlineEditTouchSelectId.HasValue;

        /// <summary>
        /// Walks up the visual tree from source and returns true if it reaches the inline edit box,
        /// so the box itself and any descendant both count. Source must be a Visual or Visual3D, as
        /// VisualTreeHelper.GetParent requires.
        /// </summary>
        public bool IsPointerOnInlineEditBox(DependencyObject? source)
        {
            var edit = _w._inlineEditBox;
            // A null source or the lack of an active edit box means nothing can match.
            if (source == null || edit == null)
                return false;
            for (var d = source; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (ReferenceEquals(d, edit))
                    return true;
            }

            return false;
        }

        public void SetInlineEditSuppressLostFocusCommit(bool suppress) =>
            _w._inlineEditSuppressLostFocusCommit = suppress;

        public void SyncInlineEditBoxToItem() => _w.SyncInlineEditBoxToItem();
        public void GrowInlineEditBoxToContent() => _w.GrowInlineEditBoxToContent();
        public void FocusInlineEditBox() => _w.FocusInlineEditBox();

        public bool TryBeginInlineEditTouchSelect(Point pInk, int touchId) =>
            _w.TryBeginInlineEditTouchSelect(pInk, touchId);

        public bool TryUpdateInlineEditTouchSelect(Point pInk, int touchId) =>
            _w.TryUpdateInlineEditTouchSelect(pInk, touchId);

        public bool TryEndInlineEditTouchSelect(int touchId) => _w.TryEndInlineEditTouchSelect(touchId);

        /// <summary>
        /// Fills the caller's lists, which are appended to and never cleared, with the current
        /// page's images and texts that intersect the lasso geometry.
        /// </summary>
        public void CollectPageContentInLasso(Geometry lassoFill, List<PageImageItem> images, List<PageTextItem> texts)
        {
            var pi = _w._inkPages.CurrentIndex;
            // Ensures the page's store slot exists before indexing it; EnsurePageTextStoreSlot
            // does the same for texts.
            _w.EnsurePageImageStoreSlot(pi);
            foreach (var img in _w._pageImageStore[pi])
            {
                if (img.IntersectsLasso(lassoFill))
                    images.Add(img);
            }

            _w.EnsurePageTextStoreSlot(pi);
            foreach (var txt in _w._pageTextStore[pi])
            {
                if (txt.IntersectsLasso(lassoFill))
                    texts.Add(txt);
            }
        }

        public PageTextItem? PickTopmostPageText(Point pInk) => _w.HitTestTopmostPageTextAt(pInk);
        public PageImageItem? PickTopmostPageImage(Point pInk) => _w.HitTestTopmostPageImageAt(pInk);
        public void SyncPageImageVisual(PageImageItem item) => _w.SyncPageImageVisual(item);
        public void SyncPageTextVisual(PageTextItem item) => _w.SyncPageTextVisual(item);

        public void ApplyPageTextItemsAbsoluteUniformScale(
            IReadOnlyList<PageTextItem> items,
            IReadOnlyList<PageTextItem> startSnapshot,
            double scale,
            Point anchor) =>
            _w.ApplyPageTextItemsAbsoluteUniformScale(items, startSnapshot, scale, anchor);

        public void ShrinkSelectedPageTextsWidthToLongestLine() => _w.ShrinkSelectedPageTextsWidthToLongestLine();

        /// <summary>
        /// Persists before queuing the thumbnail refresh, so a refresh that reads the store sees
        /// the current page.
        /// </summary>
        public void PersistMainPageToStore()
        {
            _w.PersistMainPageToStore();
            _w.QueueDisplayedThumbnailRefresh();
        }

        public bool DemoteForegroundPageImagesBelowInk() => _w.DemoteForegroundPageImagesBelowInk();
        public void BringPageImagesToFront(IReadOnlyList<PageImageItem> items) => _w.BringPageImagesToFront(items);
        public void BringPageTextsToFront(IReadOnlyList<PageTextItem> items) => _w.BringPageTextsToFront(items);

        public IReadOnlyList<PageImageItem> DuplicatePageImages(IReadOnlyList<PageImageItem> items, double offset) =>
            _w.DuplicatePageImages(items, offset);

        public IReadOnlyList<PageTextItem> DuplicatePageTexts(IReadOnlyList<PageTextItem> items, double offset) =>
            _w.DuplicatePageTexts(items, offset);

        public void RemovePageImages(IEnumerable<PageImageItem> items) => _w.RemovePageImages(items);
        public void RemovePageTexts(IEnumerable<PageTextItem> items) => _w.RemovePageTexts(items);

        public void ResizePageTextFromOrientedCorner(
            PageTextItem item,
            SelectionResizeCorner dragCorner,
            Point fixedCornerWorld,
            Point dragWorld,
            double startW,
            double startH,
            double startFontSize,
            double minScale,
            double maxScale) =>
            _w.ResizePageTextFromOrientedCorner(
                item, dragCorner, fixedCornerWorld, dragWorld, startW, startH, startFontSize, minScale, maxScale);

        /// <summary>
        /// Stops at the first text not at minimum size; an empty sequence returns true.
        /// </summary>
        public bool ArePageTextsAtMinSize(IEnumerable<PageTextItem> items)
        {
            foreach (var t in items)
            {
                if (!IsPageTextAtMinSize(t))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// sxNow and syNow are passed by ref, so the static helper can adjust the caller's current
        /// scale factors in place against the previous ones.
        /// </summary>
        public void ClampPageTextUniformShrink(
            IEnumerable<PageTextItem> items,
            ref double sxNow,
            ref double syNow,
            double lastSx,
            double lastSy) =>
            MainWindow.ClampPageTextUniformShrink(items, ref sxNow, ref syNow, lastSx, lastSy);

    }
}
