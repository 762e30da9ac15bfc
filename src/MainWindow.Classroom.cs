/*
 * Runs the eraser tool and its slide-to-clear flyout, and positions the toolbar flyouts.
 * EraserButton_Click enters eraser mode on the first tap and opens or closes the flyout on later
 * taps. EnterEraserToolMode and ExitEraserToolMode keep _eraserToolActive, the ink adapter's
 * eraser flag and the toolbar toggles in step. The flyout's size is set in one of two ways:
 * compact metrics when it is anchored by override, or a layout scale when the bloom toolbar is
 * expanded. The compact flag set by ApplyEraserClearPopupCompactMetrics is read again by the thumb
 * range and the clip handler, so the track, padding and corner radius stay consistent.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CalmeFen.BoardInBoard;
using CalmeFen.Ink;
using CalmeFen.Timing;
using CalmeFen.Undo;

namespace CalmeFen;
public partial class MainWindow
{
    /// <summary>Scale of the eraser flyout when it opens from the expanded bloom toolbar.</summary>
    private const double BloomEraserClearFlyoutScale = 0.85;

    /// <summary>
    /// True from EnterEraserToolMode until ExitEraserToolMode; EraserButton_Click reads it to
    /// choose between entering the tool and toggling the flyout.
    /// </summary>
    private bool _eraserToolActive;
    /// <summary>
    /// Holds the last mode requested of ApplyEraserClearPopupCompactMetrics, and is set even when
    /// the template parts are not loaded yet, so later clip radius and slide range follow the
    /// requested mode.
    /// </summary>
    private bool _eraserClearPopupCompact;

    /// <summary>
    /// The two size paths exclude each other: compact metrics need an anchor override, and the 0.85
    /// bloom scale needs no override.
    /// </summary>
    private void ApplyEraserClearPopupVisualScale()
    {
        if (EraserClearPopupChromeBorder is null)
            return;

        // The property pattern is also true when _boardInBoardPanel is null, so an override with
        // no panel gives compact metrics.
        bool useCompactFullscreenSize = _eraserFlyoutAnchorOverride is not null
            && _boardInBoardPanel is not { IsFullscreen: true };
        ApplyEraserClearPopupCompactMetrics(useCompactFullscreenSize);

        double visualScale = _eraserFlyoutAnchorOverride is null &&
                             (BottomToolbarHost?.IsBloomExpanded ?? false)
            ? BloomEraserClearFlyoutScale
            : 1d;

        // A LayoutTransform, unlike a RenderTransform, shrinks the measured size too, so the popup
        // takes the scaled bounds; a scale within 0.001 of 1 uses Identity instead of allocating a
        // transform.
        EraserClearPopupChromeBorder.LayoutTransform = Math.Abs(visualScale - 1d) < 0.001
            ? Transform.Identity
            : new ScaleTransform(visualScale, visualScale);
    }

    private void ApplyEraserClearPopupCompactMetrics(bool compact)
    {
        _eraserClearPopupCompact = compact;
        if (EraserSlideTrack is null || EraserSlideThumb is null || EraserClearPopupChromeBorder is null)
            return;

        EraserSlideTrack.Width = compact ? 78 : 156;
        EraserSlideTrack.Height = compact ? 24 : 48;
        EraserSlideThumb.Width = compact ? 15 : 29;
        // A NaN height with Stretch alignment lets the thumb fill the track height less its top
        // and bottom margins.
        EraserSlideThumb.Height = double.NaN;
        EraserSlideThumb.VerticalAlignment = VerticalAlignment.Stretch;
        EraserSlideThumb.Margin = compact ? new Thickness(1, 1, 0, 1) : new Thickness(2, 2, 0, 2);

        EraserClearPopupChromeBorder.Padding = new Thickness(compact ? 3 : 7);
        EraserClearPopupChromeBorder.CornerRadius = new CornerRadius(compact ? 3 : 6);

        if (EraserSlideHintText is not null)
        {
            EraserSlideHintText.FontSize = compact ? 10 : 13;
            ApplyEraserClearPopupTextSharpness(EraserSlideHintText, compact);
        }

        if (EraserSlideThumbIcon is not null)
        {
            EraserSlideThumbIcon.FontSize = compact ? 10 : 19;
            ApplyEraserClearPopupTextSharpness(EraserSlideThumbIcon, compact);
        }

        // The clip radius matches the CornerRadius set above, so content does not paint past the
        // rounded corners.
        Share.ShareDialogChrome.ApplyRoundedClip(EraserClearPopupChromeBorder, compact ? 3 : 6);
    }

    /// <summary>
    /// Display formatting snaps glyphs to pixels; at the small compact font sizes, fixed hinting
    /// and grayscale rendering are forced in place of Auto.
    /// </summary>
    private static void ApplyEraserClearPopupTextSharpness(DependencyObject text, bool compact)
    {
        TextOptions.SetTextFormattingMode(text, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(text, compact ? TextHintingMode.Fixed : TextHintingMode.Auto);
        TextOptions.SetTextRenderingMode(text, compact ? TextRenderingMode.Grayscale : TextRenderingMode.Auto);
    }

    /// <summary>
    /// Gives the furthest X the thumb can slide, from actual sizes; with nominal sizes this is 156
    /// - 29 - 4 = 123 full or 78 - 15 - 2 = 61 compact, and before layout the result clamps to 0.
    /// </summary>
    private double GetEraserSlideThumbMaxX()
    {
        if (EraserSlideTrack is null || EraserSlideThumb is null)
            return 0;
        double insidePadding = _eraserClearPopupCompact ? 2 : 4;
        return Math.Max(0, EraserSlideTrack.ActualWidth - EraserSlideThumb.ActualWidth - insidePadding);
    }

    /// <summary>
    /// Centres the flyout horizontally over the anchor and places its bottom above the anchor's
    /// top. An unmeasured flyout (zero size) is left unplaced; the SizeChanged handlers call the
    /// positioning again once sizes exist.
    /// </summary>
    private void PositionToolbarFlyoutAboveAnchor(Border flyoutRoot, Button toolbarButton, Button anchorButton)
    {
        if (PenFlyoutOverlay is null)
            return;
        Point ap = anchorButton.TransformToVisual(PenFlyoutOverlay).Transform(new Point(0, 0));
        double fw = flyoutRoot.ActualWidth;
        double fh = flyoutRoot.ActualHeight;
        if (fw <= 0 || fh <= 0)
            return;
        // Example: anchor at X 100, 40 wide, and flyout 200 wide gives left = 100 + (40 - 200) / 2
        // = 20.
        double left = ap.X + (anchorButton.ActualWidth - fw) / 2;
        // Bloom petals get a 6 DIP gap; other anchors move the flyout down by PopupGlowPaddingDip
        // - 4 so its glow padding overlaps the anchor.
        double top = IsBloomPetalFlyoutAnchor(toolbarButton, anchorButton)
            ? ap.Y - fh - 6
            : ap.Y - fh + PopupGlowPaddingDip - 4;
        if (IsBloomPetalFlyoutAnchor(toolbarButton, anchorButton))
            ShiftBloomFlyoutRightToClearCore(ref left, top, fw, fh);
        Canvas.SetLeft(flyoutRoot, left);
        Canvas.SetTop(flyoutRoot, top);
    }

    /// <summary>
    /// Only the horizontal position changes: when the flyout rectangle meets the bloom core grown
    /// by 8 DIP on each side, its left edge moves to the core's right edge; when the core bounds
    /// cannot be found, nothing moves.
    /// </summary>
    private void ShiftBloomFlyoutRightToClearCore(ref double left, double top, double flyoutWidth, double flyoutHeight)
    {
        if (!ToolbarBloomOverlayHost.TryGetCoreBoundsInVisual(PenFlyoutOverlay, out Rect coreBounds))
            return;
        coreBounds.Inflate(8, 8);
        Rect flyoutBounds = new(left, top, flyoutWidth, flyoutHeight);
        if (!flyoutBounds.IntersectsWith(coreBounds))
            return;
        left = coreBounds.Right;
    }

    /// <summary>
    /// An anchor is a bloom petal when the bloom is expanded and the flyout is anchored somewhere
    /// other than its own toolbar button.
    /// </summary>
    private bool IsBloomPetalFlyoutAnchor(Button toolbarButton, Button anchorButton) =>
        (BottomToolbarHost?.IsBloomExpanded ?? false) && !ReferenceEquals(anchorButton, toolbarButton);

    private void PenPopupRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The inner body is clipped, and the flyout repositioned, because centring depends on the
        // new ActualWidth and ActualHeight.
        if (sender is Border penRoot && penRoot.Child is Border penPopupBody)
            Share.ShareDialogChrome.ApplyRoundedClip(penPopupBody, 6d);
        UpdatePenFlyoutPosition();
        UpdatePenPopupTabRailClip();
    }

    private void PenPopupInkToolRow_SizeChanged(object sender, SizeChangedEventArgs e) =>
        UpdatePenPopupTabRailClip();

    private void PagePreviewRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Border previewRoot && previewRoot.Child is Border previewBody)
            Share.ShareDialogChrome.ApplyRoundedClip(previewBody, 6d);
        UpdatePagePreviewFlyoutPosition();
        // The panel height limit is applied only while the preview flyout is open.
        if (IsPagePreviewFlyoutOpen)
            UpdatePagePreviewPanelMaxHeight();
    }

    private void PagePreviewPopup_OpenedOrClosed(object sender, EventArgs e)
    {
        // Both opening and closing change which tool popups are open, so both resync the ink
        // adapter.
        SyncInkAdapterToolPopupState();
        if (IsPagePreviewFlyoutOpen)
            UpdatePagePreviewPanelMaxHeight();
    }

    private void MenuPopupRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Border menuRoot && menuRoot.Child is Border menuPopupBody)
            Share.ShareDialogChrome.ApplyRoundedClip(menuPopupBody, 6d);
        UpdateMenuFlyoutPosition();
    }

    private void EraserButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the override anchors the flyout to EraserButton again and makes
        // ApplyEraserClearPopupVisualScale choose between full size and bloom scale.
        _eraserFlyoutAnchorOverride = null;
        DismissMoreFlyoutIfOpen();

        if (!_eraserToolActive)
        {
            EnterEraserToolMode();
            return;
        }

        if (EraserButton is null)
            return;

        if (IsEraserFlyoutOpen)
        {
            SetEraserFlyoutOpen(false);
            return;
        }

        SetEraserFlyoutOpen(true);
    }

    /// <summary>
    /// Laser, marquee and shape tools are exited first so only one tool stays active; a pinned pen
    /// flyout stays open even when closePenFlyout is true.
    /// </summary>
    private void EnterEraserToolMode(bool closePenFlyout = true)
    {
        ExitLaserForToolbarTool();
        ExitMarqueeSelectToolMode();
        ExitShapeToolMode();
        if (closePenFlyout && !_penFlyoutPinned)
            SetPenFlyoutOpen(false);
        _eraserToolActive = true;
        if (_inkAdapter is not null)
            _inkAdapter.ToolEraserMode = true;
        SetToolbarToggleSelected(EraserButton, true);
        SetToolbarToggleSelected(PenButton, false);
        CollapseMainInkEraserPreviewVisuals();
    }

    private void ExitEraserToolMode()
    {
        // The flyout is closed before the flag clears, so no slide-to-clear panel is left open
        // without the eraser tool.
        SetEraserFlyoutOpen(false);
        _eraserToolActive = false;
        if (_inkAdapter is not null)
            _inkAdapter.ToolEraserMode = false;
        SetToolbarToggleSelected(EraserButton, false);
        CollapseMainInkEraserPreviewVisuals();
    }

    private void EraserClearPopupRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Border root && root.Child is Border chrome)
            Share.ShareDialogChrome.ApplyRoundedClip(chrome, _eraserClearPopupCompact ? 3 : 6);
        UpdateEraserFlyoutPosition();
    }

    private void EraserClearPopup_Opened(object sender, EventArgs e) => SyncInkAdapterToolPopupState();

    /// <summary>
    /// Any close resets the slide: the thumb returns to the start, dragging ends, and captures are
    /// released; a capture release that throws InvalidOperationException is ignored so the rest of
    /// the reset still runs.
    /// </summary>
    private void EraserClearPopup_Closed(object sender, EventArgs e)
    {
        SyncInkAdapterToolPopupState();
        EraserSlideThumbTransform.X = 0;
        _slideEraserDragging = false;
        try { _slideEraserDraggingTouchDevice?.Capture(null); } catch (InvalidOperationException) { }
        try { _slideEraserDraggingStylusDevice?.Capture(null); } catch (InvalidOperationException) { }
        _slideEraserDraggingTouchDevice = null;
        _slideEraserDraggingStylusDevice = null;
    }
}
