/*
 * Declares what the AI-answer snipping flow needs from its host window: touch policy, handling an
 * overlay that is already open, showing, hiding and preloading the AI window, and starting a snip
 * by the Doubao path or the web path.
 */
using System.Windows;

namespace CalmeFen.AiAnswer;

internal interface IAiAnswerSnippingChrome
{
    bool AllowSystemTouch { get; }

    bool TryHandleExistingOverlay(bool confirmBeforeCapture, bool showWindowOnTapWithoutDrag);

    bool TryToggleHideDoubaoIfVisible();

    bool IsAiWindowShownToUser { get; }

    void HideAiWindowForDismissal();

    void EnsurePreloaded();

    bool IsDoubaoModel { get; }

    /// <summary>
    /// This takes the same two flags as StartWebSnipping, but in the opposite order, so check
    /// argument positions when calling either one.
    /// </summary>
    void StartDoubaoSnipping(bool showWindowOnTapWithoutDrag, bool confirmBeforeCapture);

    Window Owner { get; }

    void StartWebSnipping(bool showWindowOnTapWithoutDrag, bool confirmBeforeCapture);
}
