/*
 * Mounts a CurtainRevealOverlay onto a ToolFlyoutOverlayCanvas as its flyout root, unmounts it
 * again, and keeps a toolbar button's background, tag and label in step. No open flag is stored:
 * IsOpen asks the flyout canvas whether the overlay is mounted, so every check reads the same
 * source. Open and Close each change the mount, run the owner callback, then restyle the button.
 * The overlay's close request, the canvas's resizes and Escape on the owner window all route back
 * into Close or the size sync. If the overlay or the canvas is null, the host stays closed and
 * does nothing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen.Curtain;

/// <summary>
/// 工具栏中的幕布：覆盖层挂载到工具弹出层画布上，并同步「更多」按钮的选中状态。
/// </summary>
internal sealed class CurtainHost
{
    private const string ToolbarToggleSelectedTag = "ToolbarSelected";

    private readonly Window _owner;
    private readonly CurtainRevealOverlay? _overlay;
    private readonly ToolFlyoutOverlayCanvas? _flyoutOverlay;
    private readonly System.Windows.Controls.Button? _moreButton;
    private readonly System.Windows.Controls.TextBlock? _moreLabel;
    private readonly Action _onOpenStateChanged;
    /// <summary>
    /// Consulted only after Escape has already matched while open; returning true leaves the key
    /// unhandled for other handlers.
    /// </summary>
    private readonly Func<bool> _shouldIgnoreEscape;

    public CurtainHost(
        Window owner,
        CurtainRevealOverlay? overlay,
        ToolFlyoutOverlayCanvas? flyoutOverlay,
        System.Windows.Controls.Button? moreButton,
        System.Windows.Controls.TextBlock? moreLabel,
        Action onOpenStateChanged,
        Func<bool> shouldIgnoreEscape)
    {
        _owner = owner;
        _overlay = overlay;
        _flyoutOverlay = flyoutOverlay;
        _moreButton = moreButton;
        _moreLabel = moreLabel;
        _onOpenStateChanged = onOpenStateChanged;
        _shouldIgnoreEscape = shouldIgnoreEscape;

        // The overlay's close button only raises this event, so the toolbar toggle and the
        // in-curtain close button both take the same guarded Close path.
        if (_overlay is not null)
            _overlay.CloseRequested += (_, _) => Close();

        if (_flyoutOverlay is not null)
        {
            _flyoutOverlay.SizeChanged += (_, _) => FitToFlyoutOverlay();
        }

        // Subscribed at the preview stage so Escape is seen before focused controls inside the
        // window get to handle it.
        _owner.PreviewKeyDown += OnOwnerPreviewKeyDown;
        RefreshLanguage();
        // Brings the button in line with the starting state, which is closed unless the canvas
        // already has the overlay mounted.
        SyncMoreButtonVisual();
    }

    public bool IsOpen =>
        _overlay is not null && _flyoutOverlay is not null && _flyoutOverlay.IsFlyoutRootMounted(_overlay);

    public void Toggle()
    {
        if (IsOpen)
            Close();
        else
            Open();
    }

    public void Open()
    {
        if (_overlay is null || _flyoutOverlay is null || IsOpen)
            return;

        // Mounting comes first because IsOpen, and so FitToFlyoutOverlay, reads false until the
        // overlay is a flyout root.
        _flyoutOverlay.MountFlyoutRoot(_overlay);
        _overlay.Open();
        FitToFlyoutOverlay();
        _onOpenStateChanged();
        SyncMoreButtonVisual();
    }

    public void Close()
    {
        if (_overlay is null || _flyoutOverlay is null || !IsOpen)
            return;

        // The overlay ends any drag and resets its offset to the origin before it is removed, so a
        // later Open starts from 0,0.
        _overlay.Close();
        _flyoutOverlay.UnmountFlyoutRoot(_overlay);
        _onOpenStateChanged();
        SyncMoreButtonVisual();
    }

    public void RefreshLanguage()
    {
        if (_moreLabel is not null)
            _moreLabel.Text = Localizer.GetString("toolbar.curtain");
    }

    private void FitToFlyoutOverlay()
    {
        if (_overlay is null || _flyoutOverlay is null || !IsOpen)
            return;

        var w = _flyoutOverlay.ActualWidth;
        var h = _flyoutOverlay.ActualHeight;
        // Before the first layout pass ActualWidth and ActualHeight are 0, so nothing is pushed;
        // the SizeChanged subscription calls this again once a real size arrives.
        if (w < 1 || h < 1)
            return;

        _overlay.SyncHostSize(w, h);
    }

    private void OnOwnerPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Escape || !IsOpen)
            return;

        if (_shouldIgnoreEscape())
            return;

        // Marked handled so the same Escape press does not also close or cancel something else
        // further along the route.
        e.Handled = true;
        Close();
    }

    private void SyncMoreButtonVisual()
    {
        if (_moreButton is null)
            return;

        var selected = IsOpen;
        _moreButton.Tag = selected ? ToolbarToggleSelectedTag : null;
        _moreButton.Background = selected
            ? (Brush)_owner.FindResource("ToolbarButtonSelectedBrush")
            : Brushes.Transparent;
    }
}
