using System.Collections.Generic;
using System.Windows;

namespace CalmeFen.Ink;

/// <summary>
/// Exponential moving average on live ink X/Y before width taper in <see cref="InkLiveTaperProcessor"/>.<br/>
/// Default <see cref="Alpha"/> is <c>0.75f</c>; an alpha of 1 passes positions through unsmoothed.
/// </summary>
public sealed class InkPositionEmaSmoothing
{
    private readonly Dictionary<int, (double X, double Y)> _prevBySession = new();
    private float _alpha = 0.75f;

    public float Alpha
    {
        get => _alpha;
        // Alpha is the weight of the new sample, clamped to [0.05, 1]. With alpha 0.75, a previous
        // x of 100 and a raw x of 120 give 115.
        set => _alpha = System.Math.Clamp(value, 0.05f, 1.0f);
    }

    public void SetAlpha(float alpha) => Alpha = alpha;

    /// <summary>Seeds the filter so the first <see cref="Smooth"/> uses this position.</summary>
    public void Seed(int sessionKey, double x, double y) => _prevBySession[sessionKey] = (x, y);

    public (double X, double Y) Smooth(int sessionKey, double rawX, double rawY)
    {
        // The bypass does not update the stored position, so lowering alpha later resumes from the
        // last smoothed point.
        if (_alpha >= 1f)
            return (rawX, rawY);

        // An unseeded session passes its first sample through unchanged, and that sample becomes
        // the previous position.
        if (!_prevBySession.TryGetValue(sessionKey, out var prev))
        {
            _prevBySession[sessionKey] = (rawX, rawY);
            return (rawX, rawY);
        }

        double a = _alpha;
        double x = (a * rawX) + ((1.0 - a) * prev.X);
        double y = (a * rawY) + ((1.0 - a) * prev.Y);
        _prevBySession[sessionKey] = (x, y);
        return (x, y);
    }

    public void Remove(int sessionKey) => _prevBySession.Remove(sessionKey);

    public void Clear() => _prevBySession.Clear();
}
