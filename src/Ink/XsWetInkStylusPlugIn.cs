/*
 * A WPF StylusPlugIn that copies raw stylus packets on the real-time stylus thread into a work
 * queue, then drains that queue on a separate ink thread (through InkPreviewDispatcherManager)
 * into one session per contact. Each session is smoothed and shown as wet preview on
 * FloatingLineVisualHost. When a contact ends it is frozen into _batchPending. Once no contact is
 * down, the batch is added as dry Strokes through IInkStrokeCommitTarget on the host UI
 * dispatcher, and a Wet→Dry handoff starts for each of the two host slots, tracked by bits in
 * _wetHandoffPendingBits. The two concurrent maps (stylus id→session id, session id→session) and
 * _activeContactCount are the shared state. A Down must create a session before Move or Up for
 * that stylus has any effect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media;
using System.Windows.Threading;
using CalmeFen.Toolbar.Pointer;

namespace CalmeFen.Ink;

/// <summary>
/// Wet ink via StylusPlugIn 的<b>输入线程</b>入队 + <b>Ink 线程</b>出队处理。
/// 抬笔后按批提交 Dry 笔画，再按槽位做 Wet→Dry handoff。
/// </summary>
public sealed class XsWetInkStylusPlugIn : StylusPlugIn {
    /// <summary>
    /// Phase for samples fed through EnqueueExternalSample; any value other than Down or Up is
    /// treated as Move there.
    /// </summary>
    public enum ExternalPhase : byte {
        Down  = 0,
        Move  = 1,
        Up    = 2,
    }

    /// <summary>
    /// Phase carried by each queued work item and remembered per stylus in _lastPhaseByStylus.
    /// </summary>
    private enum InkPhase {
        Down,
        Move,
        Up,
    }

    private readonly FloatingLineVisualHost _previewLine;
    private readonly InkPreviewDispatcherManager _inkManager;
    private readonly IInkStrokeCommitTarget _strokeCommitTarget;
    private readonly Func<WetInkPresentationMode>? _getPresentationMode;
    /// <summary>
    /// Comes from the preview host's dispatcher, or else the application dispatcher. Dry commit and
    /// handoff run on it, and a null or shut-down dispatcher makes a batch get abandoned.
    /// </summary>
    private readonly Dispatcher? _hostUiDispatcher;
    /// <summary>
    /// Replaced whole by UpdatePenStyleSnapshot; readers copy it into a local once, so each step
    /// works from one snapshot.
    /// </summary>
    private volatile WetInkPenStyleSnapshot? _penStyleSnapshot;
    /// <summary>
    /// 0/1 flag set with CompareExchange in ScheduleInkDrain, so at most one drain is posted at a
    /// time; the drain's finally block resets it.
    /// </summary>
    private int _inkDrainPosted;
    /// <summary>
    /// Canvas whose default attributes are the fallback for dry strokes; with it null,
    /// CommitBatchDry adds no stroke.
    /// </summary>
    private InkCanvas? _commitTargetCanvas;
    /// <summary>
    /// Counter behind TakeNextInkSessionId; it is only changed with Interlocked calls.
    /// </summary>
    private int _nextInkSessionId;
    /// <summary>已 Down 且尚未 Up 的湿笔画数（线程安全读）。</summary>
    private int _activeContactCount;
    /// <summary>Dry Handoff pending 按槽位分位记录。</summary>
    private int _wetHandoffPendingBits;

    /// <summary>
    /// Counts contacts that went Down and have not yet been lifted, timed out or aborted.
    /// </summary>
    public bool HasActiveWetStrokes => Volatile.Read(ref _activeContactCount) > 0;

    /// <summary>是否仍有「另一支」笔在湿区（排除指定笔）。</summary>
    public bool HasActiveWetStrokesOtherThan(int excludeHardwareStylusId) {
        // Looks only at stylus ids that still map to a session; the map entry is removed at Up, so
        // lifted strokes waiting in the batch do not count. With only stylus 5 mapped, excluding 5
        // gives false and excluding 7 gives true.
        foreach (var kv in _hardwareStylusToSessionId) {
            if (kv.Key != excludeHardwareStylusId) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A session that is still down with no Down or Move for this long is ended by
    /// RunNoUpTimeoutSweep.
    /// </summary>
    private const int WetStrokeNoUpTimeoutMs = 60_000;

    /// <summary>
    /// Keeps the sweep from scanning sessions on every drain; it runs at most once per second.
    /// </summary>
    private const int NoUpTimeoutSweepMinIntervalMs = 1000;

    /// <summary>
    /// Cap on queue length, applied only to Move items, so Down and Up are always queued and
    /// contacts still open and close.
    /// </summary>
    private const int MaxQueuedInkWorkItems = 16384;

    /// <summary>
    /// Tick of the last sweep; only the ink thread reads or writes it.
    /// </summary>
    private long _lastNoUpSweepTick64;

    /// <summary>
    /// State of one wet contact. It stays in _sessionsById after Up until its handoff completes or
    /// its batch is dropped.
    /// </summary>
    private sealed class StrokePadSession {
        public int SessionId;
        public int HardwareStylusId;
        /// <summary>
        /// Set once the contact has ended (Up, timeout or new Down on the same stylus);
        /// FinalizeSessionContactEnded uses it to act only once.
        /// </summary>
        public bool ContactUp;
        /// <summary>
        /// True for external samples by default; such sessions ignore the presentation mode, skip
        /// the highlighter override and survive AbortTransientWetStrokes.
        /// </summary>
        public bool BypassHostToolMode;
        /// <summary>速度→压力场；null 表示未启用。</summary>
        public SpeedPressureStroke? SpeedPressure;
        /// <summary>
        /// Updated on Down and Move; the no-Up sweep compares it with the current tick.
        /// </summary>
        public long LastActivityTick64;
        /// <summary>
        /// Points shown as wet ink; the same collection is cloned into the batch when the contact
        /// ends.
        /// </summary>
        public StylusPointCollection LivePreviewPoints { get; } = new StylusPointCollection();
        /// <summary>
        /// Template resolved at Down; it can be null, and CommitBatchDry then falls back to the
        /// canvas defaults.
        /// </summary>
        public DrawingAttributes? StrokeDrawingTemplate;
    }

    /// <summary>
    /// Filled from the RTS thread and external callers, emptied only by DrainQueueOnInkThread.
    /// </summary>
    private readonly ConcurrentQueue<InkWorkItem> _inkQueue = new();
    /// <summary>StylusDown 被丢弃的 stylus ID；其后续 Move/Up 在入队时吞掉。</summary>
    private readonly ConcurrentDictionary<int, byte> _targetUnverifiedDownIds = new();
    /// <summary>
    /// Serializes producers so items from different threads enter the queue one at a time.
    /// </summary>
    private readonly object _inkEnqueueSync = new();

    /// <summary>
    /// Sessions keyed by session id, including lifted ones waiting for handoff.
    /// </summary>
    private readonly ConcurrentDictionary<int, StrokePadSession> _sessionsById = new();
    /// <summary>
    /// Last phase seen per hardware stylus; a missing entry counts as Up in the drain.
    /// </summary>
    private readonly ConcurrentDictionary<int, InkPhase> _lastPhaseByStylus = new();
    /// <summary>
    /// Smoothing state keyed by hardware stylus id; removed when a contact ends.
    /// </summary>
    private readonly InkEmaQuadraticStrokePipeline _strokePipeline = new();
    /// <summary>湿笔画的实时收尾处理；开关见 <see cref="SetLiveTaperEnabled"/>。</summary>
    private readonly InkLiveTaperProcessor _liveTaper = new InkLiveTaperProcessor(10);
    /// <summary>
    /// Read by AppendSmoothedMoveOrUpPoint for each smoothed point.
    /// </summary>
    private bool _liveTaperEnabled = true;

    /// <summary>
    /// Stylus ids marked in OnStylusUpProcessed; the next non-bypass Up for that id removes the
    /// mark and discards the stroke instead of committing it.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _skipDryCommitForStylus = new();

    /// <summary>目标未验证时不进 Wet→Dry 干层（仅 Wet 预览）。</summary>
    private volatile bool _skipDryCommitWhenTargetUnverified = true;

    /// <summary>
    /// Current session of each hardware stylus; a new Down overwrites the entry.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _hardwareStylusToSessionId = new();
    /// <summary>
    /// Plain list, touched only from the ink-thread methods here; each entry is a frozen stroke
    /// waiting for TryFlushPendingBatchOnInkThread.
    /// </summary>
    private readonly List<PendingBatchStroke> _batchPending = new();

    public XsWetInkStylusPlugIn(
        FloatingLineVisualHost previewLine,
        InkPreviewDispatcherManager inkManager,
        IInkStrokeCommitTarget strokeCommitTarget,
        Func<WetInkPresentationMode>? getPresentationMode = null) {
        _previewLine = previewLine ?? throw new ArgumentNullException(nameof(previewLine));
        _inkManager = inkManager ?? throw new ArgumentNullException(nameof(inkManager));
        _strokeCommitTarget = strokeCommitTarget ?? throw new ArgumentNullException(nameof(strokeCommitTarget));
        _getPresentationMode = getPresentationMode;
        // Binds to the preview host's dispatcher first so dry commit runs where the host visual
        // lives.
        _hostUiDispatcher = previewLine.Dispatcher ?? Application.Current?.Dispatcher;
    }

    /// <summary>
    /// The snapshot is used from the next Down on; sessions already open keep the template resolved
    /// at their Down.
    /// </summary>
    public void UpdatePenStyleSnapshot(WetInkPenStyleSnapshot snapshot) {
        _penStyleSnapshot = snapshot;
    }

    /// <summary>
    /// A null or throwing callback yields PenStroke, so a failing mode source leaves normal inking
    /// on.
    /// </summary>
    private WetInkPresentationMode CurrentPresentationMode() {
        try {
            return _getPresentationMode?.Invoke() ?? WetInkPresentationMode.PenStroke;
        } catch {
            return WetInkPresentationMode.PenStroke;
        }
    }

    /// <summary>在 Ink 线程清除非 bypass 的湿笔画。</summary>
    public void AbortTransientWetStrokes() {
        // Posted at Send priority to the ink thread, because the session maps and batch list are
        // changed there.
        _inkManager.BeginInvokeInk(AbortTransientWetStrokesOnInkThread, DispatcherPriority.Send);
    }

    /// <summary>
    /// Works on a ToArray copy so sessions can be removed while iterating. Bypass sessions are
    /// kept. Lifted sessions waiting in the batch are removed too, and their batch entries are then
    /// dropped.
    /// </summary>
    private void AbortTransientWetStrokesOnInkThread() {
        foreach (var kv in _sessionsById.ToArray()) {
            var s = kv.Value;
            if (s.BypassHostToolMode) {
                continue;
            }

            _previewLine.ReleaseSessionFromInkPreviewThread(s.SessionId);
            _sessionsById.TryRemove(kv.Key, out _);
            _hardwareStylusToSessionId.TryRemove(s.HardwareStylusId, out _);
            // Marks the stylus as lifted, so a later Move that finds an empty session is treated
            // as coming after an Up.
            _lastPhaseByStylus[s.HardwareStylusId] = InkPhase.Up;
            _strokePipeline.Remove(s.HardwareStylusId);
            _liveTaper.RemoveSession(s.HardwareStylusId);
            _skipDryCommitForStylus.TryRemove(s.HardwareStylusId, out _);
            // Only contacts still down were counted, so only they decrement; a negative count is
            // clamped back to 0.
            if (!s.ContactUp) {
                if (Interlocked.Decrement(ref _activeContactCount) < 0) {
                    Interlocked.Exchange(ref _activeContactCount, 0);
                }
            }
        }

        // Keeps batch entries only for sessions that survived, which here means the bypass ones.
        _batchPending.RemoveAll(b => !_sessionsById.ContainsKey(b.SessionId));

        // With no session left, every counter, pending bit and slot flag is reset and all wet
        // drawing is cleared.
        if (_sessionsById.IsEmpty) {
            Interlocked.Exchange(ref _activeContactCount, 0);
            Interlocked.Exchange(ref _wetHandoffPendingBits, 0);
            _previewLine.ResetDrawSlotFlagsFromInkThread();
            _previewLine.ClearAllSessionsDrawingFromInkThread();

            return;
        }

        // Bypass sessions remain; if none of them is still down, their finished strokes can be
        // committed now.
        if (Volatile.Read(ref _activeContactCount) == 0) {
            TryFlushPendingBatchOnInkThread();
        }
    }

    /// <summary>
    /// Ends one stylus's contact without committing. It also clears its unverified marker so the
    /// stylus's next contact is not swallowed in EnqueueInk.
    /// </summary>
    private void AbortOneStylusWetStrokeOnInkThread(int hardwareStylusId) {
        _targetUnverifiedDownIds.TryRemove(hardwareStylusId, out _);
        if (!_hardwareStylusToSessionId.TryRemove(hardwareStylusId, out var sid)) {
            return;
        }

        // The stylus map entry is already gone at this point. If the session is missing too,
        // nothing else is cleaned.
        if (!_sessionsById.TryRemove(sid, out var session)) {
            return;
        }

        _previewLine.ReleaseSessionFromInkPreviewThread(session.SessionId);
        _lastPhaseByStylus[hardwareStylusId] = InkPhase.Up;
        _strokePipeline.Remove(hardwareStylusId);
        _liveTaper.RemoveSession(hardwareStylusId);
        _skipDryCommitForStylus.TryRemove(hardwareStylusId, out _);
        // The count is decremented even if this session had already been lifted, then clamped at
        // 0.
        var left = Interlocked.Decrement(ref _activeContactCount);
        if (left < 0) {
            Interlocked.Exchange(ref _activeContactCount, 0);
            left = 0;
        }

        // Drops the aborted stroke from the batch so it is never committed.
        _batchPending.RemoveAll(b => b.SessionId == sid);

        // If this was the last contact down, strokes from other styluses waiting in the batch are
        // flushed.
        if (left == 0) {
            TryFlushPendingBatchOnInkThread();
        }
    }

    /// <summary>Same visual tree as dry ink.</summary>
    public void BindCommitTargetCanvas(InkCanvas? canvas) => _commitTargetCanvas = canvas;

    /// <summary>
    /// Returns false for id 0 or for a Move dropped because the queue is full; otherwise the point
    /// is queued as a one-point work item and true is returned.
    /// </summary>
    public bool EnqueueExternalSample(
        int hardwareStylusId,
        ExternalPhase phase,
        StylusPoint point,
        bool bypassHostToolMode = true,
        int tabletDeviceId = -1,
        bool trustFirmwareObjectIds = true,
        SpeedPressureStroke? speedPressure = null) {
        // Id 0 is rejected here just as EnqueueInk drops RTS input with device id 0.
        if (hardwareStylusId == 0) {
            return false;
        }

        var p = phase switch {
            ExternalPhase.Down => InkPhase.Down,
            ExternalPhase.Up   => InkPhase.Up,
            _                  => InkPhase.Move,
        };
        // Only Move is dropped under backpressure, so Down and Up still pair up.
        if (p == InkPhase.Move && _inkQueue.Count >= MaxQueuedInkWorkItems) {
            return false;
        }

        EnqueueInkWork(
            p,
            new List<StylusPoint>(1) { point },
            hardwareStylusId,
            bypassHostToolMode: bypassHostToolMode,
            tabletDeviceId: tabletDeviceId,
            trustFirmwareObjectIds: trustFirmwareObjectIds,
            speedPressure: speedPressure);
        return true;
    }

    /// <summary>
    /// The abort travels through the same queue, so it is handled in order after samples already
    /// queued for that stylus.
    /// </summary>
    public void AbortExternalContact(int hardwareStylusId) {
        if (hardwareStylusId == 0) {
            return;
        }

        // An Up with no points and abort set; the drain routes it to
        // AbortOneStylusWetStrokeOnInkThread.
        EnqueueInkWork(InkPhase.Up, new List<StylusPoint>(0), hardwareStylusId, abort: true);
    }

    /// <summary>
    /// Smoothing factor for the preview pipeline; the pipeline handles its range.
    /// </summary>
    public void SetPreviewSmoothAlpha(float alpha) => _strokePipeline.SetAlpha(alpha);

    public bool PostQuadraticSmoothingEnabled {
        get => _strokePipeline.PostQuadraticSmoothingEnabled;
        set => _strokePipeline.PostQuadraticSmoothingEnabled = value;
    }

    /// <summary>湿笔实时收尾处理开关。</summary>
    public void SetLiveTaperEnabled(bool enabled) => _liveTaperEnabled = enabled;

    /// <summary>「目标未验证时保留 Wet 预览、放弃 Dry Commit」开关。</summary>
    public bool SkipDryCommitWhenTargetUnverified {
        // Volatile because OnStylusUpProcessed reads it on a different thread from the setter.
        get => _skipDryCommitWhenTargetUnverified;
        set => _skipDryCommitWhenTargetUnverified = value;
    }

    /// <summary>
    /// When attached to an InkCanvas, that canvas becomes the dry commit target and its built-in
    /// dynamic ink is asked to stop, so wet ink comes only from this plug-in.
    /// </summary>
    protected override void OnAdded() {
        base.OnAdded();
        if (Element is InkCanvas ic) {
            _commitTargetCanvas = ic;
            InkCanvasBuiltInDynamicInkSuppressor.TryStop(ic);
        }
    }

    /// <summary>
    /// The queue is emptied first so no stale work runs after removal; the abort is posted and, as
    /// above, keeps bypass sessions.
    /// </summary>
    protected override void OnRemoved() {
        _commitTargetCanvas = null;
        while (_inkQueue.TryDequeue(out _)) { }

        AbortTransientWetStrokes();
        base.OnRemoved();
    }

    /// <summary>RTS Down 处理完成回调：落笔点不允许书写或被指针仲裁抑制时，记下该 stylus 并在 Ink 线程撤销其湿笔画。</summary>
    protected override void OnStylusDownProcessed(object? callbackData, bool targetVerified) {
        // callbackData is the stylus id passed to NotifyWhenProcessed in EnqueueInk.
        if (callbackData is not int stylusId) {
            return;
        }

        // With a window available, the decision comes from hit testing the stylus position against
        // the toolbar; without a window, stylus device or element, or on any exception, it falls
        // back to !targetVerified.
        var drop = false;
        try {
            var stylusDevice = Stylus.CurrentStylusDevice;
            var canvas = Element;
            if (stylusDevice is not null && canvas is not null) {
                var hostWindow = Window.GetWindow(canvas);
                if (hostWindow is not null) {
                    var posWin = stylusDevice.GetPosition(hostWindow);
                    var visualParent = VisualTreeHelper.GetParent(canvas);
                    drop = !ToolbarInputHitResolver.AllowsInkInputForWindow(hostWindow, visualParent, canvas, posWin);
                } else {
                    drop = !targetVerified;
                }
            } else {
                drop = !targetVerified;
            }
        } catch {
            drop = !targetVerified;
        }

        // Even when the position allows ink, the pointer arbiter can still claim this contact.
        if (!drop && ToolbarPointerArbiter.ShouldSuppressWetInkForDigitizerContact(stylusId)) {
            drop = true;
        }

        if (!drop) {
            return;
        }

        // The marker makes EnqueueInk swallow this stylus's later Move items until its Up. The
        // session its Down may already have created is torn down on the ink thread.
        _targetUnverifiedDownIds[stylusId] = 0;
        _inkManager.BeginInvokeInk(() => AbortOneStylusWetStrokeOnInkThread(stylusId), DispatcherPriority.Send);
    }

    /// <summary>
    /// Walks visual parents from element upward and returns true when ancestor is met; a null start
    /// gives false.
    /// </summary>
    private static bool IsDescendantOrSelf(DependencyObject? element, DependencyObject ancestor) {
        for (var d = element; d is not null; d = VisualTreeHelper.GetParent(d)) {
            if (ReferenceEquals(d, ancestor)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs after the Up was processed; an unverified target with the switch on marks the stylus so
    /// the drain discards the stroke rather than committing it.
    /// </summary>
    protected override void OnStylusUpProcessed(object? callbackData, bool targetVerified) {
        if (callbackData is not int up) {
            return;
        }

        // Reads the volatile switch once per Up.
        if (!targetVerified && _skipDryCommitWhenTargetUnverified) {
            _skipDryCommitForStylus[up] = 0;
        }
    }

    protected override void OnStylusDown(RawStylusInput rawStylusInput) =>
        EnqueueInk(rawStylusInput, InkPhase.Down);

    protected override void OnStylusMove(RawStylusInput rawStylusInput) =>
        EnqueueInk(rawStylusInput, InkPhase.Move);

    protected override void OnStylusUp(RawStylusInput rawStylusInput) =>
        EnqueueInk(rawStylusInput, InkPhase.Up);

    /// <summary>
    /// Copies the packets into a list owned by the work item; an empty input gives an empty list.
    /// </summary>
    private static List<StylusPoint> CopyStylusPoints(RawStylusInput raw) {
        var coll = raw.GetStylusPoints();
        var n = coll.Count;
        if (n == 0) {
            return new List<StylusPoint>();
        }

        var list = new List<StylusPoint>(n);
        for (var i = 0; i < n; i++) {
            list.Add(coll[i]);
        }

        return list;
    }

    /// <summary>
    /// Rebuilds the point from X, Y and pressure only, so later code works with plain points.
    /// </summary>
    private static StylusPoint ToInkCompatibleStylusPoint(StylusPoint p) =>
        new StylusPoint(p.X, p.Y, p.PressureFactor);

    /// <summary>
    /// Hands out positive ids. At overflow, Increment returns int.MinValue, so the counter is reset
    /// to 0 and incremented to 1; if another thread races in, 1 is still returned.
    /// </summary>
    private int TakeNextInkSessionId() {
        var v = Interlocked.Increment(ref _nextInkSessionId);
        if (v > 0) {
            return v;
        }

        Interlocked.Exchange(ref _nextInkSessionId, 0);
        v = Interlocked.Increment(ref _nextInkSessionId);

        return v <= 0 ? 1 : v;
    }

    /// <summary>
    /// The arbiter is asked for every phase; the window hit test runs only on Down. Errors and a
    /// missing window, device or InkCanvas leave the input unsuppressed.
    /// </summary>
    private bool ShouldSuppressInkForRawStylusInput(int stylusDeviceId, InkPhase phase) {
        if (ToolbarPointerArbiter.ShouldSuppressWetInkForDigitizerContact(stylusDeviceId)) {
            return true;
        }

        if (phase != InkPhase.Down) {
            return false;
        }

        try {
            if (Element is not InkCanvas canvas) {
                return false;
            }

            var stylusDevice = Stylus.CurrentStylusDevice;
            var window = Window.GetWindow(canvas);
            if (stylusDevice is null || window is null) {
                return false;
            }

            var posWin = stylusDevice.GetPosition(window);
            var parent = VisualTreeHelper.GetParent(canvas);
            return !ToolbarInputHitResolver.AllowsInkInputForWindow(window, parent, canvas, posWin);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Runs on the RTS thread. The order of filters matters: device id 0, presentation mode,
    /// suppression, swallowed ids, then notification requests and backpressure. Every exception is
    /// caught here.
    /// </summary>
    private void EnqueueInk(RawStylusInput raw, InkPhase phase) {
        try {
            if (raw.StylusDeviceId == 0) {
                return;
            }

            // In TouchOverlay mode only Up passes, so sessions opened earlier can still end.
            if (CurrentPresentationMode() == WetInkPresentationMode.TouchOverlay && phase != InkPhase.Up) {
                return;
            }

            var sid = raw.StylusDeviceId;
            if (ShouldSuppressInkForRawStylusInput(sid, phase)) {
                return;
            }

            // A stylus dropped at Down has all its input swallowed; its Up also removes the marker
            // so its next contact starts clean.
            if (_targetUnverifiedDownIds.ContainsKey(sid)) {
                if (phase == InkPhase.Up) {
                    _targetUnverifiedDownIds.TryRemove(sid, out _);
                }

                return;
            }

            // Asks for OnStylusDownProcessed with the stylus id as callback data.
            if (phase == InkPhase.Down) {
                raw.NotifyWhenProcessed(sid);
            }

            if (phase == InkPhase.Up) {
                // Asks for OnStylusUpProcessed with the stylus id, used to mark strokes for
                // skipping dry commit.
                raw.NotifyWhenProcessed(raw.StylusDeviceId);
            }

            // Backpressure comes after the notification requests, so dropping a Move never loses a
            // Down or Up callback.
            if (phase == InkPhase.Move && _inkQueue.Count >= MaxQueuedInkWorkItems) {
                return;
            }

            // Whether firmware object ids can be trusted is checked only on Down; other phases
            // pass false.
            EnqueueInkWork(
                phase,
                CopyStylusPoints(raw),
                raw.StylusDeviceId,
                bypassHostToolMode: false,
                tabletDeviceId: raw.TabletDeviceId,
                trustFirmwareObjectIds: phase == InkPhase.Down && TryMatchConnectedTabletOnRti(raw.TabletDeviceId));
        } catch (Exception) {
            // RTS 线程上勿抛出未处理异常（否则可能 fast-fail 宿主）
        }
    }

    /// <summary>
    /// Takes the tablet name only if the current stylus device's tablet has this id, then matches
    /// either the name or the id against the snapshot's connected product names. Any failure gives
    /// false.
    /// </summary>
    private bool TryMatchConnectedTabletOnRti(int tabletDeviceId) {
        try {
            var snap = _penStyleSnapshot;
            string? tabName = null;
            var sd = Stylus.CurrentStylusDevice;
            if (sd?.TabletDevice is { } td && td.Id == tabletDeviceId) {
                tabName = td.Name;
            }

            return TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(tabName, snap?.ConnectedTouchProductNames)
                || TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(tabletDeviceId, snap?.ConnectedTouchProductNames);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Points are enqueued under the lock; the drain is scheduled after the lock is released.
    /// </summary>
    private void EnqueueInkWork(
        InkPhase phase,
        List<StylusPoint> points,
        int stylusDeviceId,
        bool abort = false,
        bool bypassHostToolMode = false,
        int tabletDeviceId = -1,
        bool trustFirmwareObjectIds = false,
        SpeedPressureStroke? speedPressure = null) {
        lock (_inkEnqueueSync) {
            _inkQueue.Enqueue(new InkWorkItem(
                phase,
                points,
                stylusDeviceId,
                abort,
                bypassHostToolMode,
                tabletDeviceId,
                trustFirmwareObjectIds,
                speedPressure));
        }

        ScheduleInkDrain();
    }

    /// <summary>
    /// Immutable record of one input step; Abort items ignore Phase and Points.
    /// </summary>
    private readonly struct InkWorkItem {
        public InkWorkItem(
            InkPhase phase,
            List<StylusPoint> points,
            int stylusDeviceId,
            bool abort = false,
            bool bypassHostToolMode = false,
            int tabletDeviceId = -1,
            bool trustFirmwareObjectIds = false,
            SpeedPressureStroke? speedPressure = null) {
            Phase = phase;
            Points = points;
            StylusDeviceId = stylusDeviceId;
            Abort = abort;
            BypassHostToolMode = bypassHostToolMode;
            TabletDeviceId = tabletDeviceId;
            TrustFirmwareObjectIds = trustFirmwareObjectIds;
            SpeedPressure = speedPressure;
        }

        public InkPhase Phase { get; }
        public List<StylusPoint> Points { get; }
        public int StylusDeviceId { get; }
        public bool Abort { get; }
        public bool BypassHostToolMode { get; }
        public int TabletDeviceId { get; }

        public bool TrustFirmwareObjectIds { get; }

        /// <summary>速度→压力场；随工作项进 Ink 线程。</summary>
        public SpeedPressureStroke? SpeedPressure { get; }
    }

    /// <summary>已 Down 却长时间无 Up 的湿笔画超时收尾。</summary>
    private void RunNoUpTimeoutSweep() {
        // Tick check first: with the last sweep 400 ms ago the method returns at once.
        var now = Environment.TickCount64;
        if (now - _lastNoUpSweepTick64 < NoUpTimeoutSweepMinIntervalMs) {
            return;
        }

        // With no session there is nothing to scan, but the tick still advances.
        if (_sessionsById.IsEmpty) {
            _lastNoUpSweepTick64 = now;

            return;
        }

        _lastNoUpSweepTick64 = now;
        foreach (var kv in _sessionsById.ToArray()) {
            var s = kv.Value;
            // Lifted sessions and those active within the last 60 s are left alone.
            if (s.ContactUp || now - s.LastActivityTick64 < WetStrokeNoUpTimeoutMs) {
                continue;
            }

            // 仅当字典里仍是本会话时摘掉 stylus-map，避免覆盖下一笔
            if (_hardwareStylusToSessionId.TryGetValue(s.HardwareStylusId, out var curOfStylus)
                && curOfStylus == s.SessionId) {
                _hardwareStylusToSessionId.TryRemove(s.HardwareStylusId, out _);
            }

            // Decremented without a clamp, unlike the abort paths.
            Interlocked.Decrement(ref _activeContactCount);
            _strokePipeline.Remove(s.HardwareStylusId);
            _liveTaper.RemoveSession(s.HardwareStylusId);
            // Same outcome as FinalizeSessionContactEnded: committing sessions with points are
            // shown as final and queued in the batch, others are released and removed.
            if (SessionCommitsDryInk(s) && s.LivePreviewPoints.Count >= 1) {
                _previewLine.PresentSessionFromInkThread(s.SessionId, s.LivePreviewPoints, s.StrokeDrawingTemplate, true);
                _batchPending.Add(new PendingBatchStroke {
                    SessionId = s.SessionId,
                    HostSlot = _previewLine.GetBoundSessionSlotFromInkThread(s.SessionId),
                    Snap = StylusPointCollectionUtil.Clone(s.LivePreviewPoints),
                    CommitDrawingAttributes = s.StrokeDrawingTemplate,
                });
            } else {
                _previewLine.ReleaseSessionFromInkPreviewThread(s.SessionId);
                _sessionsById.TryRemove(s.SessionId, out _);
            }

            // Marks the session ended, so later sweeps and FinalizeSessionContactEnded skip it.
            s.ContactUp = true;
        }
    }

    /// <summary>
    /// Undoes the slot flips made for this batch, clears each session's wet drawing and forgets the
    /// sessions, so nothing is committed.
    /// </summary>
    private void AbandonCommittedBatchOnInkThread(List<PendingBatchStroke> batch) {
        RollbackFlippedSlots(batch);
        foreach (var b in batch) {
            _previewLine.ClearSessionDrawingFromInkThread(b.SessionId);
            _sessionsById.TryRemove(b.SessionId, out _);
        }
    }

    private void TryFlushPendingBatchOnInkThread() {
        // Flushes only when no contact is down, so strokes lifted together are committed in one
        // batch.
        if (Volatile.Read(ref _activeContactCount) != 0) {
            return;
        }

        if (_batchPending.Count < 1) {
            return;
        }

        // The batch is copied and the shared list cleared, so strokes lifted while this batch is
        // committed go into the next batch.
        var batch = new List<PendingBatchStroke>(_batchPending.Count);
        batch.AddRange(_batchPending);
        _batchPending.Clear();

        // Each stroke's host slot is flipped away before the dry commit; failure paths later roll
        // these flips back.
        foreach (var b in batch) {
            _previewLine.FlipDrawSlotAwayFromInkThread(b.HostSlot);
        }

        var ui = _hostUiDispatcher;
        if (ui is null) {
            AbandonCommittedBatchOnInkThread(batch);

            return;
        }

        if (ui.HasShutdownStarted || ui.HasShutdownFinished) {
            AbandonCommittedBatchOnInkThread(batch);

            return;
        }

        // Runs on the UI thread. It adds one dry Stroke per non-empty snapshot, then starts a
        // handoff per slot. With no canvas bound no stroke is added, but the handoff below still
        // runs on snapshot counts.
        void CommitBatchDry() {
            var canvas = _commitTargetCanvas;
            try {
                if (canvas is not null) {
                    foreach (var b in batch) {
                        if (b.Snap.Count < 1) {
                            continue;
                        }

                        var sp = StylusPointCollectionUtil.ToDrawableStrokePoints(b.Snap);
                        // Attributes are cloned, so the committed stroke does not share its object
                        // with the session template or the canvas default.
                        var attrs = b.CommitDrawingAttributes?.Clone() ?? canvas.DefaultDrawingAttributes.Clone();
                        var pen = new Stroke(sp, attrs);
                        _strokeCommitTarget.AddCommittedStroke(pen);
                    }

                    try {
                        // Layout is updated so the new dry strokes are measured before the wet
                        // copies are handed off; a failure here is only logged.
                        canvas.UpdateLayout();
                    } catch (Exception exLayout) {
                        CrashLogger.LogException("Ink: WetPlugIn UpdateLayout batch", exLayout);
                    }
                }
            } catch (Exception ex) {
                // Any failure while adding strokes drops the whole batch: pending bits cleared,
                // flips rolled back, sessions removed.
                CrashLogger.LogException("Ink: WetPlugIn CommitBatchDry Strokes.Add", ex);
                DropBatchSessions(batch, "Strokes.Add exception");
                
                return;
            }

            var hasStrokes = false;
            foreach (var b in batch) {
                if (b.Snap.Count >= 1) {
                    hasStrokes = true;

                    break;
                }
            }

            // A batch made only of empty snapshots has nothing to hand off and is dropped.
            if (!hasStrokes) {
                DropBatchSessions(batch, "no strokes in batch");
                
                return;
            }

            // Marks which of the two slots the batch uses; an invalid slot counts as 0. With slots
            // {1, invalid, 1}, both 0 and 1 are marked.
            var activeSlotsInBatch = new bool[2];
            foreach (var b in batch) {
                var slot = FloatingLineVisualHost.IsValidHandoffSlot(b.HostSlot)
                    ? b.HostSlot
                    : 0;
                activeSlotsInBatch[slot] = true;
            }

            for (var slot = 0; slot < activeSlotsInBatch.Length; slot++) {
                if (!activeSlotsInBatch[slot]) {
                    continue;
                }

                // Collects this slot's non-empty strokes, using the same slot normalization as
                // above.
                var slotBatch = new List<PendingBatchStroke>();
                foreach (var b in batch) {
                    var bSlot = FloatingLineVisualHost.IsValidHandoffSlot(b.HostSlot) ? b.HostSlot : 0;
                    if (bSlot != slot || b.Snap.Count < 1) {
                        continue;
                    }

                    slotBatch.Add(b);
                }

                if (slotBatch.Count < 1) {
                    continue;
                }

                // If the slot is neither ready for handoff nor promotable from idle, the dry
                // strokes stay committed while the wet drawing is cleared and the sessions
                // dropped.
                if (!_previewLine.CanStartWetToDryHandoff(slot)
                    && !_previewLine.TryPromoteIdleToDrawing(slot)) {
                    FloatingLineVisualHost.LogWetHandoffHole(
                        $"BATCH_COMMIT_ABORT slot={slot} phases={_previewLine.FormatHandoffSlotPhasesForTrace()} — 非 Drawing 仍提交干透：不置 pending，直接摘湿");
                    _previewLine.ClearWetDrawingIfSlotIdle(slot);
                    DropBatchSessions(slotBatch, "CanStartWetToDryHandoff=false");
                    continue;
                }

                // The pending bit is set before scheduling, so BeginSend can tell an orphaned slot
                // from one never used.
                SetHandoffPending(slot, true);
                ScheduleBatchBeginWetToDryAfterDryPainted(slotBatch, slot);
            }
        }

        // Runs inline when already on the UI thread, else posts at Send priority; a failure to
        // post abandons the batch.
        try {
            if (ui.CheckAccess()) {
                CommitBatchDry();
            } else {
                ui.BeginInvoke(DispatcherPriority.Send, (Action)CommitBatchDry);
            }
        } catch (Exception ex) {
            CrashLogger.LogException("Ink: WetPlugIn TryFlushPendingBatchOnInkThread", ex);
            AbandonCommittedBatchOnInkThread(batch);
        }
    }

    /// <summary>
    /// Starts the handoff for one slot's strokes on the UI dispatcher. Called from CommitBatchDry,
    /// which runs on that dispatcher, so CheckAccess is true and BeginSend runs at once.
    /// </summary>
    private void ScheduleBatchBeginWetToDryAfterDryPainted(List<PendingBatchStroke> batch, int hostSlot) {
        var ui = _hostUiDispatcher;
        if (ui is null || ui.HasShutdownStarted || ui.HasShutdownFinished) {
            CompleteHandoff(batch, ok: false, "UI dispatcher unavailable");
            return;
        }

        // Start tick, used only for elapsed milliseconds in the trace text.
        var scheduleTick = Environment.TickCount64;

        void BeginSend() {
            try {
                // Readiness is checked again, since the slot phase can change between the check in
                // CommitBatchDry and this call.
                var ready = _previewLine.CanStartWetToDryHandoff(hostSlot);
                _ = FloatingLineVisualHost.LogWetHandoffTiming;

                if (!ready) {
                    FloatingLineVisualHost.LogWetHandoffHole(
                        $"BATCH_SEND_REJECT slot={hostSlot} phases={_previewLine.FormatHandoffSlotPhasesForTrace()} +{Environment.TickCount64 - scheduleTick}ms");

                    // Pending yet idle means the slot finished or reset without this batch: wet
                    // drawing is cleared and the handoff completed as failed. Otherwise the batch
                    // is dropped.
                    if (IsHandoffPending(hostSlot) && _previewLine.IsHandoffSlotIdle(hostSlot)) {
                        _previewLine.ClearWetDrawingIfSlotIdle(hostSlot);
                        CompleteHandoff(
                            batch,
                            ok: false,
                            $"BATCH_ORPHAN_RECOVER slot={hostSlot}");
                        FloatingLineVisualHost.LogWetHandoffHole(
                            $"BATCH_ORPHAN_RECOVER slot={hostSlot} — ClearWet + pending=false");
                    } else {
                        DropBatchSessions(batch, $"BATCH_SEND_REJECT slot={hostSlot}");
                    }

                    return;
                }

                // The host is given the session ids and a callback; on completion the sessions are
                // removed and the flips kept, with no rollback.
                var sent = _previewLine.BeginWetToDryTransition(
                    hostSlot,
                    CollectBatchSessionIds(batch),
                    () => {
                        _ = FloatingLineVisualHost.LogWetHandoffTiming;

                        CompleteHandoff(batch, ok: true, $"onComplete slot={hostSlot}");
                    });

                _ = FloatingLineVisualHost.LogWetHandoffTiming;

                // If the host refused, the wet drawing of an idle slot is cleared and the batch
                // completes as failed.
                if (!sent) {
                    _previewLine.ClearWetDrawingIfSlotIdle(hostSlot);
                    CompleteHandoff(batch, ok: false, $"BeginWetToDryTransition returned false slot={hostSlot}");
                }
            } catch (Exception ex) {
                CrashLogger.LogException("Ink: WetPlugIn batch BeginWetToDry", ex);
                CompleteHandoff(batch, ok: false, "BeginWetToDry exception");
                // The exception is rethrown after cleanup; when BeginSend ran inline, the catch
                // below logs it and calls CompleteHandoff a second time.
                throw;
            }
        }

        try {
            if (ui.CheckAccess()) {
                BeginSend();
            } else {
                ui.BeginInvoke(DispatcherPriority.Send, (Action)BeginSend);
            }
        } catch (Exception ex) {
            CrashLogger.LogException("Ink: WetPlugIn ScheduleBatchBeginWetToDry", ex);
            CompleteHandoff(batch, ok: false, "ScheduleBatchBeginWetToDry exception");
        }
    }

    /// <summary>
    /// Clears pending bits, rolls flips back only on failure, then removes the sessions; on success
    /// the flipped slots stay as they are.
    /// </summary>
    private void CompleteHandoff(List<PendingBatchStroke> batch, bool ok, string reason) {
        ClearHandoffPendingForBatch(batch);

        if (!ok) {
            RollbackFlippedSlots(batch);
        }

        foreach (var b in batch) {
            _sessionsById.TryRemove(b.SessionId, out _);
        }

        _ = FloatingLineVisualHost.LogWetHandoffTiming;
    }

    /// <summary>
    /// Always rolls back flips, whatever the handoff state, then removes the sessions.
    /// </summary>
    private void DropBatchSessions(List<PendingBatchStroke> batch, string reason) {
        ClearHandoffPendingForBatch(batch);
        RollbackFlippedSlots(batch);

        foreach (var b in batch) {
            _sessionsById.TryRemove(b.SessionId, out _);
        }

        _ = FloatingLineVisualHost.LogWetHandoffTiming;
    }

    /// <summary>
    /// Invalid slots map to 0, matching the two-entry arrays used for slots in this class.
    /// </summary>
    private static int NormalizeHandoffSlot(int hostSlot) =>
        !FloatingLineVisualHost.IsValidHandoffSlot(hostSlot) ? 0 : hostSlot;

    private static int[] CollectBatchSessionIds(List<PendingBatchStroke> batch) {
        var ids = new int[batch.Count];
        for (var i = 0; i < batch.Count; i++) {
            ids[i] = batch[i].SessionId;
        }

        return ids;
    }

    /// <summary>
    /// One bit per slot: slot 1 gives bit 2 (0b10). Clearing a slot's bit clears it for every batch
    /// on that slot.
    /// </summary>
    private void SetHandoffPending(int hostSlot, bool pending) {
        var bit = 1 << NormalizeHandoffSlot(hostSlot);
        if (pending) {
            Interlocked.Or(ref _wetHandoffPendingBits, bit);
        } else {
            Interlocked.And(ref _wetHandoffPendingBits, ~bit);
        }
    }

    private bool IsHandoffPending(int hostSlot) =>
        (Volatile.Read(ref _wetHandoffPendingBits) & (1 << NormalizeHandoffSlot(hostSlot))) != 0;

    private void ClearHandoffPendingForBatch(List<PendingBatchStroke> batch) {
        foreach (var b in batch) {
            SetHandoffPending(b.HostSlot, false);
        }
    }

    /// <summary>
    /// Rolls back each distinct slot once; three strokes on slot 1 give one rollback call.
    /// </summary>
    private void RollbackFlippedSlots(List<PendingBatchStroke> batch) {
        var seen = new bool[2];
        foreach (var b in batch) {
            var slot = NormalizeHandoffSlot(b.HostSlot);
            if (seen[slot]) {
                continue;
            }

            seen[slot] = true;
            _previewLine.RollbackDrawSlotFlipIfNotTransitioning(slot);
        }
    }

    /// <summary>
    /// Trusted if the RTS Down already matched the tablet, or if the tablet id matches a connected
    /// product name in the snapshot.
    /// </summary>
    private static bool ShouldTrustFirmwareObjectIds(in InkWorkItem item, WetInkPenStyleSnapshot snap) =>
        item.TrustFirmwareObjectIds
        || TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(
            item.TabletDeviceId,
            snap.ConnectedTouchProductNames);

    /// <summary>下笔解析模板；解析失败时回退 <see cref="WetInkPenStyleSnapshot.TemplateClone"/>。</summary>
    private DrawingAttributes? ResolveStrokeDrawingTemplate(InkWorkItem item) {
        // Without a snapshot the template is null, so the dry stroke later uses the canvas default
        // attributes.
        var snap = _penStyleSnapshot;
        if (snap is null) {
            return null;
        }

        // Host-mode strokes follow the local highlighter setting first; bypass strokes go through
        // the resolver.
        if (!item.BypassHostToolMode && snap.LocalInkIsHighlighter && snap.HighlighterTemplate is not null) {
            return snap.HighlighterTemplate;
        }

        DrawingAttributes? resolved = null;
        try {
            resolved = TouchPenStrokeStyleResolver.ResolveStrokeDrawingAttributesForStylusDown(
                snap,
                item.StylusDeviceId,
                item.Points,
                item.TrustFirmwareObjectIds,
                item.TabletDeviceId);
        } catch (Exception) {
            // RTS/Ink 工作线程：禁止未处理异常冲出宿主
        }

        return resolved ?? snap.TemplateClone;
    }

    /// <summary>荧光笔会话（模板 <see cref="DrawingAttributes.IsHighlighter"/>）不做实时收尾处理。</summary>
    private bool SessionSkipsLiveTaper(int stylusDeviceId) {
        // The lookup uses the current stylus map, so it returns false once the map entry for the
        // stylus is gone.
        if (!_hardwareStylusToSessionId.TryGetValue(stylusDeviceId, out var sessionId)
            || !_sessionsById.TryGetValue(sessionId, out var session)) {
            return false;
        }

        return session.StrokeDrawingTemplate?.IsHighlighter == true;
    }

    /// <summary>
    /// Looks up the session by stylus id; a highlighter session gets a constant pressure of 1.
    /// </summary>
    private StylusPoint FlattenPressureIfHighlighter(int stylusDeviceId, StylusPoint p) =>
        !SessionSkipsLiveTaper(stylusDeviceId)
            ? p
            : new StylusPoint(p.X, p.Y, 1f);

    /// <summary>
    /// Same rule with the session already at hand, as used at Down before the session is mapped.
    /// </summary>
    private static StylusPoint FlattenPressureIfHighlighter(StrokePadSession session, StylusPoint p) =>
        session.StrokeDrawingTemplate?.IsHighlighter != true
            ? p
            : new StylusPoint(p.X, p.Y, 1f);

    /// <summary>
    /// The pipeline turns one raw point into zero or more smoothed points in chunk. Each is added
    /// via the live taper or, for highlighters or with taper off, directly. flushBezierTail is true
    /// only for an Up's last point.
    /// </summary>
    private void AppendSmoothedMoveOrUpPoint(
        int stylusDeviceId,
        StylusPoint raw,
        StylusPointCollection livePreviewPoints,
        bool flushBezierTail) {
        var chunk = new List<StylusPoint>(16);
        _strokePipeline.PushRawSample(
            stylusDeviceId,
            ToInkCompatibleStylusPoint(raw),
            chunk,
            flushBezierTail);

        var liveBefore = livePreviewPoints.Count;
        foreach (var sp in chunk) {
            if (_liveTaperEnabled && !SessionSkipsLiveTaper(stylusDeviceId)) {
                _liveTaper.TryAppendSmoothedPoint(stylusDeviceId, sp, livePreviewPoints, 1e-8);
            } else {
                AppendPreviewStylusPoint(livePreviewPoints, FlattenPressureIfHighlighter(stylusDeviceId, sp));
            }
        }

        // If nothing was added, the smoothing state is reseeded at the last shown point so the
        // filter restarts from what is on screen.
        if (livePreviewPoints.Count == liveBefore && liveBefore > 0) {
            var fallback = livePreviewPoints[liveBefore - 1];
            _strokePipeline.SeedEmaOnly(stylusDeviceId, fallback.X, fallback.Y);
        }
    }

    /// <summary>
    /// Non-finite coordinates are dropped. Non-finite pressure becomes 0.5 and pressure is clamped
    /// to [0, 1], so 1.3 becomes 1. A point closer than 1e-4 to the previous one (squared distance
    /// below 1e-8) is skipped.
    /// </summary>
    private static void AppendPreviewStylusPoint(StylusPointCollection live, StylusPoint worldSp) {
        if (!double.IsFinite(worldSp.X) || !double.IsFinite(worldSp.Y)) {
            return;
        }

        var press = worldSp.PressureFactor;
        if (!float.IsFinite(press)) {
            press = 0.5f;
        }

        press = press < 0f ? 0f : press > 1f ? 1f : press;
        var unified = new StylusPoint(worldSp.X, worldSp.Y, press);
        if (live.Count > 0) {
            var prev = live[^1];
            var dx = unified.X - prev.X;
            var dy = unified.Y - prev.Y;
            if (dx * dx + dy * dy < 1e-8) {
                return;
            }
        }

        live.Add(unified);
    }

    private void TryImmediateWetPresentAfterDown(StrokePadSession session) {
        // Shows the stroke at once as not final, so a tap shows ink before any Move arrives.
        if (session.LivePreviewPoints.Count < 1 || !FloatingLineVisualHost.IsValidInkSessionId(session.SessionId)) {
            return;
        }

        _previewLine.PresentSessionFromInkThread(
            session.SessionId,
            session.LivePreviewPoints,
            session.StrokeDrawingTemplate,
            false);
    }

    /// <summary>
    /// Handles queued items in order, then runs the timeout sweep, presents every live session and
    /// tries a batch flush. The finally block lets the next drain be scheduled.
    /// </summary>
    private void DrainQueueOnInkThread() {
        try {
            while (_inkQueue.TryDequeue(out var item)) {
                var sid = item.StylusDeviceId;
                // Abort items skip the phase logic and tear down that stylus's contact.
                if (item.Abort) {
                    AbortOneStylusWetStrokeOnInkThread(sid);
                    continue;
                }

                // A stylus never seen counts as previously lifted.
                if (!_lastPhaseByStylus.TryGetValue(sid, out var prevPh)) {
                    prevPh = InkPhase.Up;
                }

                switch (item.Phase) {
                    case InkPhase.Down:
                        var startMode = CurrentPresentationMode();
                        // Gate set only when firmware ids are trusted, the first point's packed
                        // value parses to 0 and any finger-pen flyout suppression flag is on; a
                        // parse error leaves it off.
                        var fingerPenFlyoutGate = false;
                        try {
                            var snapDown = _penStyleSnapshot;
                            if (snapDown is not null
                                && sid != 0
                                && item.Points.Count > 0
                                && ShouldTrustFirmwareObjectIds(in item, snapDown)
                                && TouchStylusContactFeatures.TryParseHardwareAzimuthPacked(
                                    item.Points[0],
                                    out var kFlyDown,
                                    out _)
                                && kFlyDown == 0
                                && (snapDown.SuppressWetInkStrokeForFingerPenFlyoutErase
                                    || snapDown.SuppressWetInkStrokeForFingerPenFlyoutSelect
                                    || snapDown.SuppressWetInkStrokeForFingerPenFlyoutPage)) {
                                fingerPenFlyoutGate = true;
                            }
                        } catch (Exception) {
                            // 采包异常时不置门闩，保持原先放行行为
                        }

                        // Host-mode Down outside PenStroke mode, or under the gate, only records
                        // the phase; no session is created, so later Move and Up for this stylus
                        // find none.
                        if (!item.BypassHostToolMode
                            && (startMode != WetInkPresentationMode.PenStroke
                                || fingerPenFlyoutGate)) {
                            _lastPhaseByStylus[sid] = InkPhase.Down;
                            continue;
                        }

                        // Flushes strokes lifted before this Down, so they are not held back while
                        // the new contact is down.
                        TryFlushPendingBatchOnInkThread();
                        // Clears a skip mark left from an earlier contact, so it cannot discard
                        // this stroke.
                        _skipDryCommitForStylus.TryRemove(sid, out _);
                        // A stylus that still has a session missed its Up; that session is ended
                        // and queued for commit before the new one replaces it.
                        if (_hardwareStylusToSessionId.TryGetValue(sid, out var retSid)
                            && _sessionsById.TryGetValue(retSid, out var retired)) {
                            FinalizeSessionContactEnded(retired, skipDry: false, removeHardwareMap: true);
                            TryFlushPendingBatchOnInkThread();
                        }

                        var ns = new StrokePadSession {
                            SessionId = TakeNextInkSessionId(),
                            HardwareStylusId = sid,
                            LastActivityTick64 = Environment.TickCount64,
                            BypassHostToolMode = item.BypassHostToolMode,
                            StrokeDrawingTemplate = ResolveStrokeDrawingTemplate(item),
                            SpeedPressure = item.SpeedPressure
                        };
                        // Mapping replaces any older entry; the count goes up once per session and
                        // down once when it ends.
                        _hardwareStylusToSessionId[sid] = ns.SessionId;
                        Interlocked.Increment(ref _activeContactCount);
                        // Down points are added unsmoothed; highlighter sessions get pressure 1.
                        foreach (var pt in item.Points) {
                            AppendPreviewStylusPoint(
                                ns.LivePreviewPoints,
                                FlattenPressureIfHighlighter(ns, ToInkCompatibleStylusPoint(pt)));
                        }

                        ns.SpeedPressure?.Collect(item.Points, ns.LivePreviewPoints, ns.StrokeDrawingTemplate?.Width ?? 0.0);
                        if (ns.LivePreviewPoints.Count > 0) {
                            var seedPt = ns.LivePreviewPoints[^1];
                            // The smoothing state starts at the last Down point so the first Move
                            // continues from it.
                            _strokePipeline.SeedAfterDown(sid, seedPt);
                        }

                        _sessionsById[ns.SessionId] = ns;
                        try {
                            if (_hostUiDispatcher is { } hostUi && !hostUi.HasShutdownStarted && !hostUi.HasShutdownFinished) {
                                // Posted to the UI thread; a failure to post is ignored and the
                                // stroke still proceeds.
                                _ = hostUi.BeginInvoke(new Action(() => _previewLine.AcquireHostForNewStroke()), DispatcherPriority.Send);
                            }
                        } catch (Exception) {
                        }

                        TryImmediateWetPresentAfterDown(ns);
                        _lastPhaseByStylus[sid] = InkPhase.Down;
                        break;

                    case InkPhase.Move:
                        // Host-mode Move outside PenStroke mode only records the phase.
                        if (CurrentPresentationMode() != WetInkPresentationMode.PenStroke
                            && !item.BypassHostToolMode) {
                            _lastPhaseByStylus[sid] = InkPhase.Move;
                            continue;
                        }

                        if (!_hardwareStylusToSessionId.TryGetValue(sid, out var msid)
                            || !_sessionsById.TryGetValue(msid, out var sesM)) {
                            _lastPhaseByStylus[sid] = InkPhase.Move;
                            continue;
                        }

                        // Moves after the session has ended (timeout) are ignored.
                        if (sesM.ContactUp) {
                            _lastPhaseByStylus[sid] = InkPhase.Move;
                            continue;
                        }

                        // An empty session whose stylus was last seen lifted gets no points from
                        // this Move.
                        if (sesM.LivePreviewPoints.Count == 0 && prevPh == InkPhase.Up) {
                            _lastPhaseByStylus[sid] = InkPhase.Move;
                            continue;
                        }

                        for (var mi = 0; mi < item.Points.Count; mi++) {
                            AppendSmoothedMoveOrUpPoint(
                                sid,
                                item.Points[mi],
                                sesM.LivePreviewPoints,
                                flushBezierTail: false);
                        }

                        // Speed-pressure data is fed the raw points and the updated preview, with
                        // 0 as width when there is no template.
                        sesM.SpeedPressure?.Collect(
                            item.Points,
                            sesM.LivePreviewPoints,
                            sesM.StrokeDrawingTemplate?.Width ?? 0.0);
                        sesM.LastActivityTick64 = Environment.TickCount64;

                        _lastPhaseByStylus[sid] = InkPhase.Move;
                        break;

                    case InkPhase.Up:
                        if (!_hardwareStylusToSessionId.TryGetValue(sid, out var usid)
                            || !_sessionsById.TryGetValue(usid, out var ses)) {
                            _lastPhaseByStylus[sid] = InkPhase.Up;
                            continue;
                        }

                        // The skip mark applies only to host-mode strokes; TryRemove consumes it
                        // so it affects this one Up.
                        var skipDry = !item.BypassHostToolMode
                                      && _skipDryCommitForStylus.TryRemove(sid, out _);
                        // Host-mode strokes commit only if the mode is PenStroke at Up time.
                        var commitDry = item.BypassHostToolMode
                                        || CurrentPresentationMode() == WetInkPresentationMode.PenStroke;

                        // Only the last Up point flushes the smoothing tail.
                        for (var ui = 0; ui < item.Points.Count; ui++) {
                            var last = ui == item.Points.Count - 1;
                            AppendSmoothedMoveOrUpPoint(
                                sid,
                                item.Points[ui],
                                ses.LivePreviewPoints,
                                last);
                        }

                        ses.SpeedPressure?.Collect(
                            item.Points,
                            ses.LivePreviewPoints,
                            ses.StrokeDrawingTemplate?.Width ?? 0.0);

                        // Discarded strokes are released right away and never enter the batch.
                        if (skipDry || !commitDry) {
                            _hardwareStylusToSessionId.TryRemove(sid, out _);
                            Interlocked.Decrement(ref _activeContactCount);
                            _strokePipeline.Remove(sid);
                            _liveTaper.RemoveSession(sid);
                            _previewLine.ReleaseSessionFromInkPreviewThread(ses.SessionId);
                            _sessionsById.TryRemove(ses.SessionId, out _);
                        } else {
                            FinalizeSessionContactEnded(ses, skipDry: false, removeHardwareMap: true);
                        }

                        // With the last contact lifted, the batch holding this stroke is flushed.
                        if (Volatile.Read(ref _activeContactCount) == 0) {
                            TryFlushPendingBatchOnInkThread();
                        }

                        _lastPhaseByStylus[sid] = InkPhase.Up;
                        break;
                }
            }

            RunNoUpTimeoutSweep();

            // Presents each session that is still down and has points, sorted by stylus id so the
            // drawing order stays stable between drains.
            var liveList = new List<(StrokePadSession Session, int StylusId)>(8);
            foreach (var kv in _sessionsById) {
                var s = kv.Value;
                if (!FloatingLineVisualHost.IsValidInkSessionId(s.SessionId) || s.LivePreviewPoints.Count < 1 || s.ContactUp) {
                    continue;
                }

                liveList.Add((s, kv.Key));
            }

            if (liveList.Count > 1) {
                liveList.Sort((a, b) => a.StylusId.CompareTo(b.StylusId));
            }

            for (var pi = 0; pi < liveList.Count; pi++) {
                var s = liveList[pi].Session;
                _previewLine.PresentSessionFromInkThread(
                    s.SessionId,
                    s.LivePreviewPoints,
                    s.StrokeDrawingTemplate,
                    s.ContactUp);
            }

            // A final flush covers batches left when contacts ended through the sweep.
            TryFlushPendingBatchOnInkThread();
        } finally {
            // The flag is reset before checking the queue, so items enqueued while the drain was
            // finishing trigger a new drain instead of being stranded.
            Interlocked.Exchange(ref _inkDrainPosted, 0);
            if (!_inkQueue.IsEmpty) {
                ScheduleInkDrain();
            }
        }
    }

    private void ScheduleInkDrain() {
        // Only the caller that switches the flag from 0 to 1 posts a drain.
        if (Interlocked.CompareExchange(ref _inkDrainPosted, 1, 0) != 0) {
            return;
        }

        _inkManager.BeginInvokeInk(DrainQueueOnInkThread, DispatcherPriority.Send);
    }

    /// <summary>
    /// Reads the mode when called, not when the stroke started.
    /// </summary>
    private bool SessionCommitsDryInk(StrokePadSession session) =>
        session.BypassHostToolMode || CurrentPresentationMode() == WetInkPresentationMode.PenStroke;

    private void FinalizeSessionContactEnded(StrokePadSession upSession, bool skipDry, bool removeHardwareMap) {
        // Returns at once for a session already ended, so a contact is counted down only once
        // here.
        if (upSession.ContactUp) {
            return;
        }

        if (removeHardwareMap) {
            _hardwareStylusToSessionId.TryRemove(upSession.HardwareStylusId, out _);
        }

        Interlocked.Decrement(ref _activeContactCount);
        _strokePipeline.Remove(upSession.HardwareStylusId);
        _liveTaper.RemoveSession(upSession.HardwareStylusId);

        // Non-committing strokes are released and forgotten with no batch entry.
        if (skipDry || !SessionCommitsDryInk(upSession)) {
            _previewLine.ReleaseSessionFromInkPreviewThread(upSession.SessionId);
            _sessionsById.TryRemove(upSession.SessionId, out _);
            return;
        }

        // A stroke with points is presented as final, then queued with a cloned snapshot and the
        // slot bound to its session.
        if (upSession.LivePreviewPoints.Count >= 1) {
            _previewLine.PresentSessionFromInkThread(
                upSession.SessionId,
                upSession.LivePreviewPoints,
                upSession.StrokeDrawingTemplate,
                true);

            _batchPending.Add(new PendingBatchStroke {
                SessionId = upSession.SessionId,
                HostSlot = _previewLine.GetBoundSessionSlotFromInkThread(upSession.SessionId),
                Snap = StylusPointCollectionUtil.Clone(upSession.LivePreviewPoints),
                CommitDrawingAttributes = upSession.StrokeDrawingTemplate,
            });
        } else {
            // An empty stroke has nothing to commit and is released.
            _previewLine.ReleaseSessionFromInkPreviewThread(upSession.SessionId);
            _sessionsById.TryRemove(upSession.SessionId, out _);
        }

        upSession.ContactUp = true;
    }

    /// <summary>单条待提交湿笔画（冻结快照）。</summary>
    private sealed class PendingBatchStroke {
        public int SessionId;
        /// <summary>
        /// Slot bound to the session when the contact ended; an invalid value is treated as slot 0.
        /// </summary>
        public int HostSlot;

        /// <summary>
        /// A clone of the live points, so later changes to the session do not alter what is
        /// committed.
        /// </summary>
        public StylusPointCollection Snap = null!;

        public DrawingAttributes? CommitDrawingAttributes;
    }
}
