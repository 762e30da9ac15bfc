/*
 * Declares what the share flow needs from its host: brushes and factories for progress and result
 * windows, a corner QR code, leaving desktop mode, the share mode and folder, PDF export, pausing
 * AI, prompts, modal dialogs, and activating the owner window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CalmeFen.Prompt;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;

namespace CalmeFen.Share;

internal interface IShareFlowChrome
{
    Window Owner { get; }

    Brush ShareResultHintForeground { get; }

    Brush ShareResultPathForeground { get; }

    Window CreateShareProgressWindow(string title, Func<bool> canClose, Action? onCancel = null);

    Window CreateShareResultWindow(string title, UIElement body, Button okButton);

    bool TryShowCornerShareQr(BitmapSource qr, string modeLabel);

    bool AllowSystemTouch { get; }

    bool IsDesktopMode { get; }

    void RestoreFromDesktopMode();

    ShareMode ShareMode { get; }

    string GetShareFolderPath();

    Task ExportPdfAsync(string path);

    void EndYieldZOrder();

    /// <summary>
    /// SuspendAi returns a bool of the same type as ResumeAi's restore parameter, so a caller can
    /// pass that value back when it resumes.
    /// </summary>
    bool SuspendAi();

    void ResumeAi(bool restore);

    void ShowPrompt(string message, string title, MessageBoxButton button, MessageBoxImage image, PromptVisualTone tone = PromptVisualTone.Standard);

    void ShowModal(Window dialog);

    void ActivateOwner();
}
