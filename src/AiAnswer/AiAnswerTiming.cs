/*
 * Holds the millisecond delays, poll intervals, timeouts and retry counts for the web and Doubao
 * answer paths, grouped by path. The z-order yield is a static readonly TimeSpan because a
 * TimeSpan cannot be a const.
 */
using System;

namespace CalmeFen.AiAnswer;

/// <summary>AI 答题与豆包投递等待时长（毫秒），集中管理避免同值散落多文件。</summary>
public static class AiAnswerTiming
{
    /// <summary>Web 路径：粘贴前等待输入框获得焦点的延迟。</summary>
    public const int WebPasteFocusDelayMs = 320;

    /// <summary>Web 路径：粘贴文本后延迟再发 Enter。</summary>
    public const int WebEnterAfterPasteDelayMs = 3000;

    /// <summary>Web 路径：文本粘贴并 Enter 之后，再粘贴/发送图片的延迟。</summary>
    public const int WebImageAfterTextPasteDelayMs = 800;

    public const int MeetExplainMinWaitMs = 400;
    public const int MeetExplainPollMs = 400;
    public const int MeetExplainStableMs = 2500;
    /// <summary>
    /// 30_000 ms is 30 seconds, twelve times the 2500 ms stable window.
    /// </summary>
    public const int MeetExplainTimeoutMs = 30_000;

    public const int DoubaoExternalPasteDelayMs = 350;
    public const int DoubaoExternalEnterAfterPasteDelayMs = 200;
    /// <summary>应用路径：粘贴文本并 Enter 之后，再粘贴/发送图片的延迟。</summary>
    public const int DoubaoImageAfterTextPasteDelayMs = 800;
    public const int DoubaoActivateNoHotkeySleepMs = 200;
    public const int DoubaoBeforeHotkeySleepMs = 500;
    public const int DoubaoHotkeyVerifyDelayMs = 1000;
    public const int DoubaoLaunchPollIntervalMs = 200;
    /// <summary>
    /// 15000 ms at the 200 ms poll interval allows 75 polls.
    /// </summary>
    public const int DoubaoLaunchWaitTimeoutMs = 15000;
    public const int DoubaoAfterFreshLaunchSleepMs = 2000;

    /// <summary>豆包窗口让出置顶层级的时长。</summary>
    public static readonly TimeSpan DoubaoYieldZOrderDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Eight attempts spaced 250 ms apart span about 2 seconds, before the 500 ms sleep that
    /// follows.
    /// </summary>
    public const int DoubaoCloseMainWindowAttempts = 8;
    public const int DoubaoCloseMainWindowPollMs = 250;
    public const int DoubaoAfterCloseMainWindowSleepMs = 500;
}
