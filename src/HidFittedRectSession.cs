/*
 * Turns per-contact touch or pen samples into erase center paths and an eraser preview, using
 * injected callbacks for size mapping, layout scale, canvas size and whether any strokes exist.
 * OnSample uses a driver-fitted shape from NoteFittedRect when one is recorded. Otherwise it holds
 * samples for up to FitWaitMs waiting for a fit, then replays them at the reported size and puts
 * the contact in fallback mode. Erase samples build up in a pending queue, filled in between
 * consecutive centers of the same contact. Drain and EndSession group that queue into
 * HidFittedEraseSpan runs, and EndSession also resets all per-contact state.
 */
using System;
using System.Collections.Generic;
using Point = System.Windows.Point;

namespace CalmeFen;

/// <summary>
/// A run of erase centers that share one eraser shape; Coarse is half the width for circles or the
/// floored half-diagonal for rectangles, as computed in TakeSpans.
/// </summary>
internal sealed class HidFittedEraseSpan
{
    public HidFittedEraseSpan(List<Point> path, double width, double height, double rotationDeg, bool circle, double coarse)
    {
      Path = path;
      Width = width;
      Height = height;
      RotationDeg = rotationDeg;
      Circle = circle;
      Coarse = coarse;
    }

    public List<Point> Path { get; }

    public double Width { get; }

    public double Height { get; }

    public double RotationDeg { get; }

    public bool Circle { get; }

    public double Coarse { get; }
}

/// <summary>
/// Returned by NoteFittedRect and OnSample: default means no preview and nothing queued, while
/// NeedsFlush true means erase samples were queued and should be drained.
/// </summary>
internal readonly struct HidFittedPulse
{
    public CalmeFen.Ink.InkEraserPreviewInfo? ImmediatePreview { get; init; }

    public bool NeedsFlush { get; init; }
}

/// <summary>
/// Per-touch fitted-rect state + erase-path coalescing. Mode-agnostic: a thin
/// adapter hands in the device-scale mapping, layout scale, and canvas size so
/// nothing here reads App or Settings directly.
/// </summary>
internal sealed class HidFittedRectSession
{
    /// <summary>
    /// Easy switch: <c>true</c> draws the reported rectangle directly;
    /// <c>false</c> smooths a circle diameter. Erase hit-testing never uses
    /// the smoothed value.
    /// </summary>
    internal static readonly bool PreviewReportedRect = false;

    /// <summary>
    /// Maps device index, raw width and height, and canvas width and height in DIPs to an eraser
    /// size in DIPs.
    /// </summary>
    private readonly Func<int, int, int, double, double, (double W, double H)> _mapReportedSize;
    /// <summary>
    /// Returns a layout scale for a device from the canvas size; it is read once per session in
    /// RememberLayoutDipScale and clamped to 0.05..1.
    /// </summary>
    private readonly Func<int, double, double, double> _getLayoutDipScale;
    private readonly Func<(double W, double H)> _canvasSize;
    /// <summary>
    /// When this returns false, EnqueueErase only tracks the last center and TakeSpans drops the
    /// queue, so nothing is erased.
    /// </summary>
    private readonly Func<bool> _hasStrokes;

    private static readonly (double W, double H) MinDipSize = (1.0, 1.0);

    /// <summary>
    /// Last enqueued center per contact; the next sample's path is filled in starting from it.
    /// </summary>
    private readonly Dictionary<int, Point> _lastCenterByContact = new();
    /// <summary>
    /// Last mapped size that passed the minimum, reused when a sample reports a zero or negative
    /// raw size.
    /// </summary>
    private readonly Dictionary<int, (double W, double H)> _lastValidDipByContact = new();
    /// <summary>
    /// Fitted shape per contact; OffX/OffY is the fitted center's offset from the touch anchor at
    /// fit time, added to later sample positions.
    /// </summary>
    private readonly Dictionary<int, (double W, double H, double Rot, bool Circle, double OffX, double OffY)> _fittedByContact = new();
    private readonly Dictionary<int, Point> _touchAnchorByContact = new();

    private readonly record struct Sample(
        int ContactId,
        Point Center,
        double DipW,
        double DipH,
        double RotationDeg,
        bool Circle);

    private readonly record struct HeldSample(Point Pos, double DipW, double DipH, long Tick);

    /// <summary>
    /// Samples collected before a fit arrives; Tick comes from Environment.TickCount64, in
    /// milliseconds.
    /// </summary>
    private readonly Dictionary<int, List<HeldSample>> _heldByContact = new();
    /// <summary>
    /// Contacts that waited FitWaitMs with no fit and now erase axis-aligned at the reported size.
    /// </summary>
    private readonly HashSet<int> _reportedFallback = new();
    private readonly HashSet<int> _previewSuppressed = new();

    private const double HalfDiagFloorDip = 4;
    /// <summary>
    /// Example: if the first held sample is at tick 1000, a sample at 1015 is still held, and one
    /// at 1020 triggers fallback.
    /// </summary>
    private const int FitWaitMs = 20;

    private readonly List<Sample> _pending = new(64);
    private Sample? _pendingPreview;
    /// <summary>
    /// Smoothed preview diameter; values under 1 mean it has not been seeded yet.
    /// </summary>
    private double _previewDiameter;
    private double _layoutDipScale = 1.0;
    private bool _layoutScaleReady;

    public HidFittedRectSession(
        Func<int, int, int, double, double, (double W, double H)> mapReportedSize,
        Func<int, double, double, double> getLayoutDipScale,
        Func<(double W, double H)> canvasSize,
        Func<bool> hasStrokes)
    {
      _mapReportedSize = mapReportedSize;
      _getLayoutDipScale = getLayoutDipScale;
      _canvasSize = canvasSize;
      _hasStrokes = hasStrokes;
    }

    /// <summary>
    /// Pen eraser lift: the driver may keep streaming a stale last rect while the
    /// body touches the screen — suppress preview until a new pen-down.
    /// </summary>
    internal void NoteEraserLifted(int contactId)
    {
      _previewSuppressed.Add(contactId);
      if (_pendingPreview?.ContactId == contactId)
        _pendingPreview = null;
    }

    internal bool IsPreviewSuppressed(int contactId) => _previewSuppressed.Contains(contactId);

    internal void AllowPreview(int contactId) => _previewSuppressed.Remove(contactId);

    internal bool TryGetTouchAnchor(int contactId, out Point canvasPos)
      => _touchAnchorByContact.TryGetValue(contactId, out canvasPos);

    /// <summary>
    /// Clears fit, anchor, hold, fallback and suppression state, but keeps the pending queue, last
    /// centers and layout scale; Discard clears those as well.
    /// </summary>
    internal void ClearFittedRects()
    {
      _fittedByContact.Clear();
      _touchAnchorByContact.Clear();
      _heldByContact.Clear();
      _reportedFallback.Clear();
      _previewSuppressed.Clear();
    }

    internal void Discard()
    {
      ClearFittedRects();
      _pending.Clear();
      _pendingPreview = null;
      _lastCenterByContact.Clear();
      _layoutDipScale = 1.0;
      _layoutScaleReady = false;
    }

    /// <summary>
    /// Records the driver-fitted rotated rectangle for <paramref name="contactId"/>
    /// (HID span/angle + center). Returns the preview plus whether held samples
    /// were queued when the fit arrives after touch-down.
    /// </summary>
    internal HidFittedPulse NoteFittedRect(
        int contactId,
        double width,
        double height,
        double angleRad,
        double centerX,
        double centerY,
        bool circle,
        bool showPreview = true)
    {
      // A fit this small is ignored entirely, so any held samples stay held.
      if (width < MinDipSize.W || height < MinDipSize.H)
        return default;

      bool previewAllowed = showPreview || !_previewSuppressed.Contains(contactId);
      if (!previewAllowed)
        return default;

      // Circles carry no rotation; otherwise radians are converted to degrees.
      double rotationDeg = circle ? 0 : angleRad * 180 / Math.PI;
      double offX = 0, offY = 0;
      Point center = new(centerX, centerY);
      // With a known touch anchor, a circle is centered on the touch itself, while a rectangle
      // keeps its offset so OnSample can place later fitted centers relative to the finger;
      // without an anchor both offsets stay zero.
      if (_touchAnchorByContact.TryGetValue(contactId, out var touchAnchor))
      {
        if (circle)
          center = touchAnchor;
        else
        {
          offX = centerX - touchAnchor.X;
          offY = centerY - touchAnchor.Y;
        }
      }

      _fittedByContact[contactId] = (width, height, rotationDeg, circle, offX, offY);

      // A fit ends fallback mode, and held samples are replayed with the fitted size and offset.
      _reportedFallback.Remove(contactId);
      bool needsFlush = ReleaseHeld(contactId, useFit: true);

      if (!showPreview || _previewSuppressed.Contains(contactId))
        return new HidFittedPulse { NeedsFlush = needsFlush };

      // An immediate preview replaces any deferred one.
      _pendingPreview = null;
      var preview = circle
          ? new CalmeFen.Ink.InkEraserPreviewInfo(center, width)
          : new CalmeFen.Ink.InkEraserPreviewInfo(center, width, height, rotationDeg);
      return new HidFittedPulse { ImmediatePreview = preview, NeedsFlush = needsFlush };
    }

    internal HidFittedPulse OnSample(
        int deviceIndex,
        int contactId,
        Point canvasPos,
        int rawWidth,
        int rawHeight)
    {
      // Only the first call per session reads the scale, which feeds HalfDiagFloor.
      RememberLayoutDipScale(deviceIndex);
      // The raw mapping runs even when a fit exists, so the last valid size keeps being updated.
      bool hasRawMapping = TryResolveDipSize(deviceIndex, rawWidth, rawHeight, contactId, out double dipW, out double dipH);
      // The anchor is stored before the fit branch, so this sample's own position gets the fit
      // offset.
      _touchAnchorByContact[contactId] = canvasPos;

      // Fitted contacts use the fitted size, rotation and offset, erase at once and ask for a
      // flush.
      if (_fittedByContact.TryGetValue(contactId, out var fit))
      {
        dipW = fit.W;
        dipH = fit.H;
        double rotationDeg = fit.Rot;
        bool circle = fit.Circle;
        Point fittedCenter = new(canvasPos.X + fit.OffX, canvasPos.Y + fit.OffY);
        EnqueueErase(contactId, fittedCenter, dipW, dipH, rotationDeg, circle);

        if (_previewSuppressed.Contains(contactId))
          return new HidFittedPulse { NeedsFlush = true };

        _pendingPreview = null;
        var preview = circle
            ? new CalmeFen.Ink.InkEraserPreviewInfo(fittedCenter, dipW)
            : new CalmeFen.Ink.InkEraserPreviewInfo(
                fittedCenter,
                dipW,
                dipH,
                rotationDeg);
        return new HidFittedPulse
        {
          ImmediatePreview = preview,
          NeedsFlush = true
        };
      }

      // With no usable size and no fit, the sample is dropped rather than held.
      if (!hasRawMapping)
        return default;

      // Fallback contacts erase axis-aligned at the reported size and leave the preview for Drain.
      if (_reportedFallback.Contains(contactId))
      {
        EnqueueErase(contactId, canvasPos, dipW, dipH, rotationDeg: 0, circle: false);
        _pendingPreview = new Sample(contactId, canvasPos, dipW, dipH, 0, false);
        return new HidFittedPulse { NeedsFlush = true };
      }

      long tick = Environment.TickCount64;
      if (!_heldByContact.TryGetValue(contactId, out var held))
      {
        held = new List<HeldSample>();
        _heldByContact[contactId] = held;
      }

      held.Add(new HeldSample(canvasPos, dipW, dipH, tick));
      if (tick - held[0].Tick < FitWaitMs)
        return default;

      // On timeout, everything held is replayed at the reported size; ReleaseHeld returns true
      // here because the list holds at least this sample.
      _reportedFallback.Add(contactId);
      return new HidFittedPulse { NeedsFlush = ReleaseHeld(contactId, useFit: false) };
    }

    /// <summary>
    /// Ends the stroke: releases any held samples, returns the remaining erase
    /// spans and resets all per-contact state.
    /// </summary>
    internal List<HidFittedEraseSpan> EndSession()
    {
      _previewSuppressed.Clear();

      // Keys are copied first because ReleaseHeld removes entries; each contact replays with its
      // fit if one exists, otherwise with its last reported size.
      foreach (int contactId in new List<int>(_heldByContact.Keys))
        ReleaseHeld(contactId, useFit: _fittedByContact.ContainsKey(contactId));

      _pendingPreview = null;

      // With nothing queued, state is reset and an empty list returned; the layout scale is reread
      // on the next sample.
      if (_pending.Count == 0)
      {
        _previewDiameter = 0;
        _lastCenterByContact.Clear();
        _lastValidDipByContact.Clear();
        _fittedByContact.Clear();
        _touchAnchorByContact.Clear();
        _heldByContact.Clear();
        _reportedFallback.Clear();
        _layoutDipScale = 1.0;
        _layoutScaleReady = false;
        return new List<HidFittedEraseSpan>();
      }

      var spans = new List<HidFittedEraseSpan>();
      TakeSpans(spans);

      _lastCenterByContact.Clear();
      _lastValidDipByContact.Clear();
      _fittedByContact.Clear();
      _touchAnchorByContact.Clear();
      _heldByContact.Clear();
      _reportedFallback.Clear();
      _pending.Clear();
      _pendingPreview = null;
      _previewDiameter = 0;
      _layoutDipScale = 1.0;
      _layoutScaleReady = false;
      return spans;
    }

    /// <summary>
    /// Moves all queued erase samples into <paramref name="spans"/> and hands back
    /// the pending eraser preview, unless preview is suppressed for its contact.
    /// </summary>
    internal void Drain(List<HidFittedEraseSpan> spans, out CalmeFen.Ink.InkEraserPreviewInfo? preview)
    {
      preview = null;
      var pending = _pendingPreview;
      // Only deferred samples from fallback or a fit-less ReleaseHeld get here; fitted previews
      // are returned immediately from NoteFittedRect or OnSample.
      if (pending is { } previewSample && !_previewSuppressed.Contains(previewSample.ContactId))
        preview = BuildPreview(previewSample);
      _pendingPreview = null;
      TakeSpans(spans);
    }

    /// <summary>
    /// Removes and replays a contact's held samples, returning false if there were none. Without a
    /// usable fit, every held sample takes the last held sample's size with no rotation, and that
    /// sample becomes the deferred preview.
    /// </summary>
    private bool ReleaseHeld(int contactId, bool useFit)
    {
      if (!_heldByContact.Remove(contactId, out var held) || held.Count == 0)
        return false;

      double w, h, rotDeg;
      bool circle;
      double offX = 0, offY = 0;
      if (useFit && _fittedByContact.TryGetValue(contactId, out var fit))
      {
        w = fit.W;
        h = fit.H;
        rotDeg = fit.Rot;
        circle = fit.Circle;
        offX = fit.OffX;
        offY = fit.OffY;
      }
      else
      {
        var last = held[^1];
        w = last.DipW;
        h = last.DipH;
        rotDeg = 0;
        circle = false;
        _pendingPreview = new Sample(contactId, last.Pos, w, h, 0, circle);
      }

      for (int i = 0; i < held.Count; i++)
      {
        var pos = held[i].Pos;
        // Point is a struct, so shifting pos leaves the stored held sample unchanged.
        pos.X += offX;
        pos.Y += offY;
        EnqueueErase(contactId, pos, w, h, rotDeg, circle);
      }

      return true;
    }

    /// <summary>
    /// Queues a path rather than a single point: from the contact's previous center to this one,
    /// with a step derived from the eraser radius (half the width for circles, the half-diagonal
    /// otherwise). The first center for a contact is queued on its own.
    /// </summary>
    private void EnqueueErase(int contactId, Point canvasPos, double dipW, double dipH, double rotationDeg, bool circle)
    {
      var center = new Sample(contactId, canvasPos, dipW, dipH, rotationDeg, circle);
      // With no strokes nothing is queued, but the last center still moves so a later path does
      // not bridge the gap.
      if (!_hasStrokes())
      {
        _lastCenterByContact[contactId] = canvasPos;
        return;
      }

      if (_lastCenterByContact.TryGetValue(contactId, out var prev))
      {
        double pathR = circle ? dipW * 0.5 : HalfDiagonal(dipW, dipH);
        double step = CalmeFen.Ink.InkStrokeEraserUtil.PathStepFromEraserRadius(pathR);
        var between = CalmeFen.Ink.InkStrokeEraserUtil.BuildCenterPath(prev, canvasPos, step);
        for (int i = 0; i < between.Count; i++)
          _pending.Add(new Sample(contactId, between[i], dipW, dipH, rotationDeg, circle));
      }
      else
      {
        _pending.Add(center);
      }

      _lastCenterByContact[contactId] = canvasPos;
    }

    private bool TryResolveDipSize(int deviceIndex, int rawWidth, int rawHeight, int contactId, out double dipW, out double dipH)
    {
      dipW = 0;
      dipH = 0;

      // Non-positive raw sizes fall back to the contact's last valid size, and fail if there is
      // none.
      if (rawWidth <= 0 || rawHeight <= 0)
      {
        if (!_lastValidDipByContact.TryGetValue(contactId, out var last))
          return false;

        dipW = last.W;
        dipH = last.H;
        return dipW >= MinDipSize.W && dipH >= MinDipSize.H;
      }

      var (canvasWDip, canvasHDip) = _canvasSize();
      (dipW, dipH) = _mapReportedSize(deviceIndex, rawWidth, rawHeight, canvasWDip, canvasHDip);
      if (dipW < MinDipSize.W || dipH < MinDipSize.H)
        return false;

      _lastValidDipByContact[contactId] = (dipW, dipH);
      return true;
    }

    /// <summary>
    /// Groups consecutive pending samples into spans; a run continues while contact, shape, size
    /// (within 0.25 DIP) and rotation match. Example: three samples of contact 5 at 20×10 followed
    /// by one at 20×10.5 give spans of 3 and 1 centers.
    /// </summary>
    private void TakeSpans(List<HidFittedEraseSpan> spans)
    {
      if (_pending.Count == 0)
        return;

      // Strokes may have gone since the samples were queued; in that case the queue is discarded.
      if (!_hasStrokes())
      {
        _pending.Clear();
        return;
      }

      var all = new List<Sample>(_pending);
      _pending.Clear();
      int i = 0;
      while (i < all.Count)
      {
        var first = all[i];
        int j = i + 1;
        while (j < all.Count
               && all[j].ContactId == first.ContactId
               && all[j].Circle == first.Circle
               && SameDipSize(all[j].DipW, all[j].DipH, first.DipW, first.DipH)
               && SameRotation(all[j].RotationDeg, first.RotationDeg))
        {
          j++;
        }

        var centers = new List<Point>(j - i);
        for (int k = i; k < j; k++)
          centers.Add(all[k].Center);

        // For example, a 6×8 rectangle gives a coarse radius of 5 unless HalfDiagFloor is larger.
        double coarse = first.Circle
            ? first.DipW * 0.5
            : HalfDiagonal(first.DipW, first.DipH);
        spans.Add(new HidFittedEraseSpan(centers, first.DipW, first.DipH, first.RotationDeg, first.Circle, coarse));
        i = j;
      }
    }

    /// <summary>
    /// Either shows the reported rectangle or smooths the mean of width and height by a factor of
    /// 0.25, rounding to an even diameter of at least 4. Example: previous 10 and new 14 give 11,
    /// and Math.Round(5.5) is 6, so the diameter drawn is 12.
    /// </summary>
    private CalmeFen.Ink.InkEraserPreviewInfo BuildPreview(in Sample preview)
    {
      if (PreviewReportedRect)
        return new CalmeFen.Ink.InkEraserPreviewInfo(preview.Center, preview.DipW, preview.DipH, preview.RotationDeg);

      double fitted = (preview.DipW + preview.DipH) * 0.5;
      if (_previewDiameter < 1)
        _previewDiameter = fitted;
      else
        _previewDiameter += (fitted - _previewDiameter) * 0.25;
      double drawD = Math.Round(_previewDiameter * 0.5) * 2;
      if (drawD < 4) drawD = 4;
      return new CalmeFen.Ink.InkEraserPreviewInfo(preview.Center, drawD);
    }

    private void RememberLayoutDipScale(int deviceIndex)
    {
      if (_layoutScaleReady)
        return;
      var (canvasW, canvasH) = _canvasSize();
      var scale = _getLayoutDipScale(deviceIndex, canvasW, canvasH);
      // Clamped to 0.05..1, so the half-diagonal floor never grows above 4 DIP.
      if (scale < 0.05)
        scale = 0.05;
      else if (scale > 1.0)
        scale = 1.0;
      _layoutDipScale = scale;
      _layoutScaleReady = true;
    }

    /// <summary>
    /// The floor is 4 times the scale, so a scale of 0.5 gives 2 DIP; a scale outside 0.05..8
    /// counts as 1, and the result is never below 0.2.
    /// </summary>
    private double HalfDiagFloor()
    {
      var scale = _layoutDipScale;
      if (scale < 0.05 || scale > 8.0)
        scale = 1.0;
      double floor = HalfDiagFloorDip * scale;
      return floor < 0.2 ? 0.2 : floor;
    }

    private double HalfDiagonal(double width, double height)
      => Math.Max(0.5 * Math.Sqrt(width * width + height * height), HalfDiagFloor());

    private static bool SameDipSize(double aW, double aH, double bW, double bH)
      => Math.Abs(aW - bW) < 0.25 && Math.Abs(aH - bH) < 0.25;

    /// <summary>
    /// Treats rotations 180° apart as the same orientation by reducing the difference into -90..90.
    /// Example: 10 against 189.5 gives -179.5, plus 180 is 0.5, so they match.
    /// </summary>
    private static bool SameRotation(double aDeg, double bDeg)
    {
      double d = aDeg - bDeg;
      d %= 360;
      if (d > 180) d -= 360;
      if (d < -180) d += 360;
      if (d > 90) d -= 180;
      if (d < -90) d += 180;
      return Math.Abs(d) <= 1.0;
    }
}
