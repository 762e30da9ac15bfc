using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CalmeFen.Share;

/// <summary>
/// The Share button's flow: exports the board to a PDF in the share folder, then hands it out by a
/// QR code, over the LAN (<see cref="LanShareHost"/>) or through the cloud share service
/// (<see cref="ShareServiceConfig.ShareUploadUrl"/>), as the share mode says. The LAN host keeps
/// serving the last PDF until the next share or <see cref="StopLanHost"/>.
/// </summary>
internal sealed class ShareFlowCoordinator
{
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(120);

    private readonly IShareFlowChrome _chrome;
    private readonly LanShareHost _lanHost = new();
    private bool _busy;

    internal ShareFlowCoordinator(IShareFlowChrome chrome) => _chrome = chrome;

    internal void StopLanHost() => _lanHost.Stop();

    internal async Task StartAsync()
    {
        // A second press while a share is being prepared is ignored.
        if (_busy)
            return;
        _busy = true;
        Window? progress = null;
        var allowClose = false;
        var cancelled = false;
        var restoreAi = false;
        try
        {
            if (_chrome.IsDesktopMode)
                _chrome.RestoreFromDesktopMode();
            _chrome.EndYieldZOrder();
            restoreAi = _chrome.SuspendAi();

            var mode = _chrome.ShareMode;
            var modeLabel = Localizer.GetString(mode == ShareMode.Lan
                ? "settings.share_mode_lan"
                : "settings.share_mode_internet");
            string pdfPath;
            string url;
            try
            {
                progress = _chrome.CreateShareProgressWindow(
                    Localizer.GetString("message.sharing"), () => allowClose, () => cancelled = true);
                progress.Show();
                await Dispatcher.Yield();

                pdfPath = await ExportPdfAsync();
                if (cancelled)
                    return;
                url = mode == ShareMode.Lan
                    ? _lanHost.Start(await File.ReadAllBytesAsync(pdfPath), Path.GetFileName(pdfPath))
                    : await UploadPdfAsync(ShareServiceConfig.ShareUploadUrl, pdfPath, CancellationToken.None);
            }
            catch (Exception ex)
            {
                ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
                CrashLogger.LogException("ShareFlowCoordinator", ex);
                if (cancelled)
                    return;
                var message = mode == ShareMode.Lan
                    ? Localizer.GetString("message.share_lan_fail")
                    : ex.Message;
                _chrome.ShowPrompt(message, modeLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
            if (cancelled)
            {
                if (mode == ShareMode.Lan)
                    _lanHost.Stop();
                return;
            }

            var qr = ShareQrHelper.ComposeQrWithCenterIcon(ShareQrHelper.GenerateQrPngBytes(url, 10));
            if (restoreAi)
            {
                _chrome.ResumeAi(true);
                restoreAi = false;
            }
            _chrome.ActivateOwner();
            // The corner card stays until the user closes it; without it, a result window shows
            // the code and where the PDF was saved.
            if (!_chrome.TryShowCornerShareQr(qr, modeLabel))
                ShowResultWindow(qr, modeLabel, pdfPath);
        }
        finally
        {
            ShareDialogChrome.CloseProgressWindow(ref progress, ref allowClose);
            if (restoreAi)
                _chrome.ResumeAi(true);
            _busy = false;
        }
    }

    /// <summary>Exports the board into the share folder under a time-stamped name.</summary>
    private async Task<string> ExportPdfAsync()
    {
        var folder = _chrome.GetShareFolderPath();
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "board-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf");
        await _chrome.ExportPdfAsync(path);
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            throw new InvalidOperationException(Localizer.GetString("message.export_no_content"));
        return path;
    }

    /// <summary>
    /// Posts the PDF to the cloud share service (multipart field "file") and returns the download
    /// URL from its {"url"} answer; a refusal throws with the service's {"error"} text.
    /// </summary>
    internal static async Task<string> UploadPdfAsync(string uploadUrl, string pdfPath, CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = UploadTimeout };
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(pdfPath, cancellationToken));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(file, "file", Path.GetFileName(pdfPath));

        using var resp = await http.PostAsync(uploadUrl, form, cancellationToken).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        string? url = null, error = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                    url = u.GetString();
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    error = e.GetString();
            }
        }
        catch (JsonException)
        {
            // not JSON: reported below with the status
        }

        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(url))
            throw new IOException($"HTTP {(int)resp.StatusCode}: {error ?? resp.ReasonPhrase}");
        return url;
    }

    private void ShowResultWindow(BitmapSource qr, string modeLabel, string pdfPath)
    {
        var body = new StackPanel
        {
            Children =
            {
                new Image { Source = qr, Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock
                {
                    Text = Localizer.GetString("share.qr_caption"),
                    Foreground = _chrome.ShareResultHintForeground,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 0),
                },
                new TextBlock
                {
                    Text = pdfPath,
                    Foreground = _chrome.ShareResultPathForeground,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Margin = new Thickness(0, 6, 0, 0),
                },
            },
        };
        var ok = new Button { Content = Localizer.GetString("dialog.ok"), IsDefault = true };
        var win = _chrome.CreateShareResultWindow(modeLabel, body, ok);
        ok.Click += (_, _) => win.Close();
        _chrome.ShowModal(win);
    }
}
