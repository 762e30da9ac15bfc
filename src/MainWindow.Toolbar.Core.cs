/*
 * Wires and runs the bottom toolbar of the main window: startup hooks up its buttons, bloom
 * (petal) mode, mirroring, click guards and pointer arbitration, and the rest of the file keeps
 * the selection visuals, the glow and the flyouts in step with that state. Pen and eraser flyouts
 * are not popups; their root borders are mounted onto the PenFlyoutOverlay canvas, and "open"
 * means "mounted there". Opening a flyout mounts it, positions it above its anchor, runs its
 * Opened handler and repositions it once more after layout. SyncInkAdapterToolPopupState turns the
 * set of open flyouts into the ink adapter's popup flag and the overlay's hit-testing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CalmeFen.BoardInBoard;
using CalmeFen.Ink;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>Blur of the toolbar and flyout glow, and the padding that glow takes around a flyout.</summary>
    private const double PopupGlowPaddingDip = 12;
    /// <summary>Tag of a selected toolbar toggle; ClickGuard, ToolbarMouseOnlyHover and the bloom overlay read the same value.</summary>
    private const string ToolbarToggleSelectedTag = "ToolbarSelected";

    /// <summary>
    /// Flipped by ToolbarMirrorSwitch_Click, pushed into BottomToolbarHost.ApplyMirrorLayout and
    /// persisted through SaveConfig.
    /// </summary>
    private bool _toolbarMirrored;
    /// <summary>
    /// Set only while bloom is expanded and its chrome is hidden for a screen capture; while set,
    /// ending board-in-board mode does not show the bloom toggles again.
    /// </summary>
    private bool _bloomChromeHiddenForSnip;
    /// <summary>
    /// Records that SetBloomTogglesHiddenForBoardInBoard hid the toggles, so the unhide path only
    /// undoes its own hiding.
    /// </summary>
    private bool _bloomTogglesHiddenForBoardInBoard;

    // Pen flyout: pin, the position the user dragged it to, and the button it opens from when not PenButton.
    private bool _penFlyoutPinned;
    /// <summary>
    /// True once a drag position has been captured; it is used only while the pen flyout is also
    /// pinned.
    /// </summary>
    private bool _penFlyoutHasUserPosition;
    /// <summary>
    /// Overlay-canvas coordinates of the dragged pen flyout, clamped into the overlay when applied.
    /// </summary>
    private double _penFlyoutUserLeft;
    private double _penFlyoutUserTop;
    /// <summary>
    /// When set, the pen flyout is anchored to this button instead of PenButton; closing the flyout
    /// resets it to null.
    /// </summary>
    private Button? _penFlyoutAnchorOverride;
    /// <summary>Left column of the pen flyout: 0 and 1 are the dual-pen slots, 2 the finger tool.</summary>
    private int _penFlyoutLeftPick;
    /// <summary>
    /// Eraser counterpart of the pen anchor override, also cleared when the eraser flyout closes.
    /// </summary>
    private Button? _eraserFlyoutAnchorOverride;
    /// <summary>
    /// A pinned shape or ruler picker is left out of the popup-open flag sent to the ink adapter,
    /// but it still keeps the overlay hit-testable.
    /// </summary>
    private bool _shapePickerFlyoutPinned;
    private bool _rulerPickerFlyoutPinned;

    /// <summary>
    /// Runs once at startup and ends by syncing the popup state, so the overlay's hit-testing
    /// matches the flyouts that start closed.
    /// </summary>
    private void InitializeBottomToolbar()
    {
        // Passes the page-preview height updater, a test for stylus ids the ink adapter tracks as
        // erasers, and the capture-release cleanup used when a stylus goes down on the toolbar.
        BottomToolbarHost.InitializeInput(
            this,
            UpdatePagePreviewPanelMaxHeight,
            stylusId => _inkAdapter?.IsTrackingEraserStylus(stylusId) == true,
            ReleaseCaptureForToolbarStylusDownCleanup);
        BottomToolbarHost.InitializeBloom(
            ToolbarBloomOverlayHost,
            BloomOverlayHost,
            new BloomToolbarToggleChrome(
                BloomToolbarToggleHost,
                BloomToolbarShadowChrome,
                BloomModeButton,
                BloomChevronPrimary,
                isRightSide: false),
            new BloomToolbarToggleChrome(
                BloomToolbarToggleHostRight,
                BloomToolbarShadowChromeRight,
                BloomModeButtonRight,
                BloomChevronPrimaryRight,
                isRightSide: true),
            UpdatePagePreviewPanelMaxHeight);
        // A click on the bloom core first tries to close the pen or eraser flyout.
        ToolbarBloomOverlayHost.TryDismissPenOrEraserFlyoutOnCoreClick =
            TryDismissPenOrEraserFlyoutOnBloomCoreClick;
        ToolbarMouseOnlyHover.WireToolbarHost(BloomToolbarToggleHost);
        ToolbarMouseOnlyHover.WireToolbarHost(BloomToolbarToggleHostRight);
        ToolbarMouseOnlyHover.WireToolbarHost(BottomToolbarHost.MirrorToolbarToggleHostLeft);
        ToolbarMouseOnlyHover.WireToolbarHost(BottomToolbarHost.MirrorToolbarToggleHostRight);
        // Stores "bloom" or "classic" for the next start, and rescales and repositions an open
        // eraser flyout so it follows the new layout.
        BottomToolbarHost.BloomModeChanged += expanded =>
        {
            _bloomStartupState = expanded ? "bloom" : "classic";
            SaveConfig();
            if (IsEraserFlyoutOpen)
            {
                ApplyEraserClearPopupVisualScale();
                UpdateEraserFlyoutPosition();
            }
        };
        BottomToolbarControl.WireButton(MenuButton, MenuButton_Click);
        BottomToolbarControl.WireButton(DesktopButton, DesktopButton_Click);
        BottomToolbarControl.WireButton(ShareButton, ShareButton_Click);
        BottomToolbarControl.WireButton(TransferImageButton, TransferImageButton_Click);
        BottomToolbarControl.WireButton(MoreButton, MoreButton_Click);
        BottomToolbarControl.WireButton(SelectButton, SelectButton_Click);
        BottomToolbarControl.WireButton(PenButton, PenButton_Click);
        BottomToolbarControl.WireButton(EraserButton, EraserButton_Click);
        BottomToolbarControl.WireButton(UndoButton, UndoButton_Click);
        BottomToolbarControl.WireButton(RedoButton, RedoButton_Click);
        BottomToolbarControl.WireButton(AiAnswerButton, AiAnswerButton_Click);
        BottomToolbarControl.WireButton(ToolbarNewSessionButton, ToolbarNewSessionButton_Click);
        BottomToolbarControl.WireButton(PrevPageButton, PrevPageButton_Click);
        BottomToolbarControl.WireButton(PageNumberButton, PageNumberButton_Click);
        BottomToolbarControl.WireButton(NextPageButton, NextPageButton_Click);
        BottomToolbarControl.WireButton(ToolbarMirrorSwitchLeft, ToolbarMirrorSwitch_Click);
        BottomToolbarControl.WireButton(ToolbarMirrorSwitchRight, ToolbarMirrorSwitch_Click);
        // The stored mirror flag is applied before the glow is computed, so the glow lands on the
        // borders of the current layout.
        BottomToolbarHost.ApplyMirrorLayout(_toolbarMirrored);
        ApplyPagePreviewScrollBarSide();
        UpdateToolbarGlowEffect(_boardBackgroundColor);

        // Ink input is allowed only at points the toolbar hit resolver does not claim.
        ClickGuard.InstallFor(this, pt => _toolbarInputHit.AllowsInkInput(pt));
        ClickGuard.AttachFallbackFor(
            this,
            () =>
            {
                // The fallback target list is rebuilt on each call, so buttons that appear later
                // are included.
                var extra = new List<Button>(BottomToolbarControl.EnumerateToolbarTouchTargets(
                    BottomToolbarHost,
                    ToolbarBloomOverlayHost,
                    BloomModeButton,
                    BloomModeButtonRight));

                // Board-in-board buttons are added only while that panel is visible.
                var bib = _boardInBoardPanel;
                if (bib?.IsVisible == true)
                {
                    foreach (var btn in _boardInBoardPanel.GetToolbarButtons())
                        extra.Add(btn);
                }

                // 分享/上传二维码卡片 × 按钮
                if (ShareQrCard?.Visibility == System.Windows.Visibility.Visible &&
                    ShareQrCard.CloseButtonControl != null)
                {
                    extra.Add(ShareQrCard.CloseButtonControl);
                }
                if (UploadQrCard?.Visibility == System.Windows.Visibility.Visible &&
                    UploadQrCard.CloseButtonControl != null)
                {
                    extra.Add(UploadQrCard.CloseButtonControl);
                }

                // Share and upload QR close buttons are included only while their cards are
                // visible and have a close button.
                return extra;
            },
            contactId => ToolbarBloomOverlayHost.ShouldSuppressToolbarFallbackClickForContact(contactId)
                || Toolbar.Pointer.ToolbarPointerArbiter.ShouldSuppressWindowFallbackForContact(contactId),
            contactId =>
            {
                ToolbarBloomOverlayHost.ClearStaleCorePointerTrackingForContact(contactId);
                Toolbar.Pointer.ToolbarPointerArbiter.OnForeignToolbarContactBegan(contactId);
            });
        ToolbarMouseOnlyHover.WireToolbarHost(BloomOverlayHost);
        if (MenuPopupRootBorder != null)
            ToolbarMouseOnlyHover.WireToolbarHost(MenuPopupRootBorder);
        if (MorePopupRootBorder != null)
            ToolbarMouseOnlyHover.WireToolbarHost(MorePopupRootBorder);
        if (ShapePickerPopupRootBorder != null)
            ToolbarMouseOnlyHover.WireToolbarHost(ShapePickerPopupRootBorder);
        if (TimerPopupRootBorder != null)
            ToolbarMouseOnlyHover.WireToolbarHost(TimerPopupRootBorder);

        // ClickGuard can switch off petal pointer interaction through this callback.
        ClickGuard.SetBloomSuppressCallback(this,
            suppressed => ToolbarBloomOverlayHost.SetPetalPointerInteractionSuppressed(suppressed));
        // Bloom notifications from ink drawing are suppressed while the select, eraser or shape
        // tool is active.
        Toolbar.Pointer.ToolbarPointerArbiter.SetShouldSuppressInkDrawBloomNotify(this,
            () => IsSelectToolActive || _eraserToolActive || _shapeToolActive);
        // Core pointer dispatch is suppressed only for select and shape; the eraser tool is left
        // out here.
        Toolbar.Pointer.ToolbarPointerArbiter.ShouldSuppressBloomCorePointerDispatch =
            () => IsSelectToolActive || _shapeToolActive;
        Toolbar.Pointer.ToolbarPointerArbiter.Wire(
            this,
            _toolbarInputHit,
            ToolbarBloomOverlayHost,
            BloomOverlayHost);
        SyncInkAdapterToolPopupState();
    }

    /// <summary>
    /// Releases stylus capture, then mouse capture, but only when the captured element lies inside
    /// the ink canvas host; an InvalidOperationException from that check is ignored.
    /// </summary>
    private void ReleaseCaptureForToolbarStylusDownCleanup()
    {
        InkCanvasStrokeAdapter.ReleaseStylusCapture();
        try
        {
            if (Mouse.Captured is UIElement c && MainInkCanvasHost != null
                && MainInkCanvasHost.IsAncestorOf(c))
                c.ReleaseMouseCapture();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// A pinned pen flyout survives a core click, while an open eraser flyout always closes;
    /// returns true if either one was closed.
    /// </summary>
    private bool TryDismissPenOrEraserFlyoutOnBloomCoreClick()
    {
        var dismissed = false;
        if (IsPenFlyoutOpen && !_penFlyoutPinned)
        {
            SetPenFlyoutOpen(false);
            dismissed = true;
        }
        if (IsEraserFlyoutOpen)
        {
            SetEraserFlyoutOpen(false);
            dismissed = true;
        }

        return dismissed;
    }

    /// <summary>
    /// Uses the theme resource when it exists, otherwise a fixed green brush; any lookup exception
    /// also falls back to that brush.
    /// </summary>
    private Brush GetToolbarSelectedBrush()
    {
        try
        {
            if (TryFindResource("ToolbarButtonSelectedBrush") is Brush brush)
                return brush;
        }
        catch (Exception)
        {
            // ignored
        }

        return new SolidColorBrush(Color.FromRgb(0x7A, 0xB8, 0x8A));
    }

    /// <summary>
    /// A null button is ignored.
    /// </summary>
    private void SetToolbarToggleSelected(Button button, bool selected)
    {
        if (button == null)
            return;

        // Selecting any toggle other than More closes the More flyout first.
        if (selected && !ReferenceEquals(button, MoreButton))
            DismissMoreFlyoutIfOpen();

        // The tag is the shared marker other components read; clearing it to null marks the toggle
        // unselected.
        button.Tag = selected ? ToolbarToggleSelectedTag : null;
        button.Background = selected
            ? (Brush)FindResource("ToolbarButtonSelectedBrush")
            : Brushes.Transparent;
        // The bloom core is refreshed so its petals show the new selection.
        BottomToolbarHost?.RefreshBloomCorePresentation();
    }

    /// <summary>
    /// Picks a glow colour that contrasts with the board background and applies it to every toolbar
    /// and flyout border that exists.
    /// </summary>
    private void UpdateToolbarGlowEffect(Color bg)
    {
        // Weighted luminance (0.299 R, 0.587 G, 0.114 B), range 0 to 255. White (255,255,255)
        // gives 255, so the branch below picks a black glow at 0.28.
        int luminance = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000;
        Color glowColor;
        double opacity;
        if (luminance > 128)
        {
            glowColor = Color.FromRgb(0, 0, 0);
            opacity = 0.28;
        }
        else
        {
            // Dark backgrounds get a light tint: (30,30,30) gives luminance 30 and channels
            // 30*0.4+153 = 165, drawn at 0.5. The largest result is 255*0.4+153 = 255, so the byte
            // cast cannot overflow.
            byte r = (byte)(bg.R * 0.4 + 153);
            byte g = (byte)(bg.G * 0.4 + 153);
            byte b = (byte)(bg.B * 0.4 + 153);
            glowColor = Color.FromRgb(r, g, b);
            opacity = 0.5;
        }

        Border[] targets =
        {
            BloomToolbarBorder,
            BloomToolbarBorderRight,
            BottomToolbarHost.MirrorToolbarToggleHostLeft,
            BottomToolbarHost.MirrorToolbarToggleHostRight,
            LeftToolbarBorder,
            CenterToolbarBorder,
            RightToolbarBorder,
            SelectionActionMenu,
            SelectionColorPanel,
            MenuPopupRootBorder,
            PagePreviewRootBorder,
            PenPopupRootBorder,
            EraserClearPopupRootBorder,
            MorePopupRootBorder,
            ShapePickerPopupRootBorder
        };
        // Borders that are not present are skipped, and each border gets its own effect instance.
        foreach (Border? b in targets)
        {
            if (b == null)
                continue;
            var shader = new DropShadowEffect
            {
                BlurRadius = PopupGlowPaddingDip,
                ShadowDepth = 5,
                Direction = 270,
                Color = glowColor,
                Opacity = opacity
            };
            // The bloom toggle hosts, mirror toggle hosts and the three toolbar sections get the
            // shadow on their inner plate, not on the host border.
            if (ReferenceEquals(b, BloomToolbarBorder) || ReferenceEquals(b, BloomToolbarBorderRight)
                || ReferenceEquals(b, BottomToolbarHost.MirrorToolbarToggleHostLeft)
                || ReferenceEquals(b, BottomToolbarHost.MirrorToolbarToggleHostRight)
                || ReferenceEquals(b, LeftToolbarBorder)
                || ReferenceEquals(b, CenterToolbarBorder)
                || ReferenceEquals(b, RightToolbarBorder))
            {
                ApplyBottomToolbarShadowEffect(b, shader);
            }
            else
            {
                b.Effect = shader;
            }
        }
    }

    /// <summary>
    /// Acts only when the host's child is a Grid whose first child is a Border; any other shape of
    /// tree is left without a shadow.
    /// </summary>
    private static void ApplyBottomToolbarShadowEffect(Border hostBorder, DropShadowEffect effect)
    {
        if (hostBorder.Child is not Grid grid || grid.Children.Count == 0 || grid.Children[0] is not Border plate)
            return;
        plate.Effect = effect;
    }

    // ========== Toolbar ==========
    private void DesktopButton_Click(object sender, RoutedEventArgs e) => EnterDesktopModeIfRequested();

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        ExitShapeToolMode();
        // Shape mode is exited before marquee selection is entered, so the two tools are not
        // active together.
        EnterMarqueeSelectToolMode(true);
    }

    private void ToolbarMirrorSwitch_Click(object sender, RoutedEventArgs e)
    {
        // Flyouts are closed before the layout flips, then the new side is applied, saved and
        // re-glowed.
        CloseAllToolbarFlyouts(true);

        _toolbarMirrored = !_toolbarMirrored;
        BottomToolbarHost.ApplyMirrorLayout(_toolbarMirrored);

        ApplyPagePreviewScrollBarSide();
        SaveConfig();
        UpdateToolbarGlowEffect(_boardBackgroundColor);
        // An open pen flyout is repositioned against the mirrored layout.
        if (IsPenFlyoutOpen)
            UpdatePenFlyoutPosition();
    }

    private void MainWindow_Loaded_ApplyBloomStartupState(object sender, RoutedEventArgs e)
    {
        // One-shot Loaded handler: it unsubscribes itself so it runs only on the first load.
        Loaded -= MainWindow_Loaded_ApplyBloomStartupState;

        // The stored state is compared case-insensitively; any value other than "bloom" keeps the
        // classic toolbar.
        if (!string.Equals(_bloomStartupState, "bloom", StringComparison.OrdinalIgnoreCase))
            return;

        // The stored state is already "bloom"; BloomModeChanged writes the same value back.
        BottomToolbarHost.TryEnterBloomMode();
    }

    /// <summary>与初始化时 BOB 跳过延迟 Loaded 槽首帧隐藏逻辑对齐；板内会话期间保持花瓣触发钮不可见，结束后再恢复。</summary>
    private void SetBloomTogglesHiddenForBoardInBoard(bool hidden)
    {
        try
        {
            // Hiding always records the flag, even if the toggle hosts are already hidden.
            if (hidden)
            {
                _bloomTogglesHiddenForBoardInBoard = true;
                if (BloomToolbarToggleHost != null)
                    BloomToolbarToggleHost.Visibility = System.Windows.Visibility.Hidden;
                if (BloomToolbarToggleHostRight != null)
                    BloomToolbarToggleHostRight.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                // Unhiding does nothing unless this method did the hiding.
                if (!_bloomTogglesHiddenForBoardInBoard) return;
                _bloomTogglesHiddenForBoardInBoard = false;
                // During a screen capture the toggles stay hidden; the capture's unhide path shows
                // them again once board-in-board has ended.
                if (_bloomChromeHiddenForSnip) return;
                if (BloomToolbarToggleHost != null)
                    BloomToolbarToggleHost.Visibility = System.Windows.Visibility.Visible;
                if (BloomToolbarToggleHostRight != null)
                    BloomToolbarToggleHostRight.Visibility = System.Windows.Visibility.Visible;
            }
        }
        catch (Exception) { }
    }

    /// <summary>红外截图：暂时隐藏花瓣核心/环/触发钮，避免入截图；单次切换不影响 _bloomMode。</summary>
    internal void SetBloomChromeHiddenForScreenCapture(bool hidden)
    {
        try
        {
            if (hidden)
            {
                // A second hide, or a hide while bloom is collapsed, does nothing, so the classic
                // toolbar is never touched here.
                if (_bloomChromeHiddenForSnip || BottomToolbarHost?.IsBloomExpanded != true) return;
                _bloomChromeHiddenForSnip = true;
                ToolbarBloomOverlayHost.SuspendForScreenCapture();
                BloomOverlayHost.Visibility = System.Windows.Visibility.Hidden;
                BloomToolbarToggleHost.Visibility = System.Windows.Visibility.Hidden;
                BloomToolbarToggleHostRight.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                // The flag is cleared before the bloom check, so if bloom collapsed during the
                // capture the chrome is left as it is.
                if (!_bloomChromeHiddenForSnip) return;
                _bloomChromeHiddenForSnip = false;
                if (BottomToolbarHost?.IsBloomExpanded != true) return;
                BloomOverlayHost.Visibility = System.Windows.Visibility.Visible;
                if (!_bloomTogglesHiddenForBoardInBoard) // 板内绘制：切换钮保持隐藏，仅尊重"截图结束"
                {
                    BloomToolbarToggleHost.Visibility = System.Windows.Visibility.Visible;
                    BloomToolbarToggleHostRight.Visibility = System.Windows.Visibility.Visible;
                }
                // The overlay resumes only after its hosts are visible again.
                ToolbarBloomOverlayHost.ResumeAfterScreenCapture();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// These aliases are read through BottomToolbarHost on every access, so they reflect its
    /// current template parts.
    /// </summary>
    private Border BloomToolbarBorder => BloomToolbarToggleHost;
    private Border BloomToolbarBorderRight => BloomToolbarToggleHostRight;
    private Border? LeftToolbarBorder => BottomToolbarHost.LeftToolbarBorder;
    private Border? CenterToolbarBorder => BottomToolbarHost.CenterToolbarBorder;
    private Border? RightToolbarBorder => BottomToolbarHost.RightToolbarBorder;
    private Button? MenuButton => BottomToolbarHost.MenuButton;
    private Button? DesktopButton => BottomToolbarHost.DesktopButton;
    private Button? ShareButton => BottomToolbarHost.ShareButton;
    private Button? TransferImageButton => BottomToolbarHost.TransferImageButton;
    /// <summary>
    /// The record button and its label live in the More flyout, not in BottomToolbarHost.
    /// </summary>
    private Button? RecordScreenButton => MorePopupRecordScreenButton;
    private Button? SelectButton => BottomToolbarHost.SelectButton;
    private Button? PenButton => BottomToolbarHost.PenButton;
    private Button? EraserButton => BottomToolbarHost.EraserButton;
    private Button? UndoButton => BottomToolbarHost.UndoButton;
    private Button? RedoButton => BottomToolbarHost.RedoButton;
    private Button? MoreButton => BottomToolbarHost.MoreButton;
    private Button? AiAnswerButton => BottomToolbarHost.AiAnswerButton;
    private Button? ToolbarNewSessionButton => BottomToolbarHost.ToolbarNewSessionButton;
    private Button? PrevPageButton => BottomToolbarHost.PrevPageButton;
    private Button? PageNumberButton => BottomToolbarHost.PageNumberButton;
    private Button? NextPageButton => BottomToolbarHost.NextPageButton;
    private Button? ToolbarMirrorSwitchLeft => BottomToolbarHost.ToolbarMirrorSwitchLeft;
    private Button? ToolbarMirrorSwitchRight => BottomToolbarHost.ToolbarMirrorSwitchRight;
    private TextBlock? MenuLabel => BottomToolbarHost.MenuLabel;
    private TextBlock? DesktopLabel => BottomToolbarHost.DesktopLabel;
    private TextBlock? ShareLabel => BottomToolbarHost.ShareLabel;
    private TextBlock? TransferImageLabel => BottomToolbarHost.TransferImageLabel;
    private TextBlock? RecordLabel => MorePopupRecordLabel;
    private TextBlock? SelectLabel => BottomToolbarHost.SelectLabel;
    private TextBlock? PenLabel => BottomToolbarHost.PenLabel;
    private TextBlock? EraserLabel => BottomToolbarHost.EraserLabel;
    private TextBlock? UndoLabel => BottomToolbarHost.UndoLabel;
    private TextBlock? RedoLabel => BottomToolbarHost.RedoLabel;
    private TextBlock? MoreLabel => BottomToolbarHost.MoreLabel;
    private TextBlock? AiAnswerLabel => BottomToolbarHost.AiAnswerLabel;
    private TextBlock? NewLabel => BottomToolbarHost.NewLabel;
    private TextBlock? PrevPageLabel => BottomToolbarHost.PrevPageLabel;
    private TextBlock? PageNumberText => BottomToolbarHost.PageNumberText;
    private TextBlock? NextPageLabel => BottomToolbarHost.NextPageLabel;
    private bool IsToolbarMirrored => BottomToolbarHost.IsToolbarMirrored;

    /// <summary>
    /// Does nothing until both the ink canvas host and the canvas exist.
    /// </summary>
    private void SetupToolbarInputHitResolver()
    {
        if (MainInkCanvasHost == null || MainInkCanvas == null)
            return;

        // Every flyout root is unmounted first, so each flyout starts closed before the resolver
        // is set up.
        PenFlyoutOverlay?.UnmountAllFlyoutRoots(
            MenuPopupRootBorder,
            EraserClearPopupRootBorder,
            PenPopupRootBorder,
            PagePreviewRootBorder,
            MorePopupRootBorder,
            TimerPopupRootBorder,
            ShapePickerPopupRootBorder,
            RulerPickerPopupRootBorder,
            CurtainRevealOverlay);

        _toolbarInputHit.Configure(
            this,
            MainInkCanvasHost,
            MainInkCanvas,
            PenFlyoutOverlay,
            BloomOverlayHost,
            BottomToolbarHost,
            BottomToolbarGapHitGrid,
            BloomToolbarToggleHost,
            BloomToolbarToggleHostRight);
        // Points on the bloom core are excluded from ink input.
        _toolbarInputHit.SetBloomCoreInkExclusion(ToolbarBloomOverlayHost.IsPointOnCoreInWindow);
        _toolbarInputHit.SetPagePreviewScrollViewer(PagePreviewScrollViewer);
        // The resolver is configured before being installed globally.
        ToolbarInputHitResolver.Install(_toolbarInputHit);
    }

    /// <summary>
    /// Example: with only a pinned pen flyout, popupOpen is false, so inking goes on, while
    /// overlayOpen is true, so the flyout stays clickable.
    /// </summary>
    private void SyncInkAdapterToolPopupState()
    {
        var penPopupOpen = IsPenFlyoutOpen && !_penFlyoutPinned;
        var shapePickerOpen = IsShapePickerFlyoutOpen && !_shapePickerFlyoutPinned;
        var rulerPickerOpen = IsRulerPickerFlyoutOpen && !_rulerPickerFlyoutPinned;
        // Timer and curtain are not counted as popups for inking, but they do make the overlay
        // hit-testable.
        var popupOpen = penPopupOpen || IsEraserFlyoutOpen || IsPagePreviewFlyoutOpen
                        || IsMenuFlyoutOpen || IsMoreFlyoutOpen || shapePickerOpen || rulerPickerOpen;
        var overlayOpen = IsPenFlyoutOpen || IsEraserFlyoutOpen || IsPagePreviewFlyoutOpen
                          || IsMenuFlyoutOpen || IsMoreFlyoutOpen || IsTimerFlyoutOpen
                          || IsShapePickerFlyoutOpen || IsRulerPickerFlyoutOpen || IsCurtainOpen;
        _inkAdapter?.SetToolPopupIsOpen(popupOpen);
        _boardInBoardPanel?.SetToolPopupIsOpen(popupOpen);
        // With nothing open, the overlay ignores hits so input reaches the canvas below.
        if (PenFlyoutOverlay != null)
            PenFlyoutOverlay.IsHitTestVisible = overlayOpen;
    }

    /// <summary>用户钉住且未关闭钆笔飞出时返回 true。</summary>
    private bool ShouldKeepPenFlyoutOpen =>
        _penFlyoutPinned && IsPenFlyoutOpen;

    /// <summary>
    /// Does nothing without a root or an overlay; opening mounts the root and then mirrors its
    /// tree.
    /// </summary>
    private void ApplyToolbarFlyoutRootOpenState(Border? root, bool open)
    {
        if (root == null || PenFlyoutOverlay == null)
            return;

        if (open)
        {
            PenFlyoutOverlay.MountFlyoutRoot(root);
            UiFlow.MirrorTree(root);
        }
        else
        {
            PenFlyoutOverlay.UnmountFlyoutRoot(root);
        }
    }

    /// <summary>
    /// A flyout counts as open only while its root is mounted in the overlay.
    /// </summary>
    private bool IsToolbarFlyoutRootOpen(Border? root) =>
        root is not null && PenFlyoutOverlay is not null && PenFlyoutOverlay.IsFlyoutRootMounted(root);

    private bool IsPenFlyoutOpen =>
        IsToolbarFlyoutRootOpen(PenPopupRootBorder);

    /// <summary>
    /// Does nothing without the root or when the requested state is already current.
    /// </summary>
    private void SetPenFlyoutOpen(bool open)
    {
        if (PenPopupRootBorder == null)
            return;
        if (open == IsPenFlyoutOpen)
            return;

        if (open)
        {
            // A pinned, dragged flyout is placed before mounting; persistClamp false keeps the
            // stored position from being cut down to the current overlay size.
            if (_penFlyoutPinned && _penFlyoutHasUserPosition)
                ApplyPenFlyoutUserPositionClamped(persistClamp: false);
            ApplyToolbarFlyoutRootOpenState(PenPopupRootBorder, true);
            UpdatePenFlyoutPosition();
            PenPopup_Opened(null, EventArgs.Empty);
            // A second pass at Loaded priority repositions the flyout once layout has measured the
            // newly mounted root.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => UpdatePenFlyoutPosition());
        }
        else
        {
            // Any drag gesture ends before the root is unmounted.
            EndPenFlyoutDragGesture();
            ApplyToolbarFlyoutRootOpenState(PenPopupRootBorder, false);
            PenPopup_Closed(null, EventArgs.Empty);
            // The anchor override lasts only for one opening.
            _penFlyoutAnchorOverride = null;
        }
    }

    /// <summary>撤回/清屏等自动关闭时一并解除固定与拖拽状态。</summary>
    private void ClearPenFlyoutPinState()
    {
        _penFlyoutPinned = false;
        _penFlyoutHasUserPosition = false;
        EndPenFlyoutDragGesture();
        UpdatePenPopupPinVisual();
    }

    /// <summary>
    /// Positions the open pen flyout either at the user's pinned position or above its anchor.
    /// </summary>
    private void UpdatePenFlyoutPosition()
    {
        var anchor = _penFlyoutAnchorOverride ?? PenButton;
        if (anchor == null || PenPopupRootBorder == null || PenFlyoutOverlay == null || !IsPenFlyoutOpen)
            return;
        // No positioning while minimized.
        if (WindowState == WindowState.Minimized)
            return;

        try
        {
            // An overlay that has not been laid out has no size to position within.
            if (PenFlyoutOverlay.ActualWidth < 1 || PenFlyoutOverlay.ActualHeight < 1)
                return;

            // Forces layout so the flyout's actual size is current before positioning.
            PenPopupRootBorder.UpdateLayout();

            // A pinned flyout with a user position is clamped there and skips anchor placement.
            if (_penFlyoutPinned && _penFlyoutHasUserPosition)
            {
                ApplyPenFlyoutUserPositionClamped(persistClamp: false);
                return;
            }

            // Exceptions from positioning are swallowed, leaving the flyout where it was.
            var resolved = ResolveFlyoutAnchorElement(anchor);
            PositionToolbarFlyoutAboveAnchor(PenPopupRootBorder, anchor, resolved);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clamps the stored drag position into the overlay. Example: overlay 1000x600, flyout 300x200,
    /// stored left 800 and top -20 give maxLeft 700, so left 700, and top 0.
    /// </summary>
    private void ApplyPenFlyoutUserPositionClamped(bool persistClamp = true)
    {
        if (PenPopupRootBorder == null || PenFlyoutOverlay == null)
            return;

        double boardW = PenFlyoutOverlay.ActualWidth;
        double boardH = PenFlyoutOverlay.ActualHeight;
        if (boardW < 1 || boardH < 1)
            return;

        double pw = PenPopupRootBorder.ActualWidth;
        double ph = PenPopupRootBorder.ActualHeight;
        // Max(pw, 1) and the outer Max keep the limit at 0 or more when the flyout is unmeasured
        // or larger than the overlay.
        double maxLeft = Math.Max(0, boardW - Math.Max(pw, 1));
        double maxTop = Math.Max(0, boardH - Math.Max(ph, 1));

        double left = Math.Clamp(_penFlyoutUserLeft, 0, maxLeft);
        double top = Math.Clamp(_penFlyoutUserTop, 0, maxTop);

        // Only when persisting is the clamped value written back over the user's position.
        if (persistClamp)
        {
            _penFlyoutUserLeft = left;
            _penFlyoutUserTop = top;
        }

        Canvas.SetLeft(PenPopupRootBorder, left);
        Canvas.SetTop(PenPopupRootBorder, top);
    }

    /// <summary>
    /// Stores the flyout's current canvas position as the user position.
    /// </summary>
    private void CapturePenFlyoutPositionAsUser()
    {
        if (PenPopupRootBorder == null)
            return;

        _penFlyoutUserLeft = Canvas.GetLeft(PenPopupRootBorder);
        _penFlyoutUserTop = Canvas.GetTop(PenPopupRootBorder);
        // An unset Canvas.Left or Canvas.Top reads as NaN and is stored as 0.
        if (double.IsNaN(_penFlyoutUserLeft))
            _penFlyoutUserLeft = 0;
        if (double.IsNaN(_penFlyoutUserTop))
            _penFlyoutUserTop = 0;
        _penFlyoutHasUserPosition = true;
    }

    /// <summary>
    /// In bloom mode the flyout anchors to the visible petal proxy for the button; otherwise it
    /// anchors to the button itself.
    /// </summary>
    private Button? ResolveFlyoutAnchorElement(Button toolbarButton)
    {
        if ((BottomToolbarHost?.IsBloomExpanded ?? false)
            && ToolbarBloomOverlayHost.TryGetVisiblePetalProxy(toolbarButton, out var proxy))
        {
            return proxy;
        }

        return toolbarButton;
    }

    private bool IsEraserFlyoutOpen =>
        IsToolbarFlyoutRootOpen(EraserClearPopupRootBorder);

    /// <summary>
    /// Does nothing without the root or when the requested state is already current.
    /// </summary>
    private void SetEraserFlyoutOpen(bool open)
    {
        if (EraserClearPopupRootBorder == null)
            return;
        if (open == IsEraserFlyoutOpen)
            return;

        if (open)
        {
            // The visual scale is set before mounting so the first positioning uses the scaled
            // size; it is applied again after closing.
            ApplyEraserClearPopupVisualScale();
            ApplyToolbarFlyoutRootOpenState(EraserClearPopupRootBorder, true);
            UpdateEraserFlyoutPosition();
            EraserClearPopup_Opened(null, EventArgs.Empty);
            // Repositions again after layout, as the pen flyout does.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => UpdateEraserFlyoutPosition());
        }
        else
        {
            ApplyToolbarFlyoutRootOpenState(EraserClearPopupRootBorder, false);
            EraserClearPopup_Closed(null, EventArgs.Empty);
            ApplyEraserClearPopupVisualScale();
            _eraserFlyoutAnchorOverride = null;
        }
    }

    /// <summary>
    /// Unlike the pen flyout, there is no pinned position here; the flyout always follows its
    /// anchor, and exceptions are swallowed.
    /// </summary>
    private void UpdateEraserFlyoutPosition()
    {
        var anchor = _eraserFlyoutAnchorOverride ?? EraserButton;
        if (anchor == null || EraserClearPopupRootBorder == null || PenFlyoutOverlay == null || !IsEraserFlyoutOpen)
            return;

        try
        {
            EraserClearPopupRootBorder.UpdateLayout();
            var resolved = ResolveFlyoutAnchorElement(anchor);
            PositionToolbarFlyoutAboveAnchor(EraserClearPopupRootBorder, anchor, resolved);
        }
        catch
        {
        }
    }
}
