/*
 * Runs a one-shot snip gesture, either a rectangle drag or, when Freeform is set, a smoothed
 * freehand path. Begin resets all state and seeds the smoothing pipeline, and Move feeds samples
 * and updates the preview. End then chooses between CaptureRequested, FreeformCaptureRequested,
 * CancelRequested and TapWithoutCaptureRequested. Freeform points are the pipeline's output, not
 * raw pointer positions, and preview redraws are throttled to about 30 per second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using CalmeFen.Ink;

namespace CalmeFen.Snipping;

/// <summary>MVP 截屏：鼠标拖出矩形 /（可选）手绘自由路径，与 ink 复用 setup 统一 EMA 链路。</summary>
internal sealed class SnippingSimpleDragSession
{
    private readonly SnippingShadeVisuals _visuals;
    /// <summary>
    /// A fixed key passed to every pipeline call, since only one stroke is tracked at a time.
    /// </summary>
    private const int InkSessionKey = 1;

    private Point _start;
    private bool _dragging;
    private readonly List<Point> _freeform = new();
    /// <summary>
    /// The point count and timestamp of the last preview redraw, used to skip updates that are
    /// redundant or come too soon.
    /// </summary>
    private int _freeformShownCount;
    private long _freeformShownStamp;
    private readonly InkEmaQuadraticStrokePipeline _inkSmooth = new();
    private readonly List<StylusPoint> _inkOut = new();

    public SnippingSimpleDragSession(SnippingShadeVisuals visuals)
    {
        _visuals = visuals;
    }

    public bool Dragging => _dragging;
    public bool Freeform { get; set; }
    public event Action? CancelRequested;
    public event Action? TapWithoutCaptureRequested;
    public event Action<Point, Point>? CaptureRequested;
    public event Action<IReadOnlyList<Point>>? FreeformCaptureRequested;

    public void Begin(Point local, bool fromHid, out bool captureMouse)
    {
        _start = local;
        _dragging = true;
        _freeform.Clear();
        _freeformShownCount = 0;
        _freeformShownStamp = 0;
        _inkSmooth.Clear();
        _inkOut.Clear();
        if (Freeform)
        {
            var sp = new StylusPoint(local.X, local.Y);
            _inkSmooth.SeedAfterDown(InkSessionKey, sp);
            _freeform.Add(local);
        }

        captureMouse = !fromHid;
    }

    public void Move(Point cur)
    {
        if (!_dragging)
            return;

        if (Freeform)
        {
            FeedInkSmooth(cur, flush: false);
            MaybeShowFreeform();
            return;
        }

        // The rectangle stays hidden until the pointer leaves a 4 DIP box around the start; once
        // split mode is on, every move updates it.
        if (!_visuals.SplitShadeMode)
        {
            if (Math.Abs(cur.X - _start.X) < 4 && Math.Abs(cur.Y - _start.Y) < 4)
                return;
            _visuals.ShowSplitShade();
        }

        _visuals.UpdateShadeRects(_start, cur);
    }

    public bool TapWithoutCaptureOnNoDrag { get; set; }

    public void End(Point end)
    {
        if (!_dragging)
            return;
        _dragging = false;

        if (Freeform)
        {
            FeedInkSmooth(end, flush: true);
            // A path with fewer than 3 points or shorter than 28 DIP is handled like a tap.
            if (!IsFreeformReady())
            {
                _freeform.Clear();
                _inkSmooth.Clear();
                _visuals.ResetToFullDim();
                if (TapWithoutCaptureOnNoDrag)
                    TapWithoutCaptureRequested?.Invoke();
                else
                    CancelRequested?.Invoke();
                return;
            }

            // Subscribers get a copy because _freeform is cleared right after.
            var pts = new List<Point>(_freeform);
            _freeform.Clear();
            _inkSmooth.Clear();
            FreeformCaptureRequested?.Invoke(pts);
            return;
        }

        // If split mode never turned on, the drag never passed the threshold.
        if (!_visuals.SplitShadeMode)
        {
            // 轻点未拉出十字线选区：不抓取（无框选、无工具条）。
            if (TapWithoutCaptureOnNoDrag)
                TapWithoutCaptureRequested?.Invoke();
            else
                CancelRequested?.Invoke();
            return;
        }

        CaptureRequested?.Invoke(_start, end);
    }

    public void ClearInProgress()
    {
        Reset();
    }

    /// <summary>
    /// Also restores the full dim, whereas End leaves the visuals as they are on a capture.
    /// </summary>
    public void Reset()
    {
        _dragging = false;
        _freeform.Clear();
        _freeformShownCount = 0;
        _freeformShownStamp = 0;
        _inkSmooth.Clear();
        _inkOut.Clear();
        _visuals.ResetToFullDim();
    }

    private void MaybeShowFreeform()
    {
        if (_freeform.Count < 2)
            return;
        if (_freeform.Count == _freeformShownCount)
            return;
        var now = Stopwatch.GetTimestamp();
        // After the first draw, redraws happen at most once per 1/30 s; e.g. with a Frequency of
        // 10,000,000 ticks, a redraw waits 333,333 ticks.
        if (_freeformShownCount > 0 && now - _freeformShownStamp < Stopwatch.Frequency / 30)
            return;
        _freeformShownCount = _freeform.Count;
        _freeformShownStamp = now;
        _visuals.UpdateFreeform(_freeform);
    }

    private void FeedInkSmooth(Point cur, bool flush)
    {
        _inkOut.Clear();
        var before = _freeform.Count;
        _inkSmooth.PushRawSample(
            InkSessionKey,
            new StylusPoint(cur.X, cur.Y),
            _inkOut,
            flush);
        for (var oi = 0; oi < _inkOut.Count; oi++)
            _freeform.Add(new Point(_inkOut[oi].X, _inkOut[oi].Y));

        // If the pipeline emitted nothing for this sample, its EMA is re-seeded at the last
        // accepted point.
        if (_freeform.Count == before && before > 0)
        {
            var anchor = _freeform[before - 1];
            _inkSmooth.SeedEmaOnly(InkSessionKey, anchor.X, anchor.Y);
        }
    }

    private bool IsFreeformReady()
    {
        if (_freeform.Count < 3)
            return false;
        return PolylineLength(_freeform) >= SnippingSelectionGeometry.MinFreeformPathLength;
    }

    /// <summary>
    /// The sum of segment lengths; e.g. (0,0), (3,4), (3,10) gives 5 + 6 = 11, which is below the
    /// 28 DIP minimum.
    /// </summary>
    private static double PolylineLength(List<Point> pts)
    {
        double sum = 0;
        for (var i = 1; i < pts.Count; i++)
        {
            var dx = pts[i].X - pts[i - 1].X;
            var dy = pts[i].Y - pts[i - 1].Y;
            sum += Math.Sqrt(dx * dx + dy * dy);
        }

        return sum;
    }
}
