using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalmeFen.Prompt;
using CalmeFen.Share;
using Button = System.Windows.Controls.Button;

namespace CalmeFen;

// The meeting's Share button: the meeting pages go out as a PDF through the share flow
// (ShareFlowCoordinator), over the LAN or through the cloud share service as the share mode says,
// and the link stays on the share QR card until it is closed.
public partial class MeetingWindow
{
    /// <summary>Sharing needs a verified board, as the live view does.</summary>
    private async void StartMeetingShare()
    {
        if (!_allowSystemTouch)
            return;
        CloseMoreMenu();
        _shareFlow ??= new ShareFlowCoordinator(new MeetingShareFlowChrome(this));
        await _shareFlow.StartAsync().ConfigureAwait(true);
    }

    /// <summary>Every meeting page as it is drawn for its thumbnail, at the canvas size with its width held to 1920 pixels.</summary>
    private async Task ExportMeetingPdfAsync(string path)
    {
        PersistCurrentMeetingPage(true);
        var (cw, ch) = GetMeetingCanvasSize();
        var scale = Math.Min(1.0, 1920 / cw);
        var pixW = Math.Max(1, (int)Math.Round(cw * scale));
        var pixH = Math.Max(1, (int)Math.Round(ch * scale));
        var pages = new List<BoardPdfPage>(MeetingPageCount);
        for (var i = 0; i < MeetingPageCount; i++)
        {
            var bmp = RenderMeetingStrokesToBitmap(_meetingPages.StrokesOn(i), cw, ch, pixW, pixH)!;
            var bgra = new byte[pixW * pixH * 4];
            bmp.CopyPixels(bgra, pixW * 4, 0);
            // The page is opaque (drawn on white), so premultiplied BGRA is plain RGB.
            var rgb = new byte[pixW * pixH * 3];
            for (int p = 0, q = 0; p < bgra.Length; p += 4, q += 3)
            {
                rgb[q] = bgra[p + 2];
                rgb[q + 1] = bgra[p + 1];
                rgb[q + 2] = bgra[p];
            }
            pages.Add(new BoardPdfPage(pixW, pixH, rgb));
        }

        await Task.Run(() =>
        {
            using var file = File.Create(path);
            BoardPdfWriter.Write(file, pages);
        });
    }

    /// <summary>
    /// Does not return until the card is hidden: PushFrame runs a nested message loop that only
    /// HideMeetingShareQr ends.
    /// </summary>
    private void ShowMeetingShareQr(BitmapSource qr, string modeLabel)
    {
        if (!_shareQrCloseWired)
        {
            _shareQrCloseWired = true;
            BottomToolbarControl.WireButton(ShareQrCard.CloseButtonControl, (_, e) =>
            {
                e.Handled = true;
                HideMeetingShareQr();
            });
            Closed += (_, _) => HideMeetingShareQr();
        }

        ShareQrCard.QrSource = qr;
        ShareQrCard.ModeText = modeLabel;
        ShareQrCard.Caption = Localizer.GetString("share.qr_caption");
        ShareQrCard.Visibility = Visibility.Visible;
        UpdateSignatureStage();
        _shareQrFrame = new DispatcherFrame();
        Dispatcher.PushFrame(_shareQrFrame);
    }

    private void HideMeetingShareQr()
    {
        if (ShareQrCard != null)
            ShareQrCard.Visibility = Visibility.Collapsed;
        UpdateSignatureStage();
        if (_shareQrFrame == null)
            return;
        _shareQrFrame.Continue = false;
        _shareQrFrame = null;
    }

    /// <summary>Gives the share flow what it needs from the meeting window, in the meeting's glass dialogs.</summary>
    private sealed class MeetingShareFlowChrome : IShareFlowChrome
    {
        private readonly MeetingWindow _w;

        public MeetingShareFlowChrome(MeetingWindow w) => _w = w;

        private static MainWindow? Main => Application.Current?.MainWindow as MainWindow;

        public Window Owner => _w;
        public Brush ShareResultHintForeground => MeetingGlassDialog.LabelBrush;
        public Brush ShareResultPathForeground => MeetingGlassDialog.LabelBrush;

        public Window CreateShareProgressWindow(string title, Func<bool> canClose, Action? onCancel = null) =>
            MeetingGlassDialog.CreateProgress(_w, title, canClose, null, onCancel);

        public Window CreateShareResultWindow(string title, UIElement body, Button okButton) =>
            MeetingGlassDialog.CreateResult(_w, title, body, okButton);

        /// <summary>False only when the window has no share card, so the flow shows its result window.</summary>
        public bool TryShowCornerShareQr(BitmapSource qr, string modeLabel)
        {
            if (_w.ShareQrCard == null)
                return false;
            _w.ShowMeetingShareQr(qr, modeLabel);
            return true;
        }

        public bool AllowSystemTouch => _w._allowSystemTouch;
        public bool IsDesktopMode => _w._meetingDesktopOverlay;
        public void RestoreFromDesktopMode() => _w.LeaveMeetingDesktopOverlay();
        public ShareMode ShareMode => _w._shareMode;
        public string GetShareFolderPath() => _w._shareFolderPath;
        public Task ExportPdfAsync(string path) => _w.ExportMeetingPdfAsync(path);
        public void EndYieldZOrder() => Main?.EndYieldZOrderToDoubaoPartner();
        public bool SuspendAi() => Main?.SuspendAiAnswerWindowForModal() == true;
        public void ResumeAi(bool restore) => Main?.ResumeAiAnswerWindowAfterModal(restore);

        public void ShowPrompt(string message, string title, MessageBoxButton button, MessageBoxImage image,
            PromptVisualTone tone = PromptVisualTone.Standard) =>
            MeetingGlassPrompt.ShowOk(_w, title, message);

        public void ShowModal(Window dialog) => dialog.ShowDialog();

        public void ActivateOwner()
        {
            try
            {
                if (_w.IsVisible) _w.Activate();
            }
            catch { /* a failed focus change never breaks the share flow */ }
        }
    }
}
