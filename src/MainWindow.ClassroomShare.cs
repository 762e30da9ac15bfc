/*
 * Finds the share folder, stops the LAN host, and shows and places the classroom QR cards.
 * ShowClassroomShareQr fills the card and then blocks its caller in a nested dispatcher frame.
 * HideClassroomShareQr ends that frame, whether it is called from the close button or from window
 * Closed. PlaceClassroomQrCards stacks the share and upload cards above the bottom toolbar, and
 * ShareButton_Click passes control to the coordinator built by SetupShareFlow.
 */
#nullable disable
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using CalmeFen.Share;

namespace CalmeFen;

public partial class MainWindow
{
    private ShareFlowCoordinator _shareFlow;
    /// <summary>
    /// Makes sure the close button and the Closed handler are wired only once, however many times
    /// the card is shown.
    /// </summary>
    private bool _shareQrCloseWired;
    /// <summary>The nested frame that ShowClassroomShareQr runs while the share QR card shows.</summary>
    private System.Windows.Threading.DispatcherFrame _shareQrFrame;

    private string GetEffectiveShareFolderPath()
    {
        if (!string.IsNullOrWhiteSpace(_shareFolderPath))
            return _shareFolderPath.Trim();
        // With no configured folder, the Desktop's UserFile subfolder is used.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "UserFile");
    }

    private void StopLanShareHost()
    {
        _shareFlow?.StopLanHost();
    }

    private void ShowClassroomShareQr(BitmapSource qr, string modeLabel)
    {
        if (ShareQrCard == null) return;

        if (!_shareQrCloseWired)
        {
            _shareQrCloseWired = true;
            BottomToolbarControl.WireButton(ShareQrCard.CloseButtonControl, OnClassroomShareQrCloseClick);
            // Hiding on window close ends the nested frame, so the blocked caller can return.
            Closed += (_, _) => HideClassroomShareQr();
        }

        ShareQrCard.QrSource = qr;
        ShareQrCard.ModeText = modeLabel;
        ShareQrCard.Caption = Localizer.GetString("share.qr_caption");
        ShareQrCard.Visibility = Visibility.Visible;
        PlaceClassroomQrCards();
        _shareQrFrame = new System.Windows.Threading.DispatcherFrame();
        // PushFrame does not return until _shareQrFrame.Continue is false, but input and rendering
        // keep being processed meanwhile.
        System.Windows.Threading.Dispatcher.PushFrame(_shareQrFrame);
    }

    private void HideClassroomShareQr()
    {
        if (ShareQrCard != null)
            ShareQrCard.Visibility = Visibility.Collapsed;
        PlaceClassroomQrCards();
        // Because the frame is nulled after ending it, repeated hides only collapse the card and
        // re-place the cards.
        if (_shareQrFrame == null)
            return;
        _shareQrFrame.Continue = false;
        _shareQrFrame = null;
    }

    private void OnClassroomShareQrCloseClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        HideClassroomShareQr();
    }

    /// <summary>
    /// Example: a toolbar 60 high with bottom margin 10 puts the share card at 78; a 200-high share
    /// card then puts the upload card at 78 + 200 + 12 = 290. Cards the user has placed are left
    /// alone.
    /// </summary>
    private void PlaceClassroomQrCards()
    {
        double qrBottom = 8;
        if (BottomToolbarHost is { IsVisible: true, ActualHeight: > 1 })
            qrBottom = BottomToolbarHost.ActualHeight + BottomToolbarHost.Margin.Bottom + 8;

        if (ShareQrCard != null
            && ShareQrCard.Visibility == Visibility.Visible
            && !ShareQrCard.IsUserPlaced)
        {
            ShareQrCard.Margin = new Thickness(0, 0, 28, qrBottom);
            // UpdateLayout refreshes ShareQrCard.ActualHeight before the upload card's offset is
            // computed from it.
            ShareQrCard.UpdateLayout();
        }

        if (UploadQrCard == null
            || UploadQrCard.Visibility != Visibility.Visible
            || UploadQrCard.IsUserPlaced)
            return;

        double uploadBottom = qrBottom;
        if (ShareQrCard is { Visibility: Visibility.Visible, IsUserPlaced: false, ActualHeight: > 1 })
            uploadBottom = qrBottom + ShareQrCard.ActualHeight + 12;

        UploadQrCard.Margin = new Thickness(0, 0, 28, uploadBottom);
    }

    private void SetupShareFlow()
    {
        _shareFlow = new ShareFlowCoordinator(new ShareFlowChrome(this));
    }

    private async void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks before SetupShareFlow has run do nothing.
        if (_shareFlow == null) return;
        await _shareFlow.StartAsync();
    }
}
