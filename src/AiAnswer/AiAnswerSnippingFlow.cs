/*
 * Decides, in a fixed order, what a single capture trigger should do, and hands every window and
 * overlay action to the injected chrome interface. Each gate that handles the request returns
 * early. As a result, at most one of these runs per call: existing-overlay handling, hiding,
 * Doubao snipping or web snipping.
 */
namespace CalmeFen.AiAnswer;

/// <summary>
/// 托盘 / 系统触摸与顶栏 AI 钮共用的截题入口：已有覆盖层处理 →（可选）收起已显示的 AI 窗 → 预载 → 豆包截题或网页截题。
/// </summary>
internal sealed class AiAnswerSnippingFlow
{
    private readonly IAiAnswerSnippingChrome _chrome;

    public AiAnswerSnippingFlow(IAiAnswerSnippingChrome chrome)
    {
        _chrome = chrome;
    }

    /// <param name="showWindowOnTapWithoutDrag">点击但无拖动时的处理方式，传给覆盖层与截题流程。</param>
    /// <param name="toggleHideWhenWindowVisible">若 AI 窗已显示，则将其收起，不再进入截屏。</param>
    /// <param name="confirmBeforeCapture">截屏前是否需要确认。</param>
    /// <param name="requireSystemTouch">是否要求允许系统触摸。</param>
    public void Run(bool showWindowOnTapWithoutDrag = false, bool toggleHideWhenWindowVisible = false, bool confirmBeforeCapture = false, bool requireSystemTouch = true)
    {
        if (requireSystemTouch && !_chrome.AllowSystemTouch)
            return;

        // 先于「收起已显示的 AI 窗」处理覆盖层。
        if (_chrome.TryHandleExistingOverlay(confirmBeforeCapture, showWindowOnTapWithoutDrag))
            return;

        // Doubao's own toggle gets the first chance. The AI window is checked only if that toggle
        // did not act.
        if (toggleHideWhenWindowVisible && _chrome.TryToggleHideDoubaoIfVisible())
            return;

        if (toggleHideWhenWindowVisible && _chrome.IsAiWindowShownToUser)
        {
            // A failure while hiding is swallowed, and the call still returns without starting a
            // capture.
            try
            {
                _chrome.HideAiWindowForDismissal();
            }
            catch
            {
            }

            return;
        }

        _chrome.EnsurePreloaded();

        if (_chrome.IsDoubaoModel)
        {
            _chrome.StartDoubaoSnipping(showWindowOnTapWithoutDrag, confirmBeforeCapture);
            return;
        }

        // Web snipping needs the WebView2 runtime. If this check returns false, the call ends
        // without capturing.
        if (!WebView2RuntimeHelper.EnsureAvailableOrOfferInstall(_chrome.Owner))
            return;

        _chrome.StartWebSnipping(showWindowOnTapWithoutDrag, confirmBeforeCapture);
    }
}
