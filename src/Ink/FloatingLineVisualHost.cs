/*
 * Shows in-progress ("wet") ink for up to two strokes at once. Each slot is a HostVisual whose
 * content is built on a separate ink dispatcher through a VisualTarget, and the host visuals are
 * mounted either as this element's own visual children or inside a container handed to an
 * XsInkCanvas. UI-thread methods acquire, flip and release slots under _slotLock, moving each slot
 * between Idle, Drawing and Transitioning. Ink-thread methods draw per-session containers under
 * _sessionDrawLock: finished point batches become permanent visuals, and the newest points are
 * redrawn into two alternating tail buffers. A wet-to-dry handoff clips a slot's HostVisual to
 * nothing, waits for render passes, removes the handed-off visuals on the ink thread, unclips, and
 * then returns the slot to Idle or Drawing before invoking a callback. A per-slot generation
 * number lets each step of that chain detect that it has been superseded or that the host has shut
 * down.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalmeFen.Ink;

/// <summary>
/// 湿墨绘制宿主。默认 <see cref="WetInkMountMode.OverlaySibling"/>；主程序使用
/// <see cref="WetInkMountMode.InkPresenter"/> 将湿层挂到 <see cref="XsInkCanvas"/> 的 InkPresenter 内部。
/// 多笔画：每个 <see cref="Session"/> 一个子根 + 顶层 <see cref="HostVisual"/> 双缓冲，防相邻笔共享位图背板。
/// </summary>
public sealed partial class FloatingLineVisualHost : FrameworkElement
{
    /// <summary>
    /// The code assumes exactly two slots. The other slot is computed as 1 - slot in several
    /// places, and the release-all path clears slots 0 and 1 by index.
    /// </summary>
    public const int MaxConcurrentWetStrokeSlots = 2;

    /// <summary>
    /// 湿→干交接裁空前的延时（毫秒），上限 120ms；用于让新位图先 Render 完成；过短易闪洞，过长会等第二次 RenderComplete。
    /// 默认 0：立刻裁空。
    /// </summary>
    public static double WetHandoffCrossfadeMilliseconds { get; set; } = 0;

    /// <summary>
    /// 裁空之前额外等待多少次 UI <c>RenderComplete</c>。默认 <c>0</c>：立刻裁空；可试 <c>1 或 2</c> 让新位图先 Render 完成。
    /// </summary>
    public static int WetHandoffPreClipUiRenderCompletes { get; set; } = 0;

    /// <summary>UI 等 ink-only RC 的上限；超时则强制 Clip=null，避免 pending 顶住第二次 RC（防黑屏/卡死）</summary>
    public static int WetHandoffUiRenderCompleteWatchdogMs { get; set; } = 250;

    /// <summary>
    /// 仅对「湿→干交接」启用的计时日志。
    /// 重点看连续行：<c>ep=</c> + <c>slot=</c> + <c>CLIP_ON→CLIP_OFF</c> + <c>gen=</c> —
    /// 其中 <c>visible_gap_ms</c> 可粗量化「裁空期」多长，<c>HANDOFF_START</c>→<c>END</c> 是否够短。
    /// 另带 <c>UI/Ink</c> 线程标签与 <c>BeginWetToDry entered</c>（见下方）。
    /// </summary>
    public static bool LogWetHandoffTiming { get; set; } = false;

    /// <summary>
    /// This counter is incremented with Interlocked once per started handoff. It is only used to
    /// tag hole-timing log lines with ep=, so the lines of one handoff can be grouped.
    /// </summary>
    private static int _wetHandoffHoleEpisode;

    /// <summary>
    /// Indexed by slot. The HostVisuals are created on the UI thread and read on the ink thread
    /// with Volatile.Read. The VisualTargets and their root containers in the next two arrays are
    /// created and released only on the ink thread.
    /// </summary>
    private readonly HostVisual[] _hostVisuals = new HostVisual[MaxConcurrentWetStrokeSlots];
    private readonly VisualTarget?[] _visualTargets = new VisualTarget?[MaxConcurrentWetStrokeSlots];
    private readonly ContainerVisual?[] _rootContainers = new ContainerVisual?[MaxConcurrentWetStrokeSlots];
    /// <summary>
    /// Maps an ink session id to its own ContainerVisual, which sits under the root container of
    /// the slot the session is bound to. It is guarded by _sessionDrawLock, together with the three
    /// other session dictionaries.
    /// </summary>
    private readonly Dictionary<int, ContainerVisual> _sessionRoots = new();

    /// <summary>前缀按批量满 <c>8</c> 点提交；热尾用交替缓冲避免半帧空白。</summary>
    internal const int WetInkPrefixBatchSize = 8;

    /// <summary>热尾每次重画的末尾点数。</summary>
    internal static int WetInkTailPointWindow => 12;

    /// <summary>
    /// Tail buffers alternate. Each redraw renders into the hidden buffer, adds it to the session
    /// root, and only then removes the previously visible one, so no frame can show the session
    /// without a tail.
    /// </summary>
    private sealed class SessionTailDoubleBufferState
    {
        public readonly DrawingVisual[] Buffers = new DrawingVisual[2];
        /// <summary>
        /// True once the buffer at VisibleBufferIndex has been added to the session root. A tail is
        /// treated as "old" and swapped out only when this flag is set.
        /// </summary>
        public bool VisibleBufferOnTree;

        /// <summary>当前对用户可见的热尾缓冲；<c>-1</c> 表示尚无热尾绘制。</summary>
        public int VisibleBufferIndex = -1;
    }

    private readonly Dictionary<int, SessionTailDoubleBufferState> _sessionTailDoubleBuffer = new();
    /// <summary>
    /// Per session, this is the count of leading points already committed as permanent prefix
    /// visuals. The next tail redraw starts one point before this index, and the value drops back
    /// to 0 on the highlighter path.
    /// </summary>
    private readonly Dictionary<int, int> _sessionStableEnd = new();
    /// <summary>
    /// Guards _sessionRoots, _sessionTailDoubleBuffer, _sessionStableEnd and _sessionSlots. No
    /// method here holds this lock and _slotLock at the same time. Callers needing both, such as
    /// DrawSessionOnInkThread and AfterUiSecondRenderComplete, take them one after the other.
    /// </summary>
    private readonly object _sessionDrawLock = new();
    /// <summary>
    /// Guards the slot phases, generations, resume and suppress flags, _activeDrawSlot and
    /// _handoffSessionIds. These are written from both the UI thread and the ink thread.
    /// </summary>
    private readonly object _slotLock = new();
    private readonly SlotPhase[] _slotPhase = new SlotPhase[MaxConcurrentWetStrokeSlots];
    /// <summary>
    /// Bumped when a handoff starts, on Shutdown, and when applying the zero clip fails. Every
    /// handoff step compares the value it captured against this one, and aborts once the slot has
    /// moved on.
    /// </summary>
    private readonly int[] _wetHandoffGeneration = new int[MaxConcurrentWetStrokeSlots];
    /// <summary>
    /// Set when a new stroke acquires a slot that is still Transitioning. The handoff then ends
    /// with the slot in Drawing instead of Idle.
    /// </summary>
    private readonly bool[] _resumeDrawingAfterHandoff = new bool[MaxConcurrentWetStrokeSlots];
    /// <summary>
    /// Set when drawing is flipped away from a slot at handoff start. While set, ink-thread
    /// presents to the slot return early, and ResolveDrawSlotUnlocked chooses the other slot.
    /// </summary>
    private readonly bool[] _suppressPresentOnSlot = new bool[MaxConcurrentWetStrokeSlots];
    /// <summary>
    /// Sessions currently being handed off. DrawSessionOnInkThread skips them, so late points
    /// cannot redraw visuals that the handoff is about to remove.
    /// </summary>
    private readonly HashSet<int> _handoffSessionIds = new();
    /// <summary>
    /// Binding made on a session's first draw. It decides which slot's root container holds the
    /// session, and whether a finished handoff should leave the slot in Drawing.
    /// </summary>
    private readonly Dictionary<int, int> _sessionSlots = new();
    /// <summary>
    /// The single full-stroke visual per slot used by the slot-present path (PresentFromInkThread),
    /// as opposed to the per-session path.
    /// </summary>
    private readonly DrawingVisual?[] _slotPresentVisuals = new DrawingVisual?[MaxConcurrentWetStrokeSlots];

    /// <summary>
    /// Transitions: Idle becomes Drawing through AcquireHostForNewStroke, TryPromoteIdleToDrawing
    /// or a session's first draw. Drawing becomes Transitioning only in BeginWetToDryTransition.
    /// Transitioning becomes Idle or Drawing when the handoff chain finishes, or Idle on a clip
    /// failure or Shutdown.
    /// </summary>
    private enum SlotPhase : byte
    {
        Idle,
        Drawing,
        Transitioning,
    }

    private enum WetInkMountMode : byte
    {
        OverlaySibling,
        InkPresenter,
    }

    /// <summary>
    /// Starts as OverlaySibling. AttachToInkPresenter switches it to InkPresenter, and nothing in
    /// this class switches it back.
    /// </summary>
    private WetInkMountMode _mountMode = WetInkMountMode.OverlaySibling;
    private XsInkCanvas? _presenterCanvas;
    private ContainerVisual? _presenterRoot;
    /// <summary>
    /// True while both host visuals are this element's visual and logical children.
    /// VisualChildrenCount and ArrangeOverride depend on it.
    /// </summary>
    private bool _overlayMounted;
    private bool _presenterRootAttached;
    /// <summary>
    /// Records whether the root was last attached with highlighter attributes. A non-forced
    /// reattach happens only when the current attributes differ from this.
    /// </summary>
    private bool _presenterAttachedIsHighlighter;
    /// <summary>
    /// Volatile because it is read on both threads. It stays null until AttachInkThread, and most
    /// entry points return early while it is null.
    /// </summary>
    private volatile InkPreviewDispatcherManager? _inkMgr;

    /// <summary>
    /// Frozen so the same geometry can be assigned from any handoff. A zero-size rectangle clip
    /// hides a whole slot without touching its contents.
    /// </summary>
    private static readonly RectangleGeometry FrozenZeroClip = CreateFrozenZeroClip();

    /// <summary>
    /// Session ids must be positive. Zero and negative ids are rejected by every session entry
    /// point.
    /// </summary>
    public static bool IsValidInkSessionId(int inkSessionId) =>
        inkSessionId > 0;

    /// <summary>
    /// Accepts only 0 and 1. For example, -1 and 2 both fail.
    /// </summary>
    public static bool IsValidHandoffSlot(int hostSlot) =>
        hostSlot is >= 0 and < MaxConcurrentWetStrokeSlots;

    private static RectangleGeometry CreateFrozenZeroClip()
    {
        var clip = new RectangleGeometry(new Rect(0, 0, 0, 0));
        clip.Freeze();
        return clip;
    }

    public static void LogWetHandoffHole(string message)
    {
        // Logging costs nothing unless LogWetHandoffTiming is turned on.
        if (!LogWetHandoffTiming)
            return;

        Debug.WriteLine(message);
    }

    private static void WetHandoffTrace(long traceTick0, int slot, int gen, string thread, string message)
    {
        if (!LogWetHandoffTiming)
            return;

        // Produces lines such as "UI +12ms slot=0 gen=3 ...". The elapsed time is measured from
        // the tick captured when the handoff began.
        Debug.WriteLine(
            thread + " +" + (Environment.TickCount64 - traceTick0) + "ms slot=" + slot + " gen=" + gen + " " + message);
    }

    /// <summary>
    /// The slot that new strokes prefer. It moves to the other slot when its slot starts a handoff,
    /// and is reset to 0 by the reset and shutdown paths.
    /// </summary>
    private int _activeDrawSlot;

    public FloatingLineVisualHost()
    {
        // Not hit-testable, so pen and mouse input pass through to whatever lies beneath. Clipping
        // to bounds keeps wet ink inside the element.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        ClipToBounds = true;
    }

    /// <summary>
    /// In presenter mode this reports 0 children, because the host visuals then live in
    /// _presenterRoot and not under this element.
    /// </summary>
    protected override int VisualChildrenCount => _overlayMounted && _hostVisuals[0] is not null
        ? MaxConcurrentWetStrokeSlots
        : 0;

    protected override Visual GetVisualChild(int index)
    {
        // The unsigned cast makes negative indexes fail the same range check as indexes of 2 or
        // more.
        if ((uint)index >= MaxConcurrentWetStrokeSlots)
            throw new ArgumentOutOfRangeException(nameof(index));

        return _hostVisuals[index] ?? throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>绑定墨线工作线程（<see cref="InkPreviewDispatcherManager"/> 的 ink-only <see cref="DispatcherPriority.Send"/> 同步点）。须在主 UI 线程调用。</summary>
    public void AttachInkThread(InkPreviewDispatcherManager manager, Dispatcher uiDispatcher)
    {
        // The UI dispatcher is only checked for null, not stored. The element's own Dispatcher is
        // used everywhere instead.
        _ = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _inkMgr = manager ?? throw new ArgumentNullException(nameof(manager));
        // In presenter mode this call returns without mounting, so the visuals are not added as
        // overlay children.
        EnsureHostVisualsInOverlayTree();
    }

    /// <summary>
    /// 触发 <see cref="VisualTarget"/> 的首次布局/编译，降低首次转湿时触碰布局树导致堆栈溢出的概率（在墨线线程执行）。
    /// </summary>
    public void PrewarmInkVisualPipeline()
    {
        if (_inkMgr is null)
            return;

        // The template is captured before switching threads, because the field can be replaced on
        // the UI thread meanwhile.
        var tpl = _frozenDrawingAttributes;
        _inkMgr.InvokeInkSync(() =>
        {
            // Targets are created even when no template exists yet, so a later first draw does not
            // have to build them.
            EnsureVisualTargetsOnInkThread();

            if (tpl is null)
                return;

            try
            {
                // Draws a two-point stroke into a throwaway visual so the stroke rendering path
                // runs once. The result is never attached.
                using var dc = new DrawingVisual().RenderOpen();
                var stroke = new StylusPointCollection();
                stroke.Add(new StylusPoint(0, 0));
                stroke.Add(new StylusPoint(1, 1));
                var s = new Stroke(stroke, tpl.Clone());
                s.Draw(dc);
            }
            catch (Exception)
            {
                /* 预热失败不影响后续首次转湿 */
            }
        });
    }

    public void Shutdown(InkPreviewDispatcherManager inkMgr)
    {
        _ = inkMgr ?? throw new ArgumentNullException(nameof(inkMgr));
        // Set before anything else, so handoff callbacks already queued see the shutdown flag and
        // abort.
        _isShutdown = true;

        lock (_slotLock)
        {
            _activeDrawSlot = 0;
            for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
            {
                _slotPhase[i] = SlotPhase.Idle;
                // Bumping every generation also fails the generation check of any handoff chain
                // still in flight.
                _wetHandoffGeneration[i]++;
                _resumeDrawingAfterHandoff[i] = false;
                _suppressPresentOnSlot[i] = false;
            }

            _handoffSessionIds.Clear();
        }

        DetachPresenterRoot();
        // VisualTargets belong to the ink thread, so they are released there, together with all
        // session bookkeeping.
        inkMgr.InvokeInkSync(ReleaseVisualTargetsOnInkThread);
    }

    private volatile DrawingAttributes? _frozenDrawingAttributes;
    private volatile bool _isShutdown;

    public void SetFrozenDrawingAttributes(DrawingAttributes source)
    {
        _ = source ?? throw new ArgumentNullException(nameof(source));
        // Cloned so that later changes to the caller's attributes do not reach strokes drawn on
        // the ink thread.
        _frozenDrawingAttributes = source.Clone();

        if (_mountMode == WetInkMountMode.InkPresenter && !_isShutdown)
            ReattachPresenterRoot(force: false);
    }

    // ==================== 槽位管理（ink 线程 release，UI 线程 acquire） ====================

    /// <summary>UI 线程：为新笔分配可绘制槽位；活动槽在交接中时自动切到另一槽并标记恢复绘制；转交接前可翻转以免首帧仍写退场层。</summary>
    public int AcquireHostForNewStroke()
    {
        // Example: with the active slot 0 Transitioning, ResolveDrawSlotUnlocked gives 1. If slot
        // 1 is Idle it becomes Drawing and 1 is returned. If slot 1 is also Transitioning, 1 is
        // still returned with its resume flag set. _activeDrawSlot itself is not changed here.
        Dispatcher.VerifyAccess();
        lock (_slotLock)
        {
            var slot = ResolveDrawSlotUnlocked();
            if (_slotPhase[slot] == SlotPhase.Transitioning)
                _resumeDrawingAfterHandoff[slot] = true;
            else
                _slotPhase[slot] = SlotPhase.Drawing;

            return slot;
        }
    }

    /// <summary>UI 线程：转交接开始时将活动绘制权切到另一槽，避免首个 pen move 仍落在退场槽。</summary>
    public void FlipDrawSlotAwayFromInkThread(int hostSlot)
    {
        // Invalid slots are ignored silently. The slot becomes suppressed for presents even when
        // it was not the active one.
        if (!IsValidHandoffSlot(hostSlot))
            return;

        lock (_slotLock)
        {
            _suppressPresentOnSlot[hostSlot] = true;
            if (_activeDrawSlot == hostSlot)
                _activeDrawSlot = 1 - hostSlot;
        }
    }

    /// <summary>UI 线程：转交接启动失败时撤销翻转，避免仍指向首个纯墨水分配到的槽位。</summary>
    public void RollbackDrawSlotFlipIfNotTransitioning(int hostSlot)
    {
        // Does nothing once the handoff has actually started. Otherwise it lifts suppression, and
        // points drawing back at hostSlot only when the other slot is neither busy nor suppressed.
        if (!IsValidHandoffSlot(hostSlot))
            return;

        lock (_slotLock)
        {
            if (_slotPhase[hostSlot] == SlotPhase.Transitioning)
                return;

            _suppressPresentOnSlot[hostSlot] = false;
            var other = 1 - hostSlot;
            if (_activeDrawSlot != hostSlot
                && _slotPhase[other] != SlotPhase.Drawing
                && _slotPhase[other] != SlotPhase.Transitioning
                && !_suppressPresentOnSlot[other])
                _activeDrawSlot = hostSlot;
        }
    }

    /// <summary>ink 线程：收尾时清零活动槽，避免遗留 Drawing/Transitioning 标志。</summary>
    public void ResetDrawSlotFlagsFromInkThread()
    {
        // Transitioning phases are left in place, so a handoff chain still in flight can pass its
        // phase check and finish. Every other slot goes to Idle.
        lock (_slotLock)
        {
            _activeDrawSlot = 0;
            _handoffSessionIds.Clear();
            for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
            {
                _resumeDrawingAfterHandoff[i] = false;
                _suppressPresentOnSlot[i] = false;
                if (_slotPhase[i] != SlotPhase.Transitioning)
                    _slotPhase[i] = SlotPhase.Idle;
            }
        }
    }

    /// <summary>ink 线程：交接提交前用最新状态查询 Session 绑定槽位（UI <c>_wetPenSessions</c> 可能尚未 Bind）。</summary>
    public int GetBoundSessionSlotFromInkThread(int inkSessionId)
    {
        // An unbound session reports slot 0.
        lock (_sessionDrawLock)
            return _sessionSlots.TryGetValue(inkSessionId, out var slot) ? slot : 0;
    }

    /// <summary>
    /// The caller must hold _slotLock. There is only one hop: if both slots are busy, the other
    /// slot is returned anyway.
    /// </summary>
    private int ResolveDrawSlotUnlocked()
    {
        var slot = _activeDrawSlot;
        if (_slotPhase[slot] == SlotPhase.Transitioning || _suppressPresentOnSlot[slot])
            slot = 1 - slot;

        return slot;
    }

    /// <summary>UI 线程：本笔收尾，将指定槽位标 Idle 并清其位图根。须在转交接命令入队前或与首包同批处理，避免遗留 Drawing 穿插交接。</summary>
    public void ReleaseStrokeHost(int hostSlot)
    {
        // The phase is checked before and after the ink-thread clear, because _slotLock is
        // released around that synchronous call. If a handoff moved the slot to Transitioning
        // meanwhile, the phase is left alone.
        Dispatcher.VerifyAccess();
        if (!IsValidHandoffSlot(hostSlot))
            return;

        lock (_slotLock)
        {
            if (_slotPhase[hostSlot] != SlotPhase.Drawing)
                return;
        }

        // 必须先在 ink 线程清掉该槽仍 Add 的 Visual（同步）。
        _inkMgr?.InvokeInkSync(() => ClearDrawingSlot(hostSlot));

        lock (_slotLock)
        {
            if (_slotPhase[hostSlot] == SlotPhase.Drawing)
                _slotPhase[hostSlot] = SlotPhase.Idle;
        }
    }

    /// <summary>ink-only 路径：在 ink 线程释放指定纯墨水会话的绘制根（见 <see cref="ClearSessionDrawingFromInkThread"/>）。</summary>
    public void ReleaseSessionFromInkPreviewThread(int inkSessionId)
    {
        // The ink-thread clear also drops the session's slot binding and stable-end bookkeeping.
        if (!IsValidInkSessionId(inkSessionId))
            return;

        ClearSessionDrawingFromInkThread(inkSessionId);
    }

    /// <summary>WiFi 拦截等路径：在 ink 线程清空两槽位。</summary>
    public void ReleaseAllSlotsFromInkPreviewThread()
    {
        // Runs on the ink thread. The visuals are cleared there directly, and the phase reset is
        // posted to the UI dispatcher at Send priority.
        ClearDrawingSlot(0);
        ClearDrawingSlot(1);

        try
        {
            var disp = Dispatcher;
            // If the UI dispatcher is shutting down or has shut down, the flags are left as they
            // are.
            if (disp.HasShutdownStarted || disp.HasShutdownFinished)
                return;

            disp.BeginInvoke(DispatcherPriority.Send, () =>
            {
                lock (_slotLock)
                {
                    _activeDrawSlot = 0;
                    for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
                    {
                        // Only Drawing slots are idled here. A Transitioning slot keeps its phase
                        // and generation, so its handoff chain can still complete.
                        if (_slotPhase[i] == SlotPhase.Drawing)
                            _slotPhase[i] = SlotPhase.Idle;
                        _resumeDrawingAfterHandoff[i] = false;
                        _suppressPresentOnSlot[i] = false;
                    }

                    _handoffSessionIds.Clear();
                }
            });
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Ink: FloatingLine ReleaseAllSlots BeginInvoke", ex);
        }
    }

    // ==================== 发车前双缓冲 + 裁剪（UI 线程，非阻塞） ====================

    /// <summary>UI 线程：检查指定槽是否正在绘制且可开始交接。</summary>
    public bool CanStartWetToDryHandoff(int hostSlot)
    {
        // Only a slot that is currently Drawing can start a handoff. This matches the check inside
        // BeginWetToDryTransition.
        if (!IsValidHandoffSlot(hostSlot))
            return false;

        lock (_slotLock)
            return _slotPhase[hostSlot] == SlotPhase.Drawing;
    }

    /// <summary>UI 线程：读取 slot 当前阶段是否为 Idle（不转换）。</summary>
    public bool IsHandoffSlotIdle(int hostSlot)
    {
        if (!IsValidHandoffSlot(hostSlot))
            return false;
        lock (_slotLock)
            return _slotPhase[hostSlot] == SlotPhase.Idle;
    }

    /// <summary>UI 线程：单笔路径下将 Idle slot 推进到 Drawing（用于 BeginStrokeForSender 的 TryPromoteTo）。</summary>
    public bool TryPromoteIdleToDrawing(int hostSlot = 0)
    {
        // Returns true when the slot is already Drawing, and false when it is Transitioning.
        Dispatcher.VerifyAccess();
        if (!IsValidHandoffSlot(hostSlot))
            return false;

        lock (_slotLock)
        {
            if (_slotPhase[hostSlot] == SlotPhase.Drawing)
                return true;
            if (_slotPhase[hostSlot] != SlotPhase.Idle)
                return false;
            _slotPhase[hostSlot] = SlotPhase.Drawing;
            return true;
        }
    }

    /// <summary>
    /// 调试用：返回每个 slot 的当前阶段字符串（如 "Idle,Drawing"），用于模仿 UI 层 trace 中 "phases=" 字段。
    /// 内部 SlotPhase 字段为 private，外部无法直接读取。
    /// </summary>
    public string FormatHandoffSlotPhasesForTrace()
    {
        // Uses the enum names, so two idle slots print as "Idle,Idle".
        lock (_slotLock)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
            {
                if (i > 0)
                    sb.Append(',');
                sb.Append(_slotPhase[i]);
            }

            return sb.ToString();
        }
    }

    /// <summary>UI 线程：单笔转干路径用，只清指定槽所有 session 根，零全局位图回收成本。</summary>
    public void ClearWetDrawingIfSlotIdle(int hostSlot)
    {
        // Does nothing while the slot is Drawing or Transitioning. The clear runs synchronously on
        // the ink thread.
        Dispatcher.VerifyAccess();
        if (_inkMgr is null || !IsValidHandoffSlot(hostSlot))
            return;

        bool isIdle;
        lock (_slotLock)
            isIdle = _slotPhase[hostSlot] == SlotPhase.Idle;

        if (!isIdle)
            return;

        _inkMgr.InvokeInkSync(() => ClearDrawingSlot(hostSlot));
    }

    /// <summary>
    /// UI 线程：切到「顶层 HostVisual 墨层退场 + TCP 发箭头」路径。
    /// 在 ink-only <see cref="DispatcherPriority.Send"/> 回调里：先 <see cref="ClearSessionsDrawingFromInkThread"/> 摘掉交接子根（不走全局 TrimExcessRenderTargetBitCache），
    /// 再发一次 Send；该 Send 处理过后仍会发生一次 MediaContext RenderComplete，此后顶层两条灰笔即可平滑退场，再 <paramref name="onCompleteAfterSlotIdle"/>。
    /// 必须用 <see cref="DispatcherPriority.Send"/>（或更优先）——<see cref="DispatcherPriority.Background"/> 在密集 pen 输入下可能永远抢不到 ink 线程。
    /// </summary>
    /// <param name="hostSlot">要转交接的槽位（0 或 1）</param>
    /// <param name="handoffSessionIds">本次转交接涉及的纯墨水会话；与湿墨自动交接时按会话裁剪/摘根。</param>
    /// <param name="onCompleteAfterSlotIdle">在交接链末尾、槽位已回到 Idle 之后、于 UI 线程调用（用于 TCP 发箭头）</param>
    /// <returns>当开始交接序列返回 true；false 表示未调度（槽未绑定等）</returns>
    public bool BeginWetToDryTransition(int hostSlot, Action? onCompleteAfterSlotIdle = null)
        => BeginWetToDryTransition(hostSlot, null, onCompleteAfterSlotIdle);

    /// <summary>
    /// Chain order: optional UI render waits, then an optional timer, then the zero clip, the first
    /// UI render completion, the ink-thread visual removal, the ink deferral, Clip=null on the UI
    /// thread, the second UI render completion, and finally the phase release and the callback.
    /// </summary>
    public bool BeginWetToDryTransition(int hostSlot, IReadOnlyList<int>? handoffSessionIds, Action? onCompleteAfterSlotIdle = null)
    {
        Dispatcher.VerifyAccess();
        if (_isShutdown)
            return false;

        if (_inkMgr is null)
            return false;

        if (!IsValidHandoffSlot(hostSlot))
            return false;

        // Returns false before anything is touched when the host visuals have not been created
        // yet.
        var hv = _hostVisuals[hostSlot];
        if (hv is null)
            return false;

        // Copied, so later changes to the caller's list cannot affect the chain. When the list is
        // empty, the whole slot is cleared instead of individual sessions.
        var sessionIds = SnapshotHandoffSessionIds(handoffSessionIds);
        var clipPerSession = sessionIds.Length > 0;
        int handoffGen;

        lock (_slotLock)
        {
            if (_slotPhase[hostSlot] != SlotPhase.Drawing)
                return false;

            // The phase change, the generation capture and moving the active slot happen in one
            // locked step, so a new stroke acquired right after this lands on the other slot.
            _slotPhase[hostSlot] = SlotPhase.Transitioning;
            handoffGen = ++_wetHandoffGeneration[hostSlot];
            if (_activeDrawSlot == hostSlot)
                _activeDrawSlot = 1 - hostSlot;

            // Registering the sessions immediately makes ink-thread draws for them return early,
            // even before the clip is applied.
            for (var i = 0; i < sessionIds.Length; i++)
                _handoffSessionIds.Add(sessionIds[i]);
        }

        var traceT0 = Environment.TickCount64;
        var holeEp = Interlocked.Increment(ref _wetHandoffHoleEpisode);
        long clipOnTickHole = 0;

        WetHandoffTrace(
            traceT0,
            hostSlot,
            handoffGen,
            "UI",
            "BeginWetToDry entered (phase→Transitioning)");

        LogWetHandoffHole(
            "ep="
            + holeEp
            + " slot="
            + hostSlot
            + " gen="
            + handoffGen
            + " HANDOFF_START — 正常洞闪可观察窗口：CLIP_ON→CLIP_OFF 历时见下行");

        // Delays of 0.5 ms or less count as no delay. For example, 0.3 becomes 0, 80 stays 80, and
        // 200 is clamped to 120.
        double clipTimerMs = WetHandoffCrossfadeMilliseconds > 0.5
            ? WetHandoffCrossfadeMilliseconds
            : 0;
        if (clipTimerMs > 120)
        {
            WetHandoffTrace(
                traceT0,
                hostSlot,
                handoffGen,
                "UI",
                "delay_clamped requested=" + WetHandoffCrossfadeMilliseconds.ToString() + "ms → 120ms (see WetHandoffCrossfadeMilliseconds cap)");
            clipTimerMs = 120;
        }

        // Snapshot of the static setting, so changing it mid-chain has no effect on this handoff.
        var preClipUiRenderWaits = WetHandoffPreClipUiRenderCompletes;

        // Checked at the start of every UI step except the last. Each step stops if the host shut
        // down, or if the slot left Transitioning or started a newer handoff.
        bool IsHandoffStillCurrent(string traceReason)
        {
            if (_isShutdown)
            {
                WetHandoffTrace(
                    traceT0,
                    hostSlot,
                    handoffGen,
                    "UI",
                    "ABORT " + traceReason + " — host shut down");
                return false;
            }

            lock (_slotLock)
            {
                if (_slotPhase[hostSlot] != SlotPhase.Transitioning
                    || _wetHandoffGeneration[hostSlot] != handoffGen)
                {
                    WetHandoffTrace(
                        traceT0,
                        hostSlot,
                        handoffGen,
                        "UI",
                        "ABORT " + traceReason + " — gen/phase mismatch");
                    return false;
                }
            }

            return true;
        }

        // The final step. It skips IsHandoffStillCurrent, so the handed-off session ids are
        // removed even when this generation was superseded and would otherwise stay blocked.
        void AfterUiSecondRenderComplete()
        {
            if (_isShutdown)
            {
                WetHandoffTrace(
                    traceT0,
                    hostSlot,
                    handoffGen,
                    "UI",
                    "ABORT AfterUiSecondRenderComplete — host shut down");
                return;
            }

            try
            {
                WetHandoffTrace(
                    traceT0,
                    hostSlot,
                    handoffGen,
                    "UI",
                    "AfterUiSecondRenderComplete");
                // Computed before taking _slotLock, because it takes _sessionDrawLock. A session
                // still bound to this slot, such as a stroke that began here during the handoff,
                // sends the slot back to Drawing.
                var hasSessionBindings = SlotHasBoundSessions(hostSlot);
                var finished = false;
                var resumeDrawingAfterHandoff = false;
                lock (_slotLock)
                {
                    foreach (var id in sessionIds)
                        _handoffSessionIds.Remove(id);

                    if (_slotPhase[hostSlot] == SlotPhase.Transitioning
                        && _wetHandoffGeneration[hostSlot] == handoffGen)
                    {
                        resumeDrawingAfterHandoff = _resumeDrawingAfterHandoff[hostSlot] || hasSessionBindings;
                        _resumeDrawingAfterHandoff[hostSlot] = false;
                        _suppressPresentOnSlot[hostSlot] = false;
                        _slotPhase[hostSlot] = resumeDrawingAfterHandoff ? SlotPhase.Drawing : SlotPhase.Idle;
                        finished = true;
                    }
                }

                WetHandoffTrace(
                    traceT0,
                    hostSlot,
                    handoffGen,
                    "UI",
                    finished
                        ? (resumeDrawingAfterHandoff
                            ? "slot→Drawing (stroke started during handoff), invoke plugin onComplete"
                            : "slot→Idle, invoke plugin onComplete")
                        : "SKIP release (gen mismatch or phase≠Transitioning) — 可能导致 pending/洞闪");
                LogWetHandoffHole(
                    "ep=" + holeEp
                    + " END total_ms=" + (Environment.TickCount64 - traceT0)
                    + " released=" + finished
                    + " resumeDrawing=" + resumeDrawingAfterHandoff
                    + " — 整段湿→干链结束");

                // The callback runs only when this generation performed the release, so a
                // superseded chain never invokes it.
                if (finished)
                    onCompleteAfterSlotIdle?.Invoke();
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: FloatingLine AfterUiSecondRenderComplete", ex);
                // Rethrown after logging, so the failure surfaces on the dispatcher.
                throw;
            }
        }

        // Runs on the UI thread after the ink thread removed the handed-off visuals, so removing
        // the clip shows only what remains.
        void AfterUiClearVisualsAndScheduleAfterInk()
        {
            if (!IsHandoffStillCurrent("UI.afterInkClear Clip=null"))
                return;

            try
            {
                // Reports -1 when the clip time was never recorded.
                var visibleGapMs = clipOnTickHole == 0 ? -1 : Environment.TickCount64 - clipOnTickHole;
                LogWetHandoffHole(
                    "ep=" + holeEp
                    + " CLIP_OFF visible_gap_ms=" + visibleGapMs
                    + " — 湿层恢复显示；CLIP_ON→本行历时越大，越容易感知「洞闪」");
                WetHandoffTrace(
                    traceT0,
                    hostSlot,
                    handoffGen,
                    "UI",
                    "HostVisual.Clip=null");
                hv.Clip = null;
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: FloatingLine HostVisual.Clip=null", ex);
            }

            // The last UI step is scheduled with the configured watchdog period.
            WpfMediaContextShim.SubscribeOneShotRenderCompleteOrTimeout(
                Dispatcher,
                AfterUiSecondRenderComplete,
                WetHandoffUiRenderCompleteWatchdogMs,
                "UI.afterClipNull→2ndRC");
        }

        // Runs on the ink dispatcher, and hands control back to the UI thread at Send priority.
        void AfterInkDeferred()
        {
            WetHandoffTrace(traceT0, hostSlot, handoffGen, "Ink", "AfterInkDeferred (Render→Idle) posting UI Send");
            Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(AfterUiClearVisualsAndScheduleAfterInk));
        }

        // Runs on the ink thread. It removes only the listed sessions when ids were given, and
        // otherwise every session and present visual of the slot.
        void InkBranchAfterClear()
        {
            WetHandoffTrace(traceT0, hostSlot, handoffGen, "Ink", clipPerSession ? "before ClearSessions" : "before ClearDrawingSlot");
            try
            {
                if (clipPerSession)
                    ClearSessionsDrawingFromInkThread(sessionIds);
                else
                    ClearDrawingSlot(hostSlot);
                WetHandoffTrace(traceT0, hostSlot, handoffGen, "Ink", "after clear handoff visuals");
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: FloatingLine Clear handoff visuals ink thread", ex);
                throw;
            }

            WetHandoffTrace(traceT0, hostSlot, handoffGen, "Ink", "schedule FallbackDeferRenderThenContextIdle after Clear (not ink MC RenderComplete)");
            // Passes the ink dispatcher and the next step to the shim. The continuation then posts
            // to the UI.
            WpfMediaContextShim.FallbackDeferRenderThenContextIdle(
                _inkMgr!.InkDispatcher,
                AfterInkDeferred);
        }

        void AfterUiFirstRenderComplete()
        {
            if (!IsHandoffStillCurrent("AfterUiFirstRenderComplete"))
                return;

            WetHandoffTrace(traceT0, hostSlot, handoffGen, "UI", "callback AfterUiFirstRenderComplete (MediaContext RC or fallback)");
            try
            {
                // Queued on the ink thread at Send priority, as the method summary requires.
                _inkMgr!.BeginInvokeInk(InkBranchAfterClear, DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: FloatingLine AfterUiFirstRenderComplete", ex);
                throw;
            }
        }

        // On failure, the slot is put back to Idle and its generation bumped, so any step already
        // scheduled aborts. The callback still runs, and the exception is rethrown.
        void BeginClipAndSubscribeFirstRender()
        {
            if (!IsHandoffStillCurrent("BeginClipAndSubscribeFirstRender"))
                return;

            try
            {
                WetHandoffTrace(traceT0, hostSlot, handoffGen, "UI", "HostVisual.Clip=FrozenZero (湿层立刻不可见)");
                hv.Clip = FrozenZeroClip;
                // The clip time is recorded so the later CLIP_OFF log can report how long the slot
                // stayed hidden.
                clipOnTickHole = Environment.TickCount64;
                LogWetHandoffHole(
                    "ep=" + holeEp + " CLIP_ON — 湿层已裁空；若此时干透尚未叠上屏，肉眼即「洞闪」");
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: FloatingLine HostVisual.Clip=FrozenZero", ex);
                lock (_slotLock)
                {
                    foreach (var id in sessionIds)
                        _handoffSessionIds.Remove(id);

                    if (_slotPhase[hostSlot] == SlotPhase.Transitioning)
                    {
                        _slotPhase[hostSlot] = SlotPhase.Idle;
                        _wetHandoffGeneration[hostSlot]++;
                        _suppressPresentOnSlot[hostSlot] = false;
                    }
                }

                onCompleteAfterSlotIdle?.Invoke();
                throw;
            }

            WpfMediaContextShim.SubscribeOneShotRenderCompleteOrTimeout(
                Dispatcher,
                AfterUiFirstRenderComplete,
                WetHandoffUiRenderCompleteWatchdogMs,
                "UI.afterClip→1stRC");
        }

        // Counts down one render completion per call. For example, with 2 it waits for two passes
        // and then dispatches the clip. Each pass re-checks that the handoff is current.
        void RunPreClipPreRenderPasses(int left)
        {
            if (!IsHandoffStillCurrent("RunPreClipPasses left=" + left))
                return;

            if (left <= 0)
            {
                DispatchClipAfterUiAdvanceAndPasses();
                return;
            }

            WpfMediaContextShim.SubscribeOneShotRenderCompleteOrTimeout(
                Dispatcher,
                () => RunPreClipPreRenderPasses(left - 1),
                WetHandoffUiRenderCompleteWatchdogMs,
                "UI.preClipSettle." + left);
        }

        void DispatchClipAfterUiAdvanceAndPasses()
        {
            // The delay timer runs at Send priority. Its handler unsubscribes and stops it on the
            // first tick, so it fires only once.
            if (clipTimerMs > 0.5)
            {
                WetHandoffTrace(
                    traceT0,
                    hostSlot,
                    handoffGen,
                    "UI",
                    "DispatcherTimer start " + clipTimerMs.ToString() + "ms before Clip");
                var timer = new DispatcherTimer(DispatcherPriority.Send, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(clipTimerMs),
                };
                EventHandler? onTick = null;
                onTick = (_, _) =>
                {
                    timer.Tick -= onTick!;
                    try
                    {
                        timer.Stop();
                    }
                    catch (InvalidOperationException ex)
                    {
                        Trace.WriteLine("[FloatingLineVisualHost] DispatcherTimer.Stop (preClip) threw after dispatcher shutdown: " + ex.Message);
                    }

                    // The check is repeated after the delay, because the slot may have changed
                    // while waiting.
                    if (!IsHandoffStillCurrent("DispatcherTimer preClip"))
                        return;

                    WetHandoffTrace(
                        traceT0,
                        hostSlot,
                        handoffGen,
                        "UI",
                        "DispatcherTimer fired → BeginClipAndSubscribeFirstRender");
                    BeginClipAndSubscribeFirstRender();
                };
                timer.Tick += onTick;
                timer.Start();
                return;
            }

            BeginClipAndSubscribeFirstRender();
        }

        if (preClipUiRenderWaits > 0)
        {
            WetHandoffTrace(
                traceT0,
                hostSlot,
                handoffGen,
                "UI",
                "preClip wait UI RenderComplete×" + preClipUiRenderWaits.ToString() + " then Clip (减轻洞闪)");
            RunPreClipPreRenderPasses(preClipUiRenderWaits);
        }
        else
        {
            DispatchClipAfterUiAdvanceAndPasses();
        }

        // True means the chain was scheduled, not that the handoff has finished.
        return true;
    }

    // ==================== 内部实现 ====================

    private void CreateHostVisualsIfNeeded()
    {
        // Only slot 0 is checked, because both visuals are created together in one loop.
        if (_hostVisuals[0] is not null)
            return;

        for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
        {
            var visual = new HostVisual();
            // Volatile.Write publishes each visual to the ink thread, which reads it with
            // Volatile.Read.
            Volatile.Write(ref _hostVisuals[i], visual);
        }
    }

    private void EnsureHostVisualsInOverlayTree()
    {
        // Presenter mode keeps the visuals in _presenterRoot, so they are not mounted here.
        if (_mountMode != WetInkMountMode.OverlaySibling)
            return;

        CreateHostVisualsIfNeeded();
        if (_overlayMounted)
            return;

        for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
        {
            if (_hostVisuals[i] is { } visual)
            {
                // Added as both visual and logical children. The unmount path removes them the
                // same way.
                AddVisualChild(visual);
                AddLogicalChild(visual);
            }
        }

        _overlayMounted = true;
    }

    private void UnmountOverlayHostVisuals()
    {
        if (!_overlayMounted)
            return;

        for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
        {
            if (_hostVisuals[i] is { } visual)
            {
                RemoveVisualChild(visual);
                RemoveLogicalChild(visual);
            }
        }

        _overlayMounted = false;
    }

    /// <summary>
    /// 将湿层 <see cref="HostVisual"/> 挂到 <see cref="XsInkCanvas"/> 的 <c>InkCanvas.InkPresenter</c> 内部，
    /// 使干湿墨共享同一 <see cref="VisualTarget"/> 与同一套墨水优化。须在<strong>UI 线程</strong>调用。
    /// </summary>
    public void AttachToInkPresenter(XsInkCanvas canvas)
    {
        // Switches to presenter mode and removes the overlay children. The presenter root holding
        // both host visuals is built only once.
        Dispatcher.VerifyAccess();
        _ = canvas ?? throw new ArgumentNullException(nameof(canvas));

        _mountMode = WetInkMountMode.InkPresenter;
        CreateHostVisualsIfNeeded();
        UnmountOverlayHostVisuals();

        if (_presenterRoot is null)
        {
            _presenterRoot = new ContainerVisual();
            for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
            {
                if (_hostVisuals[i] is { } visual)
                    _presenterRoot.Children.Add(visual);
            }
        }

        // A different canvas detaches from the old one first, then attaches with force. The same
        // canvas only reattaches when the highlighter state changed.
        if (!ReferenceEquals(_presenterCanvas, canvas))
        {
            DetachPresenterRoot();
            _presenterCanvas = canvas;
            ReattachPresenterRoot(force: true);
        }
        else
        {
            ReattachPresenterRoot(force: false);
        }
    }

    private void ReattachPresenterRoot(bool force)
    {
        // Does nothing after shutdown, or before a canvas and root exist.
        if (_presenterCanvas is null || _presenterRoot is null || _isShutdown)
            return;

        // Falls back to the canvas defaults before any frozen attributes have been set.
        var attrs = _frozenDrawingAttributes ?? _presenterCanvas.DefaultDrawingAttributes;
        var isHighlighter = attrs.IsHighlighter;
        if (!force
            && _presenterRootAttached
            && _presenterAttachedIsHighlighter == isHighlighter)
        {
            return;
        }

        // The canvas receives its own clone, so it does not share the instance held here.
        _presenterCanvas.AttachWetInkRoot(_presenterRoot, attrs.Clone());
        _presenterRootAttached = true;
        _presenterAttachedIsHighlighter = isHighlighter;
    }

    private void DetachPresenterRoot()
    {
        // The flag is cleared even when there is nothing to detach, so the next reattach cannot be
        // skipped.
        _presenterRootAttached = false;
        if (_presenterCanvas is null || _presenterRoot is null)
            return;

        try
        {
            _presenterCanvas.DetachWetInkRoot(_presenterRoot);
        }
        catch (Exception)
        {
            /* 关闭顺序不定；解除路径不可阻断退出。 */
        }

        // Forgetting the canvas makes the next AttachToInkPresenter take the forced path.
        _presenterCanvas = null;
    }

    /// <summary>
    /// Ink thread: gives each host visual its <see cref="VisualTarget"/> with an empty root
    /// container, once. Session roots are later added under these containers.
    /// </summary>
    private void EnsureVisualTargetsOnInkThread()
    {
        // Idempotent. Slots with a target are skipped, and so are slots whose host visual has not
        // been published yet.
        for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
        {
            if (_visualTargets[i] is not null || Volatile.Read(ref _hostVisuals[i]) is not { } host)
                continue;
            var root = new ContainerVisual();
            _visualTargets[i] = new VisualTarget(host) { RootVisual = root };
            _rootContainers[i] = root;
        }
    }

    private void ReleaseVisualTargetsOnInkThread()
    {
        TryReleaseOne(ref _visualTargets[0], ref _rootContainers[0]);
        TryReleaseOne(ref _visualTargets[1], ref _rootContainers[1]);

        // All session bookkeeping is dropped, because the containers holding those roots were just
        // released.
        lock (_sessionDrawLock)
        {
            _sessionRoots.Clear();
            _sessionTailDoubleBuffer.Clear();
            _sessionStableEnd.Clear();
            _sessionSlots.Clear();
        }
    }

    /// <summary>
    /// Both references are nulled even when detaching the root visual threw.
    /// </summary>
    private static void TryReleaseOne(ref VisualTarget? vt, ref ContainerVisual? container)
    {
        if (vt is null)
            return;

        try
        {
            vt.RootVisual = null;
        }
        catch (Exception)
        {
            /* 进程退出时 MediaContext 可能已销毁 */
        }

        vt = null;
        container = null;
    }

    /// <summary>墨线线程：将湿墨会话容器写入 Visual 树（替代 Ink 线程 <see cref="ClearDrawingSlot"/> 后全量重画）。</summary>
    public void PresentSessionFromInkThread(int inkSessionId, StylusPointCollection points)
        => PresentSessionFromInkThread(inkSessionId, points, null);

    /// <param name="strokeTemplate">ink-only 转程路径直接传绘制属性，避免再取共享 <see cref="_frozenDrawingAttributes"/></param>
    /// <param name="flushPrefix">平台日志已写入时，先刷批满前缀再画尾巴，降低末尾裁空窗口</param>
    public void PresentSessionFromInkThread(
        int inkSessionId,
        StylusPointCollection points,
        DrawingAttributes? strokeTemplate,
        bool flushPrefix = false)
    {
        if (_inkMgr is null || !IsValidInkSessionId(inkSessionId))
            return;

        // An explicit template takes precedence over the shared field.
        var template = strokeTemplate ?? _frozenDrawingAttributes;
        DrawSessionOnInkThread(inkSessionId, points, template, flushPrefix);
    }

    // 绘制至端侧槽位；槽内仅保留最新一次全量绘制。
    public void PresentFromInkThread(int hostSlot, StylusPointCollection points)
        => PresentSlotOnInkThread(hostSlot, points);

    /// <summary>
    /// The new visual is added before the old one is removed, so the slot never shows a frame with
    /// neither. With fewer than two drawable points, an empty visual still replaces the old
    /// drawing.
    /// </summary>
    private void PresentSlotOnInkThread(int hostSlot, StylusPointCollection points)
    {
        if (_inkMgr is null || !IsValidHandoffSlot(hostSlot))
            return;

        EnsureVisualTargetsOnInkThread();
        lock (_slotLock)
        {
            // A slot that is being handed off or suppressed gets no more presents.
            if (_slotPhase[hostSlot] == SlotPhase.Transitioning || _suppressPresentOnSlot[hostSlot])
                return;
        }

        var container = _rootContainers[hostSlot];
        var template = _frozenDrawingAttributes;
        if (container is null)
            return;

        var dv = new DrawingVisual();
        if (points is not null && template is not null)
        {
            var drawable = StylusPointCollectionUtil.ToDrawableStrokePoints(points);
            if (drawable.Count >= 2)
            {
                using var dc = dv.RenderOpen();
                new Stroke(drawable, template.Clone()).Draw(dc);
            }
        }

        container.Children.Add(dv);
        RemoveSlotPresentVisual(hostSlot);
        _slotPresentVisuals[hostSlot] = dv;
    }

    /// <summary>
    /// The parent is looked up rather than assumed, so a visual that was already detached is just
    /// forgotten.
    /// </summary>
    private void RemoveSlotPresentVisual(int hostSlot)
    {
        if (_slotPresentVisuals[hostSlot] is { } old && VisualTreeHelper.GetParent(old) is ContainerVisual parent)
            parent.Children.Remove(old);
        _slotPresentVisuals[hostSlot] = null;
    }

    /// <summary>
    /// Returns the shared empty array for null or empty input. BeginWetToDryTransition uses that to
    /// choose whole-slot clearing.
    /// </summary>
    private static int[] SnapshotHandoffSessionIds(IReadOnlyList<int>? ids)
    {
        if (ids is null || ids.Count < 1)
            return Array.Empty<int>();

        var result = new int[ids.Count];
        for (var i = 0; i < result.Length; i++)
            result[i] = ids[i];
        return result;
    }

    /// <summary>交接提交前最后检查：若交接期间有新笔触绑定同槽，则本笔清除改为恢复绘制。</summary>
    private bool SlotHasBoundSessions(int hostSlot)
    {
        // Invalid slots report no bindings, so the handoff ends in Idle for them.
        if (!IsValidHandoffSlot(hostSlot))
            return false;

        lock (_sessionDrawLock)
        {
            foreach (var pair in _sessionSlots)
            {
                if (pair.Value == hostSlot)
                    return true;
            }
        }

        return false;
    }

    /// <summary>在墨线线程摘除指定会话根；清空所有会话则自然变空（ink-only 非 WiFi 触点）。</summary>
    public void ClearSessionDrawingFromInkThread(int inkSessionId)
    {
        // Unknown session ids are ignored, and so are ids that have no root yet.
        if (!IsValidInkSessionId(inkSessionId))
            return;

        lock (_sessionDrawLock)
        {
            if (!_sessionRoots.TryGetValue(inkSessionId, out var root))
                return;

            // An unbound session falls back to slot 0's container. An invalid slot value also uses
            // slot 0.
            var slot = _sessionSlots.TryGetValue(inkSessionId, out var s) ? s : 0;
            var parent = IsValidHandoffSlot(slot) ? _rootContainers[slot] : _rootContainers[0];
            // If the container is already released, the bookkeeping is kept as it is.
            if (parent is null)
                return;

            parent.Children.Remove(root);
            _sessionRoots.Remove(inkSessionId);
            _sessionTailDoubleBuffer.Remove(inkSessionId);
            _sessionStableEnd.Remove(inkSessionId);
            _sessionSlots.Remove(inkSessionId);
        }
    }

    public void ClearSessionsDrawingFromInkThread(IReadOnlyCollection<int>? inkSessionIds)
    {
        // Null or empty input is a no-op.
        if (inkSessionIds is null || inkSessionIds.Count < 1)
            return;

        foreach (var inkSessionId in inkSessionIds)
        {
            ClearSessionDrawingFromInkThread(inkSessionId);
        }
    }

    /// <summary>
    /// Empties both root containers completely, which also removes slot-present visuals, and drops
    /// all session bookkeeping.
    /// </summary>
    public void ClearAllSessionsDrawingFromInkThread()
    {
        lock (_sessionDrawLock)
        {
            for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
            {
                var container = _rootContainers[i];
                if (container is null)
                    continue;

                // Children are removed from the front until the collection is empty.
                while (container.Children.Count > 0)
                    container.Children.RemoveAt(0);
            }

            _sessionRoots.Clear();
            _sessionTailDoubleBuffer.Clear();
            _sessionStableEnd.Clear();
            _sessionSlots.Clear();
        }
    }

    /// <summary>
    /// Removes the slot-present visual, then every session bound to this slot, and unbinds those
    /// sessions.
    /// </summary>
    private void ClearDrawingSlot(int hostSlot)
    {
        if (!IsValidHandoffSlot(hostSlot))
            return;

        var container = _rootContainers[hostSlot];
        if (container is null)
            return;

        RemoveSlotPresentVisual(hostSlot);
        lock (_sessionDrawLock)
        {
            // The ids are collected first, because the dictionary cannot be changed while it is
            // being enumerated.
            var toRemove = new List<int>();
            foreach (var pair in _sessionSlots)
            {
                if (pair.Value == hostSlot)
                    toRemove.Add(pair.Key);
            }

            foreach (var id in toRemove)
            {
                if (_sessionRoots.TryGetValue(id, out var root))
                    container.Children.Remove(root);

                _sessionRoots.Remove(id);
                _sessionTailDoubleBuffer.Remove(id);
                _sessionStableEnd.Remove(id);
                _sessionSlots.Remove(id);
            }
        }
    }

    /// <summary>
    /// Binds the session to a slot on its first call, skips sessions that are being handed off,
    /// then draws either the highlighter branch or committed prefix batches plus a redrawn tail.
    /// </summary>
    private void DrawSessionOnInkThread(
        int inkSessionId,
        StylusPointCollection points,
        DrawingAttributes? frozenTemplate,
        bool flushPrefix)
    {
        EnsureVisualTargetsOnInkThread();

        if (!IsValidInkSessionId(inkSessionId))
            return;

        int slot;
        lock (_sessionDrawLock)
        {
            if (!_sessionSlots.TryGetValue(inkSessionId, out slot))
                slot = -1;
        }

        if (slot < 0)
        {
            // The slot is chosen outside _sessionDrawLock, then re-checked under it. If another
            // call bound the session in between, that binding wins.
            lock (_slotLock)
            {
                slot = ResolveDrawSlotUnlocked();
            }

            lock (_sessionDrawLock)
            {
                if (!_sessionSlots.TryGetValue(inkSessionId, out var existingSlot))
                    _sessionSlots[inkSessionId] = slot;
                else
                    slot = existingSlot;
            }

            lock (_slotLock)
            {
                // A first draw marks the slot Drawing, unless a handoff already owns it.
                if (_slotPhase[slot] != SlotPhase.Transitioning)
                    _slotPhase[slot] = SlotPhase.Drawing;
            }
        }

        lock (_slotLock)
        {
            // Returning here leaves the existing visuals untouched. The handoff removes them.
            if (_handoffSessionIds.Contains(inkSessionId))
                return;

            if (_slotPhase[slot] == SlotPhase.Transitioning || _suppressPresentOnSlot[slot])
                return;
        }

        var container = _rootContainers[slot];
        if (container is null)
            return;

        // Null or empty points, or no template, remove the session's drawing entirely.
        if (points is null || points.Count < 1 || frozenTemplate is null)
        {
            ClearSessionDrawingFromInkThread(inkSessionId);
            return;
        }

        ContainerVisual sessionRoot;
        SessionTailDoubleBufferState tailState;
        int stableEnd;

        lock (_sessionDrawLock)
        {
            // First draw for the session: a root is added under the slot container, with fresh
            // tail state and a stable end of 0.
            if (!_sessionRoots.TryGetValue(inkSessionId, out var root))
            {
                root = new ContainerVisual();
                container.Children.Add(root);
                _sessionRoots[inkSessionId] = root;
                _sessionTailDoubleBuffer[inkSessionId] = new SessionTailDoubleBufferState();
                _sessionStableEnd[inkSessionId] = 0;
            }

            sessionRoot = root;
            if (!_sessionTailDoubleBuffer.TryGetValue(inkSessionId, out tailState!))
            {
                tailState = new SessionTailDoubleBufferState();
                _sessionTailDoubleBuffer[inkSessionId] = tailState;
            }

            stableEnd = _sessionStableEnd.TryGetValue(inkSessionId, out var se) ? se : 0;
        }

        var visibleIdx = tailState.VisibleBufferIndex;
        // A tail counts as old only if it is actually on the tree. Otherwise the new tail is
        // simply added.
        var oldTail = visibleIdx >= 0 && tailState.VisibleBufferOnTree ? tailState.Buffers[visibleIdx] : null;

        if (frozenTemplate.IsHighlighter)
        {
            DrawHighlighterSessionOnInkThread(
                inkSessionId,
                sessionRoot,
                tailState,
                oldTail,
                points,
                frozenTemplate);
            return;
        }

        var n = points.Count;
        // Example: 30 points with a 12-point window give tailStart 18. Fewer than 12 points give
        // tailStart 0, so everything is tail.
        var tailStart = Math.Max(0, n - WetInkTailPointWindow);
        const int batch = WetInkPrefixBatchSize;

        while (true)
        {
            var prefixCount = tailStart - stableEnd;
            // Without flushPrefix, only full batches of 8 are committed. With it, everything
            // before the tail is committed at once.
            if (prefixCount < 1 || (!flushPrefix && prefixCount < batch))
                break;

            // Continuing the example: first pass, stableEnd 0 gives commitEnd 8 and draws points 0
            // to 7. Second pass gives commitEnd 16 and draws points 7 to 15. Then only 2 points
            // remain before tailStart, so the loop stops.
            var commitEnd = flushPrefix ? tailStart : stableEnd + batch;
            if (commitEnd > tailStart)
                commitEnd = tailStart;

            // Starting one point before stableEnd overlaps adjacent segments by one point, so they
            // join without a gap.
            var startIdx = Math.Max(0, stableEnd - 1);
            var drawLen = commitEnd - startIdx;
            if (drawLen < 1)
                break;

            var prefixPts = StylusPointCollectionUtil.ToDrawableStrokePoints(
                SliceStylusPoints(points, startIdx, drawLen));
            // If fewer than two drawable points remain, no visual is added, but stableEnd still
            // advances.
            if (prefixPts.Count >= 2)
            {
                var dv = new DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    var st = new Stroke(prefixPts, frozenTemplate.Clone());
                    st.Draw(dc);
                }

                // 前缀段插在可见热尾之下，热尾保持在最上层。
                if (oldTail is not null)
                    sessionRoot.Children.Insert(sessionRoot.Children.Count - 1, dv);
                else
                    sessionRoot.Children.Add(dv);
            }

            stableEnd = commitEnd;
        }

        // The first draw writes buffer 0. After that, the buffer not currently visible is written.
        var writeIdx = visibleIdx < 0 ? 0 : 1 - visibleIdx;
        if (tailState.Buffers[writeIdx] is null)
            tailState.Buffers[writeIdx] = new DrawingVisual();

        var sv = tailState.Buffers[writeIdx];
        // Opacity is reset because the highlighter path sets a different opacity on these same
        // buffers.
        sv.Opacity = 1;

        // In the example, stableEnd 16 gives tailBegin 15, min(15, 17) keeps 15, and the tail
        // redraws points 15 to 29.
        var tailBegin = 0;
        if (stableEnd > 0)
            tailBegin = stableEnd - 1;
        if (tailStart > 0)
            tailBegin = Math.Min(tailBegin, tailStart - 1);

        var tailLen = n - tailBegin;
        var tailPts = StylusPointCollectionUtil.ToDrawableStrokePoints(SliceStylusPoints(points, tailBegin, tailLen));
        using (var dc = sv.RenderOpen())
        {
            if (tailPts.Count >= 2)
            {
                var st = new Stroke(tailPts, frozenTemplate.Clone());
                st.Draw(dc);
            }
        }

        // The new tail goes on top before the old one is removed, so the session never renders
        // without a tail.
        if (oldTail is not null)
        {
            sessionRoot.Children.Add(sv);
            sessionRoot.Children.Remove(oldTail);
        }
        else
        {
            sessionRoot.Children.Add(sv);
        }

        tailState.VisibleBufferIndex = writeIdx;
        tailState.VisibleBufferOnTree = true;

        // Stored only after drawing, so a draw that returns early does not advance the committed
        // count.
        lock (_sessionDrawLock)
        {
            _sessionStableEnd[inkSessionId] = stableEnd;
        }
    }

    /// <summary>
    /// Highlighter strokes are redrawn whole on every call, with no prefix batches. The result is
    /// kept as the session root's only child.
    /// </summary>
    private void DrawHighlighterSessionOnInkThread(
        int inkSessionId,
        ContainerVisual container,
        SessionTailDoubleBufferState tailState,
        DrawingVisual? oldTailOnTree,
        StylusPointCollection points,
        DrawingAttributes frozenTemplate)
    {
        var visibleIdx = tailState.VisibleBufferIndex;
        var writeIdx = visibleIdx < 0 ? 0 : 1 - visibleIdx;
        if (tailState.Buffers[writeIdx] is null)
            tailState.Buffers[writeIdx] = new DrawingVisual();

        var sv = tailState.Buffers[writeIdx];
        var usesCanvasInkPresenter =
            _mountMode == WetInkMountMode.InkPresenter && frozenTemplate.IsHighlighter;
        // In presenter mode the buffer stays fully opaque. Otherwise the layer opacity from
        // InkPenDrawingAttributes is applied here.
        sv.Opacity = usesCanvasInkPresenter ? 1.0 : InkPenDrawingAttributes.HighlighterLayerOpacity;

        var drawablePoints = StylusPointCollectionUtil.ToDrawableStrokePoints(points);

        using (var dc = sv.RenderOpen())
        {
            if (drawablePoints.Count >= 2)
            {
                var st = new Stroke(
                    drawablePoints,
                    InkPenDrawingAttributes.CreateHighlighterFillAttributes(frozenTemplate));
                st.Draw(dc);
            }
        }

        // The new buffer is added before the old one is removed, as on the normal path.
        if (oldTailOnTree is not null)
        {
            container.Children.Add(sv);
            if (!ReferenceEquals(oldTailOnTree, sv))
                container.Children.Remove(oldTailOnTree);
        }
        else if (!container.Children.Contains(sv))
        {
            container.Children.Add(sv);
        }

        // 只保留最新一笔荧光，旧子根不累积。
        var staleRoots = new List<Visual>();
        // Collected first, because the children collection cannot be changed while it is being
        // enumerated.
        foreach (Visual visual in container.Children)
        {
            if (!ReferenceEquals(visual, sv))
                staleRoots.Add(visual);
        }

        foreach (var visual in staleRoots)
            container.Children.Remove(visual);

        tailState.VisibleBufferIndex = writeIdx;
        tailState.VisibleBufferOnTree = true;

        lock (_sessionDrawLock)
        {
            // Reset to 0, since highlighter drawing commits no prefix.
            _sessionStableEnd[inkSessionId] = 0;
        }
    }

    /// <summary>
    /// Clamps the range instead of throwing. For example, 10 points with start 8 and length 5 give
    /// 2 points. A start of -3 is treated as 0.
    /// </summary>
    private static StylusPointCollection SliceStylusPoints(StylusPointCollection src, int start, int length)
    {
        if (length < 1 || src.Count < 1)
            return new StylusPointCollection();

        if (start < 0)
            start = 0;
        if (start >= src.Count)
            return new StylusPointCollection();

        length = Math.Min(length, src.Count - start);
        if (length < 1)
            return new StylusPointCollection();

        // Reuses the source description, so the copied points keep the same properties.
        var c = new StylusPointCollection(src.Description, length);
        var end = start + length;
        for (var i = start; i < end; i++)
            c.Add(src[i]);
        return c;
    }

    /// <summary>
    /// Takes all the space offered, so the overlay can cover the area it is placed in.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => availableSize;

    protected override Size ArrangeOverride(Size finalSize)
    {
        // In presenter mode the host visuals are not children here, so there is nothing to
        // arrange.
        if (!_overlayMounted)
            return finalSize;

        for (var i = 0; i < MaxConcurrentWetStrokeSlots; i++)
        {
            if (_hostVisuals[i] is { } visual)
                visual.Offset = new Vector(0, 0);
        }

        return finalSize;
    }
}
