/*
 * Turns per-contact pen and touch samples into ink strokes for the dry mode. Each contact is keyed
 * by CombineSessionKey and gets a SessionState. A down may also create a LiveDrySession preview
 * under the optional dry root. Each move keeps its raw point, runs it through the shared smoothing
 * pipeline and the live taper into the session's CurrentSegment, bakes the settled front of that
 * segment into frozen visuals and redraws only the tail. On contact end the raw samples are
 * replayed through fresh smoothing and taper objects to build one stroke, which replaces the
 * segment on the canvas before the completion callback runs. Smoothing and taper state is keyed by
 * the same session key, so each path that ends a session also calls FinalizeTaperZone.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen.Ink;

/// <summary>
/// Dry 模式：实时墨 StylusPoint 收集（1:1）。
/// 采样经 EMA+二次贝塞尔平滑，再复用 <see cref="InkLiveTaperProcessor"/> 做末端锥度。
/// TouchUp/PenUp 后从原始采样缓冲区重建规整笔画，
/// 仅将重建后的单笔画写入画布。
/// </summary>
public sealed class DryInkStrokeSessionController : System.IDisposable
{
    public const int GraduatedBodyPointCount = 20;
    public const int SegmentPointCount = 20;

    /// <summary>
    /// Stroke target. When no dry root is given, each down's segment is added to these strokes at
    /// once; otherwise strokes reach it only when a session is committed.
    /// </summary>
    private readonly System.Windows.Controls.InkCanvas _canvas;
    /// <summary>
    /// Gets the committed strokes after a contact end or a ruler commit. Exceptions it throws are
    /// written to Trace and swallowed.
    /// </summary>
    private readonly System.Action<System.Collections.Generic.IReadOnlyList<System.Windows.Ink.Stroke>>? _onSessionCompleted;
    private readonly System.Action<int, int, System.Windows.Ink.Stroke>? _onCurrentSegmentChanged;
    /// <summary>
    /// Set only by Dispose. Public mutators check it and return early, so a disposed controller
    /// ignores all input.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// One entry per active contact, keyed by CombineSessionKey. A key is present from its down
    /// until contact end, cancel, abort, commit or clear.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, SessionState> _trackers = new();

    /// <summary>Dry 模式下的笔画前端（受击层 <c>DryInkOverlayLayer</c>），不立即写入 <see cref="_canvas"/>.Strokes。</summary>
    private System.Windows.Media.ContainerVisual? _dryLiveRoot;

    /// <summary>实时锥度处理：逐点追加平滑后的采样。</summary>
    private readonly InkLiveTaperProcessor _liveTaper = new(10);

    /// <summary>与 Wet 一致的拦截采样链：<see cref="InkEmaQuadraticStrokePipeline"/> 的 PushRawSample。</summary>
    private readonly InkEmaQuadraticStrokePipeline _strokePipeline = new();
    /// <summary>
    /// Null until SetSmoothAlpha is called. It is copied into each new SessionState so that
    /// rebuilding on contact end uses the alpha that was in force at the down.
    /// </summary>
    private float? _smoothAlpha;
    /// <summary>
    /// Scratch output buffer shared by all AppendWithLiveTaper calls, which clear it on entry
    /// instead of allocating a new list per sample.
    /// </summary>
    private readonly System.Collections.Generic.List<StylusPoint> _bezBufScratch = new(32);

    /// <summary>Dry 分段笔画的实时可视化片段：CurrentSegment 的已完成段（Frozen）+ 活动尾段（可替换）。</summary>
    private readonly System.Collections.Generic.Dictionary<int, LiveDrySession> _liveDrySessions = new();

    /// <summary>
    /// Preview for one session in dry routing. Container holds the baked body visuals in order,
    /// then one tail visual that is rebuilt on every refresh.
    /// </summary>
    private sealed class LiveDrySession : System.IDisposable
    {
        public System.Windows.Media.ContainerVisual Container { get; } = new();
        /// <summary>
        /// Cloned drawing attributes taken at the down. Its highlighter flag picks both the
        /// container opacity and the move path that skips baking.
        /// </summary>
        public System.Windows.Ink.DrawingAttributes? Da { get; set; }
        /// <summary>最后已烘成 Frozen 的 StylusPoints 下标（exclusive）。
        /// LastCommittedBodyEnd = k 表示 StylusPoints[0..k-1] 的笔画段已烘成 Frozen visual。</summary>
        public int LastCommittedBodyEnd { get; set; }
        /// <summary>Live 尾段 visual，每帧移除重建。</summary>
        public System.Windows.Media.DrawingVisual? ActiveTailVisual { get; set; }
        /// <summary>Clear 本 session 的 live 可视化容器。</summary>
        public void Dispose()
        {
            // Only empties the container. Every caller first detaches the container from
            // _dryLiveRoot.
            Container.Children.Clear();
            ActiveTailVisual = null;
        }
    }

    /// <param name="onSessionCompleted">整笔完成且 <c>_canvas.Strokes</c> 已稳定后的回调（与 Wet undo 入口一致，主线程）。</param>
    /// <param name="dryLiveRoot">非空时：实时墨写入此容器，抬笔/结束后统一 commit。</param>
    public DryInkStrokeSessionController(
        System.Windows.Controls.InkCanvas canvas,
        System.Action<System.Collections.Generic.IReadOnlyList<System.Windows.Ink.Stroke>>? onSessionCompleted,
        System.Action<int, int, System.Windows.Ink.Stroke>? onCurrentSegmentChanged,
        System.Windows.Media.ContainerVisual? dryLiveRoot = null)
    {
        // A null canvas throws here; the callbacks and the dry root may be null.
        _canvas = canvas ?? throw new System.ArgumentNullException(nameof(canvas));
        _onSessionCompleted = onSessionCompleted;
        _onCurrentSegmentChanged = onCurrentSegmentChanged;
        // A non-null root turns on dry routing: live ink goes into per-session containers here,
        // and the segment stroke is kept off the canvas.
        _dryLiveRoot = dryLiveRoot;
    }

    public bool HasActiveSessions => _trackers.Count > 0;

    /// <summary>
    /// Keeps only the low 16 bits of each ID, with the device in the upper half and the contact in
    /// the lower half, then XORs a fixed mask. Device 3 and contact 5 give 0x00030005 ^ 0xB0000000
    /// = 0xB0030005, which is negative once cast to int. IDs that differ only above bit 15 give the
    /// same key.
    /// </summary>
    public static int CombineSessionKey(int sourceDeviceId, int contactId) =>
        unchecked((int)(0xB0000000L ^ ((sourceDeviceId & 0xFFFF) << 16) ^ (contactId & 0xFFFF)));

    private static void SplitSessionKey(int key, out int sourceDeviceId, out int contactId)
    {
        // XOR with the same mask cancels it, so the halves give back the low 16 bits of each ID.
        // The higher bits are lost by CombineSessionKey.
        uint raw = unchecked((uint)(key ^ (int)0xB0000000));
        sourceDeviceId = (int)(raw >> 16) & 0xFFFF;
        contactId = (int)(raw & 0xFFFF);
    }

    // ─── Public entry ──────────────────────────────────────────────────

    public void ProcessSample(
        int sourceDeviceId,
        int contactId,
        double x,
        double y,
        bool contactEnded,
        Stroke? strokeOnDown)
    {
        if (_disposed)
            return;

        // The same key indexes _trackers, _liveDrySessions, the shared pipeline and the live
        // taper.
        int taperKey = CombineSessionKey(sourceDeviceId, contactId);

        // DOWN:
        if (strokeOnDown is not null)
        {
            // A new down on a key that is still tracked discards that key's smoothing and taper
            // state and its live preview before the tracker is replaced.
            if (_trackers.ContainsKey(taperKey))
            {
                // Frees the old key's pipeline and taper state so the new session does not inherit
                // its smoothing history.
                FinalizeTaperZone(taperKey);
                if (_liveDrySessions.Remove(taperKey, out var liveOld))
                {
                    if (_dryLiveRoot is not null && _dryLiveRoot.Children.Contains(liveOld.Container))
                        _dryLiveRoot.Children.Remove(liveOld.Container);
                    liveOld.Dispose();
                }
            }

            // The stroke's points are swapped for a batchable copy so AppendWithLiveTaper can wrap
            // each group of additions in BeginBatch/EndBatch.
            if (strokeOnDown.StylusPoints is not BatchableStylusPointCollection)
                strokeOnDown.StylusPoints = new BatchableStylusPointCollection(strokeOnDown.StylusPoints);

            // Without a dry root the segment lives on the canvas while it is drawn. The Contains
            // check prevents adding the same stroke twice.
            bool dryRouting = _dryLiveRoot is not null;
            if (!dryRouting
                && !_canvas.Strokes.Contains(strokeOnDown))
                _canvas.Strokes.Add(strokeOnDown);

            // Smoothing settings are captured now, so SetSmoothAlpha calls made during the stroke
            // do not change how it is rebuilt.
            var ss = new SessionState
            {
                CurrentSegment = strokeOnDown,
                SmoothAlpha = _smoothAlpha,
                PostQuadraticSmoothing = _strokePipeline.PostQuadraticSmoothingEnabled
            };
            // Replaces any tracker still stored under this key.
            _trackers[taperKey] = ss;

            // 立即注册一个空的实时容器，让后续 DOWN/MOVE 的增量 append 能找到它。
            if (dryRouting)
            {
                // A clone, so later changes to the stroke's or the canvas's attributes do not
                // alter the preview.
                var da = (strokeOnDown.DrawingAttributes ?? _canvas.DefaultDrawingAttributes).Clone();
                var liveNew = new LiveDrySession
                {
                    Da = da
                };
                // Highlighter visuals are painted in opaque colour. The container's opacity is
                // applied once to the whole group, so the stroke's own overlapping baked pieces do
                // not stack their transparency.
                liveNew.Container.Opacity = da?.IsHighlighter == true
                    ? InkPenDrawingAttributes.HighlighterLayerOpacity
                    : 1.0;
                _liveDrySessions[taperKey] = liveNew;
                _dryLiveRoot!.Children.Add(liveNew.Container);
            }

            var ptsNd = strokeOnDown.StylusPoints;
            if (ptsNd.Count > 0)
            {
                // Only the last point of the down stroke is used. It seeds the pipeline and
                // becomes the first raw sample; earlier down points are not replayed on rebuild.
                var startPoint = ptsNd[^1];
                _strokePipeline.SeedAfterDown(taperKey, startPoint);
                ss.RawSamples.Add(startPoint);
                // Rebuild attributes are set only when the down stroke has points. Otherwise
                // ReconstructDa stays null and the contact end cannot rebuild a stroke.
                ss.ReconstructDa = (strokeOnDown.DrawingAttributes ?? _canvas.DefaultDrawingAttributes).Clone();
                ss.ReconstructDesc = ptsNd.Description;
                if (_liveDrySessions.TryGetValue(taperKey, out var liveDown))
                {
                    // Zero means nothing is baked yet, so the first tail spans the whole segment.
                    liveDown.LastCommittedBodyEnd = 0;
                    var segDn = ss.CurrentSegment.StylusPoints;
                    if (segDn.Count > 0 && _dryLiveRoot is not null)
                        RefreshCurrentTailVisual(taperKey, liveDown, segDn); // visual 初始化
                }
            }
            return;
        }

        // 抬笔 / 结束:
        if (contactEnded)
        {
            // A contact end for a key with no tracker, for example after an abort, is ignored.
            if (!_trackers.Remove(taperKey, out var ender))
                return;

            // Dry 下移除实时分段容器：重建笔画后统一 Strokes.Add。
            if (_liveDrySessions.Remove(taperKey, out var liveEnd))
            {
                if (_dryLiveRoot is not null && _dryLiveRoot.Children.Contains(liveEnd.Container))
                    _dryLiveRoot.Children.Remove(liveEnd.Container);
                liveEnd.Dispose();
            }

            // The up position counts as the final raw sample. It is pushed with flush set so the
            // pipeline emits its pending curve end before the state is freed.
            var rawPt = new StylusPoint(x, y);
            ender.RawSamples.Add(rawPt);

            var lastPts = new StylusPointCollection { rawPt };
            AppendWithLiveTaper(taperKey, ender.CurrentSegment!, lastPts, true);
            FinalizeTaperZone(taperKey);

            // 重建单笔画：原始采样经平滑与锥度生成规整笔画
            var current = ReconstructSingleStroke(ender);
            // Snapshot of the canvas strokes for fast Contains checks. In dry routing the segment
            // is usually not on the canvas, so completedFull stays empty and the rebuilt stroke is
            // appended.
            var batch = new System.Collections.Generic.HashSet<Stroke>(_canvas.Strokes.Count);
            foreach (var st in _canvas.Strokes)
                batch.Add(st);
            var completedFull = new List<Stroke>();
            if (ender.CurrentSegment is not null && batch.Contains(ender.CurrentSegment))
                completedFull.Add(ender.CurrentSegment);
            // If the rebuild fails, the callback gets the live segment when it is on the canvas,
            // or an empty list. In dry routing that means an empty list and nothing added.
            var completed = completedFull;

            if (current is not null)
            {
                int insertAt = -1;
                // The index is read before removal. Inserting at the same index after removal puts
                // the rebuilt stroke in the segment's old z-order place.
                if (completedFull.Count > 0)
                    insertAt = _canvas.Strokes.IndexOf(completedFull[0]);

                foreach (var st in completedFull)
                    if (batch.Contains(st))
                        _canvas.Strokes.Remove(st);

                // The stroke returned by InkCanvasStrokeCommitTarget.ApplyHidLift is the one
                // inserted and reported.
                current = InkCanvasStrokeCommitTarget.ApplyHidLift(current);

                // After one removal, insertAt is at most Count, and Insert accepts Count as an
                // append.
                if (insertAt >= 0 && insertAt <= _canvas.Strokes.Count)
                    _canvas.Strokes.Insert(insertAt, current);
                else
                    _canvas.Strokes.Add(current);

                completed = new List<Stroke>(1) { current };
            }

            // The canvas has already been updated, so a throwing callback is only traced and
            // cannot undo the commit.
            try
            {
                _onSessionCompleted?.Invoke(completed);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[DryInkStrokeSessionController] _onSessionCompleted threw: {ex}");
            }

            return;
        }

        // MOVE:
        if (!_trackers.TryGetValue(taperKey, out var session))
            return;

        var rawStylusPt = new StylusPoint(x, y);
        // Every raw move sample is kept for the rebuild, even when the pipeline emits nothing for
        // it.
        session.RawSamples.Add(rawStylusPt);

        int taperKeyMove = taperKey;
        Stroke stroke = session.CurrentSegment;
        var movePoints = new StylusPointCollection { rawStylusPt };
        // No flush on moves, so the pipeline may hold points back until later samples arrive.
        AppendWithLiveTaper(taperKeyMove, stroke, movePoints, false);

        // Dry 实时可视化：平滑后的新点追加后刷新尾段。
        if (_liveDrySessions.TryGetValue(taperKey, out var live)
            && _dryLiveRoot is not null)
        {
            var smoothedCurr = session.CurrentSegment.StylusPoints;
            int smoothedCurrCount = smoothedCurr.Count;

            // Highlighter strokes are never baked. The commit mark stays at 0 and the tail is
            // redrawn from the first point on every move.
            if (live.Da?.IsHighlighter == true)
            {
                live.LastCommittedBodyEnd = 0;
                RefreshCurrentTailVisual(taperKey, live, smoothedCurr);
            }
            else
            {
                // 落笔后已完成的分段烘焙成 Frozen visual；仅动态尾段继续反复重绘。
                int tierObserver = _liveTaper.GetSessionQueueCount(taperKey);
                // The last taper queue count plus 3 points stay in the live tail and only earlier
                // points are baked. With 50 points and a queue of 10, newCommitEnd is 37.
                int observerTail = tierObserver + 3;
                int newCommitEnd = System.Math.Max(0, smoothedCurrCount - observerTail);
                if (newCommitEnd > live.LastCommittedBodyEnd)
                {
                    // Starting one point before the previous mark makes the new baked piece share
                    // its joint with the last one. With the mark at 30 and 37 as the new end,
                    // points 29 through 36 are baked.
                    int commitStart = System.Math.Max(0, live.LastCommittedBodyEnd - 1);
                    var bodyCollection = smoothedCurr.Description is { } dCollCommit
                        ? new StylusPointCollection(dCollCommit)
                        : new StylusPointCollection();
                    for (int i = commitStart; i < newCommitEnd; i++)
                        bodyCollection.Add(smoothedCurr[i]);

                    var bakeAttr = live.Da ?? session.CurrentSegment.DrawingAttributes ?? _canvas.DefaultDrawingAttributes;
                    var frozenVisual = CreateFrozenSegmentVisual(bodyCollection, bakeAttr);
                    // The new piece is inserted just before the tail, so the tail stays the last
                    // child and draws on top.
                    int insertIdx = live.Container.Children.Count;
                    if (live.ActiveTailVisual is not null
                        && live.Container.Children.Contains(live.ActiveTailVisual))
                        insertIdx = live.Container.Children.IndexOf(live.ActiveTailVisual);
                    live.Container.Children.Insert(insertIdx, frozenVisual);
                    live.LastCommittedBodyEnd = newCommitEnd;
                }
                RefreshCurrentTailVisual(taperKey, live, smoothedCurr);
            }
        }
    }

    /// <summary>线段工具：取当前会话笔画的末点（屏幕坐标），用于贴附动画。</summary>
    public bool TryGetLiveTip(int sourceDeviceId, int contactId, out double x, out double y)
    {
        // Both outputs are 0 whenever the method returns false.
        x = y = 0;
        int key = CombineSessionKey(sourceDeviceId, contactId);
        if (!_trackers.TryGetValue(key, out var session))
            return false;
        // The last smoothed point, which can lag the latest raw input while the pipeline holds
        // points back.
        var pts = session.CurrentSegment.StylusPoints;
        if (pts.Count == 0)
            return false;
        var last = pts[^1];
        x = last.X;
        y = last.Y;
        return true;
    }

    /// <summary>线段工具：返回当前会话的 <c>CurrentSegment</c> 引用（不克隆）。</summary>
    public bool TryGetCurrentSegment(int sourceDeviceId, int contactId,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Stroke? current)
    {
        int key = CombineSessionKey(sourceDeviceId, contactId);
        if (_trackers.TryGetValue(key, out var session))
        {
            // The live stroke itself; changing it changes the session's segment.
            current = session.CurrentSegment;
            return true;
        }
        current = null;
        return false;
    }

    /// <summary>
    /// 线段按下「变换模式」时：同一条笔画会话内，用新的起点/当前点重写采样并替换仅显示的片段。
    /// </summary>
    public bool TryReplaceSessionLineVisual(
        int sourceDeviceId,
        int contactId,
        double startX,
        double startY,
        double endX,
        double endY)
    {
        if (_disposed)
            return false;

        int key = CombineSessionKey(sourceDeviceId, contactId);
        if (!_trackers.TryGetValue(key, out var session))
            return false;

        // Smoothing and taper state is reset before the points are rewritten, and reseeded at the
        // start point below.
        FinalizeTaperZone(key);

        var startPt = new StylusPoint(startX, startY);
        var endPt = new StylusPoint(endX, endY);

        // The down's point description is used when available, so the rewritten points carry the
        // same properties as the original ones.
        var descL = session.ReconstructDesc ?? session.CurrentSegment.StylusPoints.Description;
        var newPts = descL is not null
            ? new StylusPointCollection(descL)
            : new StylusPointCollection();
        newPts.Add(startPt);
        newPts.Add(endPt);

        // The segment now holds the start and end pair. The pipeline is seeded at the start and
        // given the end, and whatever it emits is appended after the pair.
        session.CurrentSegment.StylusPoints = new BatchableStylusPointCollection(newPts);
        _strokePipeline.SeedAfterDown(key, startPt);

        AppendWithLiveTaper(key, session.CurrentSegment, new StylusPointCollection { endPt }, false);

        // 重建 Dry 实时容器：清空已烘焙分段并整段重烤（线段变换属低频操作）。
        if (_liveDrySessions.TryGetValue(key, out var live))
        {
            // A full rewrite makes every baked piece stale. All visuals are cleared and the tail
            // is redrawn over the whole segment.
            live.Container.Children.Clear();
            live.ActiveTailVisual = null;
            live.LastCommittedBodyEnd = 0;
            RefreshCurrentTailVisual(key, live, session.CurrentSegment.StylusPoints);
        }

        return true;
    }

    /// <summary>
    /// 尺规手势：将本会话笔画直接重建为两点直线并提交到 <see cref="InkCanvas"/>。
    /// </summary>
    public void CompleteRulerLineSession(
        int sourceDeviceId,
        int contactId,
        double startX,
        double startY,
        double endX,
        double endY)
    {
        if (_disposed)
            return;
        int key = CombineSessionKey(sourceDeviceId, contactId);
        // The tracker is removed first; an unknown key returns without touching the canvas.
        if (!_trackers.Remove(key, out var session))
            return;

        if (_liveDrySessions.Remove(key, out var liveEnd))
        {
            if (_dryLiveRoot is not null && _dryLiveRoot.Children.Contains(liveEnd.Container))
                _dryLiveRoot.Children.Remove(liveEnd.Container);
            liveEnd.Dispose();
        }

        FinalizeTaperZone(key);

        // Attributes come from the down when captured, otherwise from the segment or the canvas
        // default, and are cloned.
        var da = (session.ReconstructDa ?? session.CurrentSegment?.DrawingAttributes ?? _canvas.DefaultDrawingAttributes).Clone();
        var startPt = new StylusPoint(startX, startY);
        var endPt = new StylusPoint(endX, endY);
        var pts = session.ReconstructDesc is not null
            ? new StylusPointCollection(session.ReconstructDesc)
            : new StylusPointCollection();
        pts.Add(startPt);
        pts.Add(endPt);

        // The committed line is the two given points only, with no smoothing or taper. It replaces
        // the segment if that is on the canvas and is added at the end.
        var lineStroke = new Stroke(pts, da);
        if (session.CurrentSegment is not null && _canvas.Strokes.Contains(session.CurrentSegment))
            _canvas.Strokes.Remove(session.CurrentSegment);
        _canvas.Strokes.Add(lineStroke);

        var completed = new List<Stroke> { lineStroke };
        try
        {
            _onSessionCompleted?.Invoke(completed);
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[DryInkStrokeSessionController] CompleteRulerLineSession callback: {ex}");
        }
    }

    /// <summary>
    /// 圆规弧：在会话内用新角度重写采样点，不新建会话。
    /// 保留 CurrentSegment 引用。
    /// </summary>
    public bool TryReplaceSessionArcVisual(
        int sourceDeviceId,
        int contactId,
        double centerX,
        double centerY,
        double radius,
        double startDeg,
        double endDeg)
    {
        if (_disposed)
            return false;

        int key = CombineSessionKey(sourceDeviceId, contactId);
        if (!_trackers.TryGetValue(key, out var session))
            return false;

        // Runs before sampling, so the pipeline and taper state is dropped even when the arc comes
        // back empty and false is returned.
        FinalizeTaperZone(key);

        var pts = CalmeFen.Ruler.CompassGeometry.SampleArc(
            new Point(centerX, centerY),
            radius,
            startDeg,
            endDeg,
            2.0,
            4.0);
        // An empty sample leaves the segment's points as they were.
        if (pts.Count == 0)
            return false;

        var descA = session.ReconstructDesc ?? session.CurrentSegment.StylusPoints.Description;
        var newPts = descA is not null
            ? new StylusPointCollection(descA)
            : new StylusPointCollection();
        foreach (var p in pts)
            newPts.Add(new StylusPoint(p.X, p.Y));

        // The sampled arc replaces the segment's points directly. It is not sent through the
        // pipeline or the taper.
        session.CurrentSegment.StylusPoints = new BatchableStylusPointCollection(newPts);

        // 重建 Dry 实时容器：清空已烘焙分段并整段重烤（圆规弧属低频突变操作）。
        if (_liveDrySessions.TryGetValue(key, out var live))
        {
            live.Container.Children.Clear();
            live.ActiveTailVisual = null;
            live.LastCommittedBodyEnd = 0;
            RefreshCurrentTailVisual(key, live, session.CurrentSegment.StylusPoints);
        }

        return true;
    }

    /// <summary>
    /// 圆规弧完成：从会话重建完整圆弧并提交到 <see cref="InkCanvas"/>。
    /// 返回值：提交的笔画；失败返回 null。
    /// </summary>
    public Stroke? CompleteCompassArcSession(
        int sourceDeviceId,
        int contactId,
        double centerX,
        double centerY,
        double radius,
        double startDeg,
        double endDeg)
    {
        if (_disposed)
            return null;

        int key = CombineSessionKey(sourceDeviceId, contactId);
        // The session is ended before the arc is sampled, so a null result still leaves this
        // contact untracked with its preview removed.
        if (!_trackers.Remove(key, out var session))
            return null;

        if (_liveDrySessions.Remove(key, out var liveEnd))
        {
            if (_dryLiveRoot is not null && _dryLiveRoot.Children.Contains(liveEnd.Container))
                _dryLiveRoot.Children.Remove(liveEnd.Container);
            liveEnd.Dispose();
        }

        FinalizeTaperZone(key);

        var pts = CalmeFen.Ruler.CompassGeometry.SampleArc(
            new Point(centerX, centerY),
            radius,
            startDeg,
            endDeg,
            2.0,
            4.0);
        // Fewer than two arc points give null and leave the canvas unchanged.
        if (pts.Count < 2)
            return null;

        var da = (session.ReconstructDa ?? session.CurrentSegment?.DrawingAttributes ?? _canvas.DefaultDrawingAttributes).Clone();
        var sppts = session.ReconstructDesc is not null
            ? new StylusPointCollection(session.ReconstructDesc)
            : new StylusPointCollection();
        foreach (var p in pts)
            sppts.Add(new StylusPoint(p.X, p.Y));

        var arcStroke = new Stroke(sppts, da);
        if (session.CurrentSegment is not null && _canvas.Strokes.Contains(session.CurrentSegment))
            _canvas.Strokes.Remove(session.CurrentSegment);
        _canvas.Strokes.Add(arcStroke);
        // Unlike the ruler commit, this path does not invoke _onSessionCompleted; the stroke is
        // returned to the caller instead.
        return arcStroke;
    }

    /// <summary>取消/结束会话（Dry 一般不需要额外删除笔画）。</summary>
    public void CancelSession(int sourceDeviceId, int contactId)
    {
        if (_disposed)
            return;
        int key = CombineSessionKey(sourceDeviceId, contactId);
        // Cancel stops tracking and preview only. A segment already on the canvas in non-dry
        // routing stays there.
        if (!_trackers.Remove(key, out _))
            return;

        if (_liveDrySessions.Remove(key, out var liveCancel))
        {
            if (_dryLiveRoot is not null && _dryLiveRoot.Children.Contains(liveCancel.Container))
                _dryLiveRoot.Children.Remove(liveCancel.Container);
            liveCancel.Dispose();
        }
        FinalizeTaperZone(key);
    }

    /// <summary>设置 EMA 指数平滑系数 alpha（研发用，对标 Wet）。</summary>
    public void SetSmoothAlpha(float alpha)
    {
        if (_disposed)
            return;
        // Applies to the shared pipeline at once. It is also stored so that later downs snapshot
        // it; sessions already started keep their own snapshot.
        _strokePipeline.SetAlpha(alpha);
        _smoothAlpha = alpha;
    }

    /// <summary>EMA 之后的二次贝塞尔平滑开关。</summary>
    public bool PostQuadraticSmoothingEnabled
    {
        get => _strokePipeline.PostQuadraticSmoothingEnabled;
        set
        {
            if (_disposed)
                return;
            // Read back from the pipeline at each down, so the change reaches sessions started
            // afterwards.
            _strokePipeline.PostQuadraticSmoothingEnabled = value;
        }
    }

    /// <summary>HID 工具类型突变时清空会话。</summary>
    public void ClearSessionsForToolRoutingChange() => ClearAll();

    /// <summary>
    /// Drops all sessions and their previews without firing callbacks or touching canvas strokes.
    /// </summary>
    public void ClearAll()
    {
        if (_disposed)
            return;
        // 将 Dry 实时容器从主树摘下并 Release。
        if (_dryLiveRoot is not null)
        {
            foreach (var (_, live) in _liveDrySessions)
            {
                var c = live.Container;
                if (_dryLiveRoot.Children.Contains(c))
                    _dryLiveRoot.Children.Remove(c);
                live.Dispose();
            }
        }
        _liveDrySessions.Clear();
        _trackers.Clear();
        _liveTaper.Clear();
        _strokePipeline.Clear();
    }

    /// <summary>
    /// 移除指定会话：结束跟踪、摘下实时容器，并从 <see cref="InkCanvas.Strokes"/> 删除其当前笔画。
    /// </summary>
    public bool TryAbortSession(int sourceDeviceId, int contactId)
    {
        if (_disposed)
            return false;
        int key = CombineSessionKey(sourceDeviceId, contactId);
        if (!_trackers.Remove(key, out var ss))
            return false;

        // Frees the pipeline and taper state before the preview and the canvas stroke are removed.
        FinalizeTaperZone(key);

        if (_liveDrySessions.Remove(key, out var liveAbort))
        {
            if (_dryLiveRoot is not null && _dryLiveRoot.Children.Contains(liveAbort.Container))
                _dryLiveRoot.Children.Remove(liveAbort.Container);
            liveAbort.Dispose();
        }

        try
        {
            // In dry routing the segment is usually not on the canvas, so this removal normally
            // only applies to non-dry sessions.
            if (_canvas.Strokes.Contains(ss.CurrentSegment))
                _canvas.Strokes.Remove(ss.CurrentSegment);
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[DryInkStrokeSessionController] TryAbortSession remove strokes: {ex}");
        }

        return true;
    }

    /// <summary>
    /// 丢弃由本机虚拟设备（源 ID 32765 / 32766）驱动的 Dry 会话。
    /// </summary>
    public void AbortHostLocalSessions()
    {
        if (_disposed)
            return;
        // Keys are collected first, because TryAbortSession removes from _trackers and that would
        // break the enumeration.
        var killList = new System.Collections.Generic.List<(int sourceDeviceId, int contactId)>();
        foreach (var kv in _trackers)
        {
            SplitSessionKey(kv.Key, out int src, out int cid);
            // Compares only the low 16 bits recovered by SplitSessionKey.
            if (src == 32765
                || src == 32766)
                killList.Add((src, cid));
        }

        foreach (var (src, cid) in killList)
            TryAbortSession(src, cid);
    }

    /// <summary>合并当前分段笔画的引用集合，供与橡皮屏蔽求并。</summary>
    public System.Collections.Generic.HashSet<System.Windows.Ink.Stroke> CollectActiveStrokesForEraseShield()
    {
        // Always a new set, empty when disposed. Callers may change it freely.
        var hs = new System.Collections.Generic.HashSet<System.Windows.Ink.Stroke>();
        if (_disposed)
            return hs;
        foreach (var kv in _trackers)
            hs.Add(kv.Value.CurrentSegment);
        return hs;
    }

    public void SyncActiveDrawingAfterErase()
    {
        if (_disposed)
            return;
        // In dry routing each tracker has a live preview entry, so only non-dry sessions whose
        // segment was erased from the canvas are dropped.
        System.Collections.Generic.List<int>? drop = null;
        foreach (var kv in _trackers)
        {
            // Sessions without a live preview whose segment is no longer on the canvas are
            // dropped. Keys are gathered first because removing entries during enumeration throws.
            if (!_liveDrySessions.ContainsKey(kv.Key)
                && !_canvas.Strokes.Contains(kv.Value.CurrentSegment))
            {
                drop ??= new System.Collections.Generic.List<int>();
                drop.Add(kv.Key);
            }
        }
        if (drop is null)
            return;
        foreach (var k in drop)
        {
            _trackers.Remove(k);
            // No callback or preview cleanup is needed here, since dropped sessions have no
            // preview entry.
            FinalizeTaperZone(k);
        }
    }

    /// <summary>Dry：平滑并锥度追加采样；经 BatchableStylusPointCollection 合并增量。</summary>
    private void AppendWithLiveTaper(
        int taperKey,
        System.Windows.Ink.Stroke stroke,
        System.Windows.Input.StylusPointCollection? points,
        bool flushBezierEnd)
    {
        // Null or empty input leaves the stroke and the pipeline untouched.
        if (points == null || points.Count == 0)
            return;

        // Null when the points are not batchable; additions then go through one by one. EndBatch
        // runs in finally, so a throwing pipeline still closes the batch.
        var batch = stroke.StylusPoints as BatchableStylusPointCollection;
        batch?.BeginBatch();
        try
        {
            var bezBuf = _bezBufScratch;
            bezBuf.Clear();
            int j = 0;
            foreach (var rawPt in points)
            {
                // With flush set, only the last point of this call asks the pipeline to emit its
                // pending end.
                bool isLast = flushBezierEnd && j == points.Count - 1;
                _strokePipeline.PushRawSample(taperKey, rawPt, bezBuf, isLast);
                j++;
            }

            bool isHighlighter = stroke.DrawingAttributes?.IsHighlighter == true;
            foreach (var smoothedPoint in bezBuf)
            {
                // Highlighter points skip the taper and get a fixed pressure of 1.0. Other points
                // go through the session's live taper.
                if (isHighlighter)
                    stroke.StylusPoints.Add(new StylusPoint(smoothedPoint.X, smoothedPoint.Y, 1.0f));
                else
                    _liveTaper.TryAppendSmoothedPoint(taperKey, smoothedPoint, stroke.StylusPoints, 1e-08);
            }

            // 缓冲区容量过大时收缩，避免长期常驻占用。
            if (bezBuf.Capacity > 256)
            {
                bezBuf.Clear();
                bezBuf.Capacity = 64;
            }
        }
        finally
        {
            batch?.EndBatch();
        }
    }

    /// <summary>将 Stroke 点段冻结为单一 DrawingVisual（Stroke.GetGeometry 生成几何并以纯色填充）。</summary>
    private DrawingVisual CreateFrozenSegmentVisual(
        System.Windows.Input.StylusPointCollection pts,
        System.Windows.Ink.DrawingAttributes? da)
    {
        // Clones the attributes so the baked stroke does not share a mutable object with the
        // session.
        var bakeAttr = (da ?? _canvas.DefaultDrawingAttributes).Clone();
        var bakeStroke = new System.Windows.Ink.Stroke(pts, bakeAttr);
        var dv = new DrawingVisual();
        // Disposing the context at the end of the method closes the drawing before the visual is
        // returned.
        using var dc = dv.RenderOpen();
        var geom = bakeStroke.GetGeometry(bakeAttr);
        // Geometry and brush are frozen, as each visual is drawn once and never changed.
        geom.Freeze();
        // 高亮笔用不透明 RGB，透明度由容器 Opacity 统一控制
        var brush = new SolidColorBrush(bakeAttr.IsHighlighter
            ? InkPenDrawingAttributes.OpaqueRgb(bakeAttr.Color)
            : bakeAttr.Color);
        brush.Freeze();
        // Filled with no pen, so the shape comes only from the stroke geometry.
        dc.DrawGeometry(brush, null, geom);
        return dv;
    }

    /// <summary>重建活动尾段 visual：从 <c>LastCommittedBodyEnd - 1</c> 到末点绘制，替换上一帧的尾段。</summary>
    private void RefreshCurrentTailVisual(
        int key,
        LiveDrySession live,
        System.Windows.Input.StylusPointCollection smoothed)
    {
        // Removes the previous tail before a new one is built, so the container holds at most one
        // tail.
        if (live.ActiveTailVisual is not null
            && live.Container.Children.Contains(live.ActiveTailVisual))
            live.Container.Children.Remove(live.ActiveTailVisual);

        live.ActiveTailVisual = null;

        if (smoothed is null || smoothed.Count <= 0)
            return;

        int n = smoothed.Count;
        // Starts one point before the commit mark to overlap the last baked piece. With the mark
        // at 37 and 40 points, the tail is points 36 through 39.
        int start = System.Math.Max(0, live.LastCommittedBodyEnd - 1);
        // If the mark is past the end, the tail is cut back to the last point only.
        if (start >= n)
            start = System.Math.Max(0, n - 1);

        var tailCollection = smoothed.Description is { } dCollecTail
            ? new StylusPointCollection(dCollecTail)
            : new StylusPointCollection();
        for (int i = start; i < n; i++)
            tailCollection.Add(smoothed[i]);

        var previewAttr = live.Da ?? _canvas.DefaultDrawingAttributes;
        var tailVisual = CreateFrozenSegmentVisual(tailCollection, previewAttr);
        live.ActiveTailVisual = tailVisual;
        live.Container.Children.Add(tailVisual);
    }

    /// <summary>
    /// Returns null for fewer than two raw samples, such as a tap, or when no attributes were
    /// captured at the down. It replays the samples through a new pipeline and taper under key 1,
    /// using the session's setting snapshot, so the shared instances are left alone. Any exception
    /// is traced and yields null.
    /// </summary>
    private static System.Windows.Ink.Stroke? ReconstructSingleStroke(SessionState session)
    {
        var rawSamples = session.RawSamples;
        if (rawSamples.Count < 2 || session.ReconstructDa is null)
            return null;

        try
        {
            var pts = session.ReconstructDesc is not null
                ? new StylusPointCollection(session.ReconstructDesc)
                : new StylusPointCollection();

            // Dry：与实时路径相同的 PushRawSample 平滑，再锥度
            var pipeline = new InkEmaQuadraticStrokePipeline();
            if (session.SmoothAlpha is { } alpha)
                pipeline.SetAlpha(alpha);
            pipeline.PostQuadraticSmoothingEnabled = session.PostQuadraticSmoothing;
            var taper = new InkLiveTaperProcessor(10);
            var bezBuf = new System.Collections.Generic.List<StylusPoint>(32);

            bool isHighlighter = session.ReconstructDa.IsHighlighter;
            // A highlighter start point gets pressure 1.0 to match the points added later.
            // Otherwise the raw sample is used as it is.
            StylusPoint startPoint = isHighlighter
                ? new StylusPoint(rawSamples[0].X, rawSamples[0].Y, 1.0f)
                : rawSamples[0];

            pts.Add(startPoint);
            pipeline.SeedAfterDown(1, startPoint);

            for (int i = 1; i < rawSamples.Count; i++)
            {
                // Only the final raw sample flushes the pipeline's pending end.
                bool isLast = i == rawSamples.Count - 1;
                bezBuf.Clear();
                pipeline.PushRawSample(1, rawSamples[i], bezBuf, isLast);
                foreach (var smoothedPoint in bezBuf)
                {
                    if (isHighlighter)
                        pts.Add(new StylusPoint(smoothedPoint.X, smoothedPoint.Y, 1.0f));
                    else
                        taper.TryAppendSmoothedPoint(1, smoothedPoint, pts, 1e-08);
                }
            }

            // Frees key 1 in the local objects before they go out of scope.
            taper.RemoveSession(1);
            pipeline.Remove(1);

            return pts.Count > 0
                ? new System.Windows.Ink.Stroke(pts, session.ReconstructDa)
                : null;
        }
        catch (System.Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[DryInkStrokeSessionController] ReconstructSingleStroke failed: {ex}");
            return null;
        }
    }

    private void FinalizeTaperZone(int taperKey)
    {
        _liveTaper.RemoveSession(taperKey);
        _strokePipeline.Remove(taperKey);
    }

    /// <summary>
    /// Clears the same state as ClearAll, then sets the flag, so a second call does nothing. Canvas
    /// strokes are not touched.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        // 拔掉 _dryLiveRoot 下所有挂载点并释放各 LiveDrySession
        if (_dryLiveRoot is not null)
        {
            foreach (var (_, live) in _liveDrySessions)
            {
                var c = live.Container;
                if (_dryLiveRoot.Children.Contains(c))
                    _dryLiveRoot.Children.Remove(c);
                live.Dispose();
            }
        }
        _liveDrySessions.Clear();
        _trackers.Clear();
        _liveTaper.Clear();
        _strokePipeline.Clear();
        _disposed = true;
    }

    // ─── Inner type ────────────────────────────────────────────────────

    private sealed class SessionState
    {
        /// <summary>当前正在书写的片段笔画。</summary>
        public Stroke? CurrentSegment { get; set; }

        /// <summary>笔画原始采样缓冲（仅供 UP 时重建单笔画规整体，不写入画布）。</summary>
        public List<StylusPoint> RawSamples { get; } = [];

        /// <summary>UP 时重建单笔画的源属性（DA + 原始 StylusPointDescription）。</summary>
        public DrawingAttributes? ReconstructDa { get; set; }
        /// <summary>
        /// Point description of the down stroke. Each rebuilt, line, arc or tail collection uses it
        /// when present, so extra point properties carry over.
        /// </summary>
        public StylusPointDescription? ReconstructDesc { get; set; }

        /// <summary>落笔时的平滑设置，供 UP 重建与实时路径一致。</summary>
        public float? SmoothAlpha { get; set; }
        /// <summary>
        /// Captured at the down together with SmoothAlpha, so the rebuild matches the pipeline
        /// settings in force when the stroke began.
        /// </summary>
        public bool PostQuadraticSmoothing { get; set; }
    }
}
