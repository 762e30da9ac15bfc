/*
 * Handles pointer input on the signature stage and the per-signature delete menu. Preview handlers
 * are registered once with handledEventsToo, so they fire even when inner controls mark events
 * handled. Layout size changes and QR card placement all feed back into UpdateSignatureStage. A
 * mouse press may start a signature drag, while stylus or touch presses elsewhere dismiss the
 * delete menu. The menu sits beside one client's stroke group, hides itself after 10 s, and its
 * click removes that client's ink, then prunes slots, reflows and refreshes the stage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using CalmeFen.Share;
using MediaBrush = System.Windows.Media.Brush;

namespace CalmeFen;

public partial class MeetingWindow
{
    private void WireSignatureMouseDrag()
    {
        // The flag makes wiring idempotent, so calling this again never doubles the handlers or
        // the size subscriptions.
        if (_signatureMouseHookRegistered)
            return;
        _signatureMouseHookRegistered = true;
        // The trailing true is handledEventsToo, so presses already handled by child controls
        // still reach these handlers.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnSignaturePreviewMouseDown), true);
        AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(OnSignaturePreviewMouseMove), true);
        AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnSignaturePreviewMouseUp), true);
        AddHandler(Mouse.LostMouseCaptureEvent, new MouseEventHandler(OnSignatureLostMouseCapture), true);
        AddHandler(PreviewStylusDownEvent, new StylusDownEventHandler(OnSignaturePreviewDismissMenu), true);
        AddHandler(PreviewTouchDownEvent, new EventHandler<TouchEventArgs>(OnSignaturePreviewTouchDismissMenu), true);
        BottomToolbarControl.WireButton(SignatureDeleteButton, OnSignatureDeleteMenuClick);
        BottomToolbarControl.WireButton(SignatureQrCard?.CloseButtonControl, OnSignatureQrCloseClick);
        if (SignatureQrCard != null)
            SignatureQrCard.UserPlaced += (_, _) => UpdateSignatureStage();
        if (ShareQrCard != null)
            ShareQrCard.UserPlaced += (_, _) => UpdateSignatureStage();
        SizeChanged += (_, _) => UpdateSignatureStage();
        if (ChromeBar != null)
            ChromeBar.SizeChanged += (_, _) => UpdateSignatureStage();
        if (PostEditBar != null)
            PostEditBar.SizeChanged += (_, _) => UpdateSignatureStage();
    }

    /// <summary>
    /// A mouse press on a signature starts its drag (or, if it never moves, its delete menu); the
    /// corner QR cards and the delete button keep their own presses.
    /// </summary>
    private void OnSignaturePreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on either QR card or on the delete button are left to those controls and never
        // start a drag.
        if (!IsSignatureQrCardHit(e.OriginalSource) && !IsSignatureDeleteMenuHit(e.OriginalSource))
            TryBeginSignatureMouseDrag(e);
    }

    private void OnSignaturePreviewDismissMenu(object sender, StylusDownEventArgs e)
    {
        // Any stylus press outside the delete button closes the menu; the touch handler below
        // applies the same rule.
        if (IsSignatureDeleteMenuHit(e.OriginalSource))
            return;
        HideSignatureDeleteMenu();
    }

    private void OnSignaturePreviewTouchDismissMenu(object sender, TouchEventArgs e)
    {
        if (IsSignatureDeleteMenuHit(e.OriginalSource))
            return;
        HideSignatureDeleteMenu();
    }

    private void OnSignatureDeleteMenuClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The client id is read before hiding, because HideSignatureDeleteMenu clears it.
        var clientId = _signatureMenuClientId;
        HideSignatureDeleteMenu();
        if (string.IsNullOrEmpty(clientId))
            return;
        if (RemoveSignatureInkForClient(clientId))
        {
            PruneSignatureSlotsWithoutInk();
            ReflowCenteredSignatures();
            UpdateSignatureStage();
        }
    }

    private void ShowSignatureDeleteMenu(string clientId)
    {
        if (SignatureDeleteButton == null || SignatureMenuOverlay == null || MeetingInkCanvas == null)
            return;

        // The menu anchors to the union of the client's stroke bounds; no strokes or empty bounds
        // leave it hidden.
        var strokes = CollectSignatureStrokes(clientId);
        if (strokes.Count == 0)
            return;

        var bounds = Rect.Empty;
        foreach (var stroke in strokes)
            bounds.Union(stroke.GetBounds());
        if (bounds.IsEmpty)
            return;

        _signatureMenuClientId = clientId;
        SignatureDeleteButton.Visibility = Visibility.Visible;
        SignatureMenuOverlay.IsHitTestVisible = true;
        SignatureMenuOverlay.UpdateLayout();

        // Desired size is reliable after Visibility becomes Visible; avoids first-click
        // placement off-screen when the tiny button has not been measured yet.
        SignatureDeleteButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var menuW = SignatureDeleteButton.DesiredSize.Width;
        var menuH = SignatureDeleteButton.DesiredSize.Height;
        if (menuW < 1) menuW = 72;
        if (menuH < 1) menuH = 40;

        // The group's corners are converted from canvas to overlay coordinates, since the button
        // is placed on the overlay.
        var topRight = MeetingInkCanvas.TranslatePoint(
            new Point(bounds.Right, bounds.Top),
            SignatureMenuOverlay);
        var bottomRight = MeetingInkCanvas.TranslatePoint(
            new Point(bounds.Right, bounds.Bottom),
            SignatureMenuOverlay);

        // Prefer above the group corner, right-aligned; flip below near the top edge.
        var left = topRight.X - menuW;
        var top = topRight.Y - menuH - 8;

        var overlayW = SignatureMenuOverlay.ActualWidth;
        var overlayH = SignatureMenuOverlay.ActualHeight;
        if (overlayW < 1) overlayW = ActualWidth;
        if (overlayH < 1) overlayH = ActualHeight;

        // After the flip, the button is clamped 8 px inside the overlay. For example, with an
        // overlay 1920 wide, a menu 72 wide and a corner x of 1950, left 1878 is clamped to 1840.
        if (top < 8)
            top = bottomRight.Y + 8;

        if (left < 8)
            left = 8;
        if (left + menuW > overlayW - 8)
            left = Math.Max(8, overlayW - menuW - 8);
        if (top + menuH > overlayH - 8)
            top = Math.Max(8, overlayH - menuH - 8);

        Canvas.SetLeft(SignatureDeleteButton, left);
        Canvas.SetTop(SignatureDeleteButton, top);
        ArmSignatureDeleteMenuTimer();
    }

    private void ArmSignatureDeleteMenuTimer()
    {
        // The timer is created once; the unsubscribe, resubscribe, stop and start sequence keeps
        // one handler and restarts the full 10 s on every show.
        _signatureDeleteMenuTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10),
        };
        _signatureDeleteMenuTimer.Tick -= OnSignatureDeleteMenuTimeout;
        _signatureDeleteMenuTimer.Tick += OnSignatureDeleteMenuTimeout;
        _signatureDeleteMenuTimer.Stop();
        _signatureDeleteMenuTimer.Start();
    }

    private void StopSignatureDeleteMenuTimer() => _signatureDeleteMenuTimer?.Stop();

    private void OnSignatureDeleteMenuTimeout(object? sender, EventArgs e)
    {
        StopSignatureDeleteMenuTimer();
        HideSignatureDeleteMenu();
    }

    private void HideSignatureDeleteMenu()
    {
        // Hit testing on the overlay is turned off again so the hidden menu layer no longer takes
        // pointer input.
        StopSignatureDeleteMenuTimer();
        _signatureMenuClientId = null;
        if (SignatureDeleteButton != null)
            SignatureDeleteButton.Visibility = Visibility.Collapsed;
        if (SignatureMenuOverlay != null)
            SignatureMenuOverlay.IsHitTestVisible = false;
    }

    private static bool IsSignatureDeleteMenuHit(object? source) =>
        IsNamedElementHit(source, "SignatureDeleteButton");

    private static bool IsSignatureQrCardHit(object? source) =>
        IsNamedElementHit(source, "SignatureQrCard")
        || IsNamedElementHit(source, "ShareQrCard");

    /// <summary>
    /// Walks up the visual tree from the event source, returning true on the first element with the
    /// given name; a source that is not a DependencyObject never matches.
    /// </summary>
    private static bool IsNamedElementHit(object? source, string name)
    {
        if (source is not DependencyObject start)
            return false;

        var cur = start;
        while (cur != null)
        {
            if (cur is FrameworkElement fe && string.Equals(fe.Name, name, StringComparison.Ordinal))
                return true;
            cur = VisualTreeHelper.GetParent(cur);
        }

        return false;
    }
}
