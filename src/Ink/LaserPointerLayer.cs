/*
 * Draws a short-lived laser-pointer trail for one contact at a time into a single DrawingVisual
 * child. Begin, Move and End pass points through a per-contact smoothing pipeline into _points,
 * and every change calls Redraw. Redraw repaints the whole trail as a wide translucent glow stroke
 * under a narrow opaque core, with round dots at the tip. End starts an opacity animation, and
 * when that animation finishes without being superseded, ClearImmediate empties the trail. An
 * epoch counter and the _fading flag stop an old fade from clearing a newer trail, and they block
 * Move calls while a fade runs.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CalmeFen.Ink;

/// <summary>
/// Transient laser rendering on a DrawingVisual (not InkCanvas strokes).
/// Bold pens for maximum visibility; glow + core layering for projector/screen shares.
/// </summary>
internal sealed class LaserPointerLayer : FrameworkElement
{
    public const double FadeDurationSeconds = 0.8;

    public static readonly Color DefaultRed = Color.FromRgb(0xE5, 0x39, 0x35);

    private readonly DrawingVisual _visual = new();
    /// <summary>
    /// Trail points in element coordinates, stroked in order by Redraw; the list keeps growing for
    /// the whole contact until it is cleared.
    /// </summary>
    private readonly List<Point> _points = new(128);
    /// <summary>
    /// Reused output buffer for the smoothing pipeline; it is cleared before each push or flush,
    /// then copied into _points by AppendBuf.
    /// </summary>
    private readonly List<StylusPoint> _smoothBuf = new(32);
    private readonly InkEmaQuadraticStrokePipeline _smooth = new();
    /// <summary>
    /// int.MinValue means no contact owns the trail.
    /// </summary>
    private int _activeContactId = int.MinValue;
    /// <summary>
    /// Incremented by every StartFade and StopFade; a fade's Completed handler clears the trail
    /// only if the epoch it captured is still current.
    /// </summary>
    private int _fadeEpoch;
    private bool _fading;

    private Color _color = DefaultRed;
    /// <summary>
    /// These defaults equal the medium preset (scale 1.0 in SetThickness).
    /// </summary>
    private double _coreWidth = 5.0;
    private double _glowWidth = 14.0;
    private double _tipGlow = 8.0;
    private double _tipCore = 3.5;
    /// <summary>
    /// Frozen pens cached by CorePen and GlowPen; InvalidatePens nulls them so the next Redraw
    /// rebuilds them with the current color and widths.
    /// </summary>
    private Pen? _corePen;
    private Pen? _glowPen;

    public LaserPointerLayer()
    {
        // The layer only renders and never takes hit tests or focus, so input reaches the elements
        // beneath it.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = false;
        AddVisualChild(_visual);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _visual;
    }

    public void SetColor(Color color)
    {
        // Alpha is forced to opaque; GlowPen applies its own translucency.
        _color = Color.FromArgb(0xFF, color.R, color.G, color.B);
        InvalidatePens();
        // A live trail is repainted at once, while a fading trail keeps its old look.
        if (_points.Count > 0 && !_fading)
            Redraw();
    }

    public void SetThickness(float dipWidth)
    {
        var w = SnapWidth(dipWidth);
        // Scale follows the snapped preset: 2 gives 0.6, 4 gives 1.0 and 6 gives 1.5. For example,
        // an input of 5.2 snaps to 6, so the core width becomes 7.5 and the glow width 21.
        var scale = w < 3f ? 0.6 : w < 5f ? 1.0 : 1.5;
        _coreWidth = 5.0 * scale;
        _glowWidth = 14.0 * scale;
        _tipGlow = 8.0 * scale;
        _tipCore = 3.5 * scale;
        InvalidatePens();
        if (_points.Count > 0 && !_fading)
            Redraw();
    }

    /// <summary>Maps arbitrary width to S/M/L presets (2 / 4 / 6 DIP).</summary>
    public static float SnapWidth(float width)
    {
        // Examples: 2.9 gives 2, 3 gives 4, 4.99 gives 4 and 5 gives 6; NaN fails both tests and
        // gives 6.
        if (width < 3f) return 2f;
        if (width < 5f) return 4f;
        return 6f;
    }

    /// <summary>Pen down: starts a new trail for the given contact.</summary>
    public void Begin(int contactId, Point p)
    {
        // A second contact cannot take over an active trail, but once the trail is fading any
        // contact may start a new one.
        if (_activeContactId != int.MinValue && contactId != _activeContactId && !_fading)
            return;

        // Cancelling the fade first keeps its pending Completed handler from clearing the new
        // trail.
        StopFade();
        Opacity = 1.0;
        _fading = false;
        // Smoothing state is dropped for both the previous owner and the new id, so no samples
        // carry over.
        _smooth.Remove(_activeContactId);
        _smooth.Remove(contactId);
        _activeContactId = contactId;
        _points.Clear();
        _points.Add(p);
        _smooth.SeedAfterDown(contactId, new StylusPoint(p.X, p.Y));
        Redraw();
    }

    public void Move(int contactId, Point p)
    {
        // Samples are ignored while fading, when they come from another contact, or before Begin.
        if (_fading || contactId != _activeContactId || _points.Count == 0)
            return;
        AppendSmoothed(contactId, p, flushTail: false);
    }

    /// <summary>Pen up: append last contact point, then begin fade-out.</summary>
    public void End(int contactId, Point? last = null)
    {
        if (contactId != _activeContactId)
            return;

        // A final point is pushed with flushTail so the pipeline emits what it still holds;
        // without a final point, only the tail is flushed.
        if (_points.Count > 0 && last is { } end)
        {
            AppendSmoothed(contactId, end, flushTail: true);
        }
        else
        {
            _smoothBuf.Clear();
            _smooth.FlushTail(contactId, _smoothBuf);
            if (_smoothBuf.Count > 0)
            {
                AppendBuf();
                Redraw();
            }
        }

        _smooth.Remove(contactId);
        // Releasing ownership here lets any contact call Begin during the fade.
        _activeContactId = int.MinValue;

        if (_points.Count == 0)
            return;

        StartFade();
    }

    public void ClearImmediate()
    {
        StopFade();
        _smooth.Remove(_activeContactId);
        _smooth.Clear();
        _activeContactId = int.MinValue;
        _points.Clear();
        _fading = false;
        Opacity = 1.0;
        // Opening and closing the render context without drawing anything empties the visual.
        using (var dc = _visual.RenderOpen()) { }
    }

    private void AppendSmoothed(int contactId, Point p, bool flushTail)
    {
        _smoothBuf.Clear();
        _smooth.PushRawSample(contactId, new StylusPoint(p.X, p.Y), _smoothBuf, flushTail);
        // If the pipeline emits nothing, the raw point is added directly. This is skipped on the
        // tail flush or when the squared distance from the last point is below 1. For example, a
        // step of (0.6, 0.6) gives 0.72 and is dropped.
        if (_smoothBuf.Count == 0)
        {
            if (flushTail || _points.Count == 0)
                return;
            var last = _points[_points.Count - 1];
            var dx = p.X - last.X;
            var dy = p.Y - last.Y;
            if (dx * dx + dy * dy < 1.0)
                return;
            _points.Add(p);
            Redraw();
            return;
        }

        AppendBuf();
        Redraw();
    }

    private void AppendBuf()
    {
        for (var i = 0; i < _smoothBuf.Count; i++)
        {
            var s = _smoothBuf[i];
            _points.Add(new Point(s.X, s.Y));
        }
    }

    private void StartFade()
    {
        _fading = true;
        var epoch = ++_fadeEpoch;
        // FillBehavior.Stop returns Opacity to its base value when the animation ends;
        // ClearImmediate then resets it to 1 anyway.
        var anim = new DoubleAnimation(1.0, 0, TimeSpan.FromSeconds(FadeDurationSeconds))
        {
            FillBehavior = FillBehavior.Stop,
        };
        anim.Completed += (_, _) =>
        {
            // A later Begin, StopFade or StartFade has bumped the epoch, so this fade no longer
            // owns the trail.
            if (epoch != _fadeEpoch) return;
            ClearImmediate();
        };
        BeginAnimation(OpacityProperty, anim);
    }

    private void StopFade()
    {
        _fadeEpoch++;
        // Passing null removes the running opacity animation, so the local value set next takes
        // effect.
        BeginAnimation(OpacityProperty, null);
        Opacity = 1.0;
        _fading = false;
    }

    private void InvalidatePens()
    {
        _corePen = null;
        _glowPen = null;
    }

    private Pen CorePen
    {
        get
        {
            if (_corePen is not null) return _corePen;
            _corePen = new Pen(new SolidColorBrush(_color), _coreWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            _corePen.Freeze();
            return _corePen;
        }
    }

    private Pen GlowPen
    {
        get
        {
            if (_glowPen is not null) return _glowPen;
            // The glow uses the same hue at alpha 90 of 255 and is drawn wider beneath the core.
            var glowColor = Color.FromArgb(90, _color.R, _color.G, _color.B);
            _glowPen = new Pen(new SolidColorBrush(glowColor), _glowWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            _glowPen.Freeze();
            return _glowPen;
        }
    }

    private void Redraw()
    {
        var core = CorePen;
        var glow = GlowPen;
        using var dc = _visual.RenderOpen();

        // A single point has no segment to stroke, so only the tip dots are drawn.
        if (_points.Count == 1)
        {
            var p0 = _points[0];
            dc.DrawEllipse(glow.Brush, null, p0, _tipGlow, _tipGlow);
            dc.DrawEllipse(core.Brush, null, p0, _tipCore, _tipCore);
            return;
        }

        // The whole trail is rebuilt each time as one frozen open polyline; the glow is drawn
        // before the core so the core lies on top.
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(_points[0], isFilled: false, isClosed: false);
            for (var i = 1; i < _points.Count; i++)
                ctx.LineTo(_points[i], isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        dc.DrawGeometry(null, glow, geo);
        dc.DrawGeometry(null, core, geo);

        // The tip dots mark the newest point.
        var tip = _points[_points.Count - 1];
        dc.DrawEllipse(glow.Brush, null, tip, _tipGlow, _tipGlow);
        dc.DrawEllipse(core.Brush, null, tip, _tipCore, _tipCore);
    }
}
