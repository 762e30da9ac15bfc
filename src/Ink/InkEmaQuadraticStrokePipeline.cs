using System.Collections.Generic;
using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>
/// <para>
/// Chains <see cref="InkPositionEmaSmoothing"/> and an optional<br/>
/// <see cref="InkPostEmaQuadraticSmoother"/> so callers obtain smoothed positions from raw samples<br/>
/// without constructing either stage separately. State is kept per session key.<br/>
/// </para>
/// </summary>
public sealed class InkEmaQuadraticStrokePipeline
{
    private readonly InkPositionEmaSmoothing _ema = new();
    private readonly InkPostEmaQuadraticSmoother _bezier = new();

    /// <summary>
    /// When false, <see cref="PushRawSample"/> skips the post-EMA<br/>
    /// quadratic stage so canvas-space EMA output is pushed directly to outputs.
    /// </summary>
    public bool PostQuadraticSmoothingEnabled { get; set; } = true;

    public void SetAlpha(float alpha) => _ema.SetAlpha(alpha);

    /// <summary>Seeds EMA with the first point, then seeds the Bezier window in EMA space.</summary>
    public void SeedAfterDown(int sessionKey, StylusPoint lastDownOnCanvas)
    {
        _ema.Seed(sessionKey, lastDownOnCanvas.X, lastDownOnCanvas.Y);
        // The quadratic stage is seeded only while enabled. The EMA stage is always seeded.
        if (PostQuadraticSmoothingEnabled)
            _bezier.SeedAfterDown(sessionKey, lastDownOnCanvas);
    }

    /// <summary>Seed EMA from a position only.</summary>
    public void SeedEmaOnly(int sessionKey, double x, double y) => _ema.Seed(sessionKey, x, y);

    /// <summary>
    /// Appends smoothed output to outPoints. With the quadratic stage disabled, each raw sample
    /// adds exactly one point; otherwise the stage decides how many points are added.
    /// </summary>
    public void PushRawSample(
        int sessionKey,
        StylusPoint raw,
        List<StylusPoint> outPoints,
        bool flushBezierTail)
    {
        (double x, double y) = _ema.Smooth(sessionKey, raw.X, raw.Y);
        // StylusPoint is a struct, so this copy keeps the raw sample's pressure and other values
        // and replaces only X and Y.
        var emaPoint = raw;
        emaPoint.X = x;
        emaPoint.Y = y;
        if (!PostQuadraticSmoothingEnabled)
        {
            outPoints.Add(emaPoint);
            return;
        }
        _bezier.PushEmaPoint(sessionKey, emaPoint, outPoints);
        // When flushBezierTail is set on the final sample, the curve closes here. Otherwise
        // FlushTail has to be called at pen up.
        if (flushBezierTail)
            _bezier.FlushEnd(sessionKey, outPoints);
    }

    /// <summary>Closing segment through the final segment midpoint (pen up without <c>flushBezierTail</c> on the last sample).</summary>
    public void FlushTail(int sessionKey, List<StylusPoint> outPoints)
    {
        if (PostQuadraticSmoothingEnabled)
            _bezier.FlushEnd(sessionKey, outPoints);
    }

    public void Remove(int sessionKey)
    {
        // Both stages are cleared so a reused session key starts without old state.
        _ema.Remove(sessionKey);
        _bezier.Remove(sessionKey);
    }

    public void Clear()
    {
        _ema.Clear();
        _bezier.Clear();
    }
}
