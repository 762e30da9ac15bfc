using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace CalmeFen.AiAnswer;

/// <summary>The window's state fields, its Win32 calls, and its placement beside the main window.</summary>
public partial class AiAnswerToolWindow
{
    private const int WM_SYSCOMMAND = 0x0112;
    private const uint SC_MAXIMIZE = 0xF030;
    private const uint SC_MINIMIZE = 0xF020;
    private const int GWL_STYLE = -16;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern nint GetSystemMenu(nint hwnd, bool revert);

    [DllImport("user32.dll")]
    private static extern bool RemoveMenu(nint menu, uint position, uint flags);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(nint hwnd, bool enable);

    [DllImport("user32.dll", EntryPoint = "ShowCursor")]
    private static extern int NativeShowCursor(bool show);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Win32Point point);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    private string _portalUrl;
    private string _titleModelKey;
    private string? _titleDisplayName;
    private Rect? _lastUserBounds;
    private DispatcherTimer? _pasteStatusTimer;
    private bool _meetingSplitActive;
    private bool _allowCloseForShutdown;
    private bool _webViewReady;
    private bool _webViewInitInProgress;
    private bool _webViewNavigationHooked;
    private bool _webViewProcessFailedHooked;
    private bool _pasteBridgeHooked;
    private bool _portalNavigated;
    private ulong? _webNavigationId;
    private int _syncWebViewSeq;

    /// <summary>Fit the page to the window before showing it; set for a window restored onto its monitor.</summary>
    private bool _fitBeforeShow;

    /// <summary>How the window was asked to open: shown at once, and whether it asks the idle prompt itself.</summary>
    private OpenContext? _context;

    /// <summary>Set once the program (or the user) has sent in the chat, so the idle prompt is not sent over it.</summary>
    private bool _autoSendSuppressed;

    /// <summary>Whether pasting to the board takes the reply's images, and whether it takes only them.</summary>
    private bool _canvasPasteImages;
    private bool _canvasPasteImagesOnly;

    private sealed record OpenContext(bool Show, bool AutoAskInIdle);

    /// <summary>The page of the meeting split, while the split is active.</summary>
    private CoreWebView2? _meetingSplitCore => _meetingSplitActive ? WebView.CoreWebView2 : null;

    private string? _meetingSplitSource => _meetingSplitCore?.Source;

    /// <param name="canvasOpen">Paste the reply's images to the board as well as its text.</param>
    /// <param name="docRef">Paste only the images.</param>
    internal void SetCanvasPasteImages(bool canvasOpen, bool docRef)
    {
        _canvasPasteImages = canvasOpen;
        _canvasPasteImagesOnly = docRef;
    }

    private void SuppressAutoSendAsUserTyped() => _autoSendSuppressed = true;

    private void ShowWindow(bool show, bool reuseOffScreenPlacement, bool activate = true)
    {
        if (!show)
        {
            HideForUserDismissal();
            return;
        }

        if (reuseOffScreenPlacement)
            TryShowBackFromOffScreenIfNeeded();
        if (activate)
        {
            ShowForUser();
            return;
        }

        ShowActivated = false;
        try
        {
            Show();
        }
        finally
        {
            ShowActivated = true;
        }

        ScheduleSyncWebViewToHostAfterShow();
    }

    /// <summary>A minimized or parked window comes back to normal state at its last bounds or centred.</summary>
    private void TryShowBackFromOffScreenIfNeeded()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        if (Left > -10000 && Top > -10000)
            return;
        ApplyShowBounds(Application.Current?.MainWindow);
        ClampHeightToKeepMainToolbarVisible();
    }

    /// <summary>Once layout settles, raises this window above the main window (its owner) without moving it.</summary>
    private void RestackWindowRelativeToMainWindowDeferred()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsVisible)
                return;
            nint hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != nint.Zero)
                SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0, 0x0001 /*SWP_NOSIZE*/ | 0x0002 /*SWP_NOMOVE*/ | 0x0010 /*SWP_NOACTIVATE*/);
        }), DispatcherPriority.ApplicationIdle);
    }

    private void TryRestackMeetingSplitSoon()
    {
        if (_meetingSplitActive && IsHitTestVisible)
            RestackWindowRelativeToMainWindowDeferred();
    }

    /// <summary>Zooms the page out so its full width fits the host; never zooms in.</summary>
    private async Task TryFitWebPageExtentsToView()
    {
        if (WebView.CoreWebView2 is null || WebViewHost.ActualWidth <= 0)
            return;
        try
        {
            string raw = await WebView.ExecuteScriptAsync("document.documentElement.scrollWidth").ConfigureAwait(true);
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double pageWidth)
                && pageWidth > WebViewHost.ActualWidth)
                WebView.ZoomFactor = Math.Max(0.25, WebViewHost.ActualWidth / pageWidth);
        }
        catch
        {
        }
    }

    /// <summary>
    /// For a window opened to ask at once: when the page has loaded and nothing was sent meanwhile,
    /// pastes the explain prompt into the chat without sending it.
    /// </summary>
    private async Task EnsureIdleAiPromptInjectedAfterWebReadyAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while ((!_webViewReady || _webNavigationId.HasValue) && DateTime.UtcNow < deadline)
            await Task.Delay(200).ConfigureAwait(true);
        if (!_webViewReady || _autoSendSuppressed)
            return;
        await PasteAndSendToWebViewAsync(Localizer.GetString("ai_answer.web_explain_prompt"), (System.Drawing.Bitmap?)null, sendAfterPaste: false).ConfigureAwait(true);
    }

    /// <summary>Each frame of the page gets the selection bridge too; the list drops frames as they go.</summary>
    private void OnAiWebFrameCreated(object? sender, CoreWebView2FrameCreatedEventArgs e)
    {
        CoreWebView2Frame frame = e.Frame;
        _aiWebFrames.Add(frame);
        frame.Destroyed += (_, _) => _aiWebFrames.Remove(frame);
        frame.NavigationCompleted += async (_, _) =>
        {
            try
            {
                await frame.ExecuteScriptAsync(CaptureBlurSelectionScript).ConfigureAwait(true);
            }
            catch
            {
                // The frame may be gone already.
            }
        };
    }
}
