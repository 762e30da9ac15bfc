#nullable disable
using System.Windows;
using CalmeFen.Timing;

namespace CalmeFen;

public partial class MainWindow
{
    /// <summary>
    /// Drives the timer flyout's open and close sequence, with coordinator calls skipped through
    /// null checks until SetupTimerFlyoutCoordinator has run. Opening fixes the root at 580 by 400,
    /// opens it, and notifies the panel and then the coordinator. Closing notifies the coordinator
    /// and then the panel before closing the root. Every change resyncs the ink adapter's popup
    /// state.
    /// </summary>
    private TimerFlyoutCoordinator _timerCoordinator;

    private bool IsTimerFlyoutOpen => IsToolbarFlyoutRootOpen(TimerPopupRootBorder);

    private void SetupTimerFlyoutCoordinator()
    {
        _timerCoordinator = new TimerFlyoutCoordinator(
            this,
            TimerPopupRootBorder,
            PenFlyoutOverlay,
            TimerFlyoutPanel,
            _toolbarInputHit,
            () => SetTimerFlyoutOpen(false));
        _timerCoordinator.AttachPanelHost();
        _timerCoordinator.WireWindowDragHandlers();
    }

    private void MorePopupTimerButton_Click(object sender, RoutedEventArgs e)
    {
        SetMoreFlyoutOpen(false);
        OpenTimerTool();
    }

    private void OpenTimerTool()
    {
        // Asking for an open timer moves focus to its panel instead of reopening it.
        if (IsTimerFlyoutOpen)
        {
            TimerFlyoutPanel?.Focus();
            return;
        }

        SetTimerFlyoutOpen(true);
    }

    private void SetTimerFlyoutOpen(bool open)
    {
        if (TimerPopupRootBorder is null)
            return;
        // Requests for the current state return here, so open and close notifications fire once
        // per transition.
        if (open == IsTimerFlyoutOpen)
            return;

        if (open)
        {
            TimerPopupRootBorder.Width = 580;
            TimerPopupRootBorder.Height = 400;
            ApplyToolbarFlyoutRootOpenState(TimerPopupRootBorder, true);
            TimerFlyoutPanel?.OnFlyoutOpened();
            _timerCoordinator?.OnFlyoutOpened();
            SyncInkAdapterToolPopupState();
            return;
        }

        _timerCoordinator?.OnFlyoutClosing();
        TimerFlyoutPanel?.OnFlyoutClosed();
        ApplyToolbarFlyoutRootOpenState(TimerPopupRootBorder, false);
        SyncInkAdapterToolPopupState();
    }

    private void TimerPopupRootBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        _timerCoordinator?.OnRootSizeChanged();
    }
}
