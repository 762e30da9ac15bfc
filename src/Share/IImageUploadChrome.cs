/*
 * Declares what the image upload flow needs from its host: owner window and dispatcher, inserting
 * received images or text on the canvas, the share folder, pausing and resuming AI, prompts and
 * modal dialogs, and showing or hiding the upload QR code.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalmeFen.Prompt;

namespace CalmeFen.Share;

internal interface IImageUploadChrome
{
    Window Owner { get; }

    Dispatcher Dispatcher { get; }

    bool CanAcceptCanvasDrop();

    void ResetPlacementSerial();

    bool InsertImage(byte[] data);

    bool InsertText(string text);

    string GetShareFolderPath();

    void EndYieldZOrder();

    bool SuspendAi();

    void ResumeAi(bool restore);

    void ShowPrompt(string message, string title, MessageBoxButton button, MessageBoxImage image, PromptVisualTone tone = PromptVisualTone.Standard);

    bool ShowActionOk(string message);

    void ShowModal(Window dialog);

    bool IsUploadQrVisible { get; }

    void ShowUploadQr(BitmapSource qr);

    void HideUploadQr();
}
