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
    private ulong? _webNavigationId;
    private int _syncWebViewSeq;

    /// <summary>Set once the program (or the user) has sent in the chat.</summary>
    private bool _autoSendSuppressed;

    /// <summary>Whether pasting to the board takes the reply's images, and whether it takes only them.</summary>
    private bool _canvasPasteImages;
    private bool _canvasPasteImagesOnly;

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
