using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalmeFen.Prompt;
using CalmeFen.Share;

namespace CalmeFen;

// The chrome bar's and edge rail's Share: the meeting pages as a PDF, handed out by the share flow;
// the chrome bar's Save file keeps that PDF in the share folder.
public partial class MeetingWindow
{
    /// <summary>Sharing needs a verified board, as the live view does (the edge rail's Share is disabled without one).</summary>
    private async void ShareMeeting()
    {
        if (!_allowSystemTouch)
            return;
        CloseMoreMenu();
        _shareFlow ??= new ShareFlowCoordinator(new MeetingShareFlowChrome(this));
        await _shareFlow.StartAsync();
    }

    /// <summary>The chrome bar's Save file: the meeting pages, as the Share exports them, to a PDF in the share folder.</summary>
    private async void SaveMeetingFile()
    {
        if (_meetingSaveInProgress)
            return;
        _meetingSaveInProgress = true;
        CloseMoreMenu();
        var title = Localizer.GetString("meeting.chrome.save_file");
        try
        {
            var path = System.IO.Path.Combine(CrashLogger.ResolveShareOutputDirectory(_shareFolderPath),
                "board-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
            await ExportMeetingPdfAsync(path);
            MeetingGlassPrompt.ShowOk(this, title, string.Format(Localizer.GetString("upload.file_saved"), path));
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Meeting: save file", ex);
            MeetingGlassPrompt.ShowOk(this, title, ex.Message);
        }
        finally
        {
            _meetingSaveInProgress = false;
        }
    }

    /// <summary>
    /// Does not return until the card is hidden: PushFrame runs a nested message loop that ends
    /// only when HideMeetingShareQr clears the frame.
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
        PlaceShareQrCards();
        _shareQrFrame = new DispatcherFrame();
        Dispatcher.PushFrame(_shareQrFrame);
    }

    private void HideMeetingShareQr()
    {
        ShareQrCard.Visibility = Visibility.Collapsed;
        if (_shareQrFrame == null)
            return;
        _shareQrFrame.Continue = false;
        _shareQrFrame = null;
    }

    /// <summary>Writes every meeting page, on white at the canvas's size held to 1920 pixels wide, to a PDF.</summary>
    private async Task ExportMeetingPdfAsync(string path)
    {
        PersistCurrentMeetingPage();
        var (cw, _) = GetMeetingCanvasSize();
        var pages = new List<BoardPdfPage>(MeetingPageCount);
        for (var i = 0; i < MeetingPageCount; i++)
        {
            // Drawn on white, so opaque.
            if (RenderMeetingPageThumbnail(i, Math.Min(1920, cw)) is { } bmp)
                pages.Add(BoardPdfPage.FromOpaque(bmp));
        }

        await Task.Run(() =>
        {
            using var file = System.IO.File.Create(path);
            BoardPdfWriter.Write(file, pages);
        });
    }

    /// <summary>Gives the share flow what it needs from the meeting window, in the meeting's glass style.</summary>
    private sealed class MeetingShareFlowChrome : IShareFlowChrome
    {
        private readonly MeetingWindow _w;

        public MeetingShareFlowChrome(MeetingWindow w) => _w = w;

        public Window Owner => _w;
        public Brush ShareResultHintForeground => MeetingGlassDialog.LabelBrush;
        public Brush ShareResultPathForeground => MeetingGlassDialog.LabelBrush;

        public Window CreateShareProgressWindow(string title, Func<bool> canClose, Action? onCancel = null) =>
            MeetingGlassDialog.CreateProgress(_w, title, canClose, null, onCancel);

        public Window CreateShareResultWindow(string title, UIElement body, Button okButton) =>
            MeetingGlassDialog.CreateResult(_w, title, body, okButton);

        public bool TryShowCornerShareQr(BitmapSource qr, string modeLabel)
        {
            _w.ShowMeetingShareQr(qr, modeLabel);
            return true;
        }

        public bool AllowSystemTouch => _w._allowSystemTouch;
        public bool IsDesktopMode => _w._meetingDesktopOverlay;
        public void RestoreFromDesktopMode() => _w.LeaveMeetingDesktopOverlay();
        public ShareMode ShareMode => _w._shareMode;
        public string GetShareFolderPath() => _w._shareFolderPath;
        public Task ExportPdfAsync(string path) => _w.ExportMeetingPdfAsync(path);

        // The AI answer window (the explain pair's left pane) is the main window's.
        private static MainWindow? Main => Application.Current?.MainWindow as MainWindow;
        public void EndYieldZOrder() => Main?.EndYieldZOrderToDoubaoPartner();
        public bool SuspendAi() => Main?.SuspendAiAnswerWindowForModal() == true;
        public void ResumeAi(bool restore) => Main?.ResumeAiAnswerWindowAfterModal(restore);

        public void ShowPrompt(string message, string title, MessageBoxButton button, MessageBoxImage image,
            PromptVisualTone tone = PromptVisualTone.Standard) =>
            MeetingGlassPrompt.ShowOk(_w, title, message);

        public void ShowModal(Window dialog)
        {
            dialog.Owner = _w;
            dialog.ShowDialog();
        }

        public void ActivateOwner()
        {
            if (_w.IsVisible)
                _w.Activate();
        }
    }
}
