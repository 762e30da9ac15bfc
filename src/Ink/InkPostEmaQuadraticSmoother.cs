/*
 * Runs a second smoothing stage, kept separately for each integer key, over points that have
 * already passed through an EMA filter. SeedAfterDown or the first PushEmaPoint opens a session,
 * and FlushEnd closes it. Once three EMA points are known, each further one emits samples of a
 * quadratic Bézier. That curve runs from the end of the previous output, through the middle EMA
 * point as its control point, to the midpoint of the two newest points. FlushEnd draws the last
 * curve, which ends on the final EMA point itself.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace CalmeFen.Ink
{
    /// <summary>
    /// EMA 输出之后的第二级滤波：对「EMA 结果序列」m0,m1,… 做中点二次 Bézier。
    /// </summary>
    internal sealed class InkPostEmaQuadraticSmoother
    {
        /// <summary>
        /// Target spacing in pixels between emitted samples, so a curve of length L gives
        /// ceil(L/10) samples, limited to between 1 and 48.
        /// </summary>
        private const double MinStepPx = 10.0;

        /// <summary>
        /// Session is a struct, so every change is made to a local copy and then written back with
        /// _sessions[key] = s. Without that write-back the change would be lost.
        /// </summary>
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();

        /// <summary>
        /// Holds the two most recent EMA points (P0 older, P1 newer) and the point where the next
        /// curve starts.
        /// </summary>
        private struct Session
        {
            public bool HasP0;
            public StylusPoint P0;
            public bool HasP1;
            public StylusPoint P1;
            public bool HasSegStart;
            public StylusPoint SegStart;
        }

        public void Remove(int key)
        {
            _sessions.Remove(key);
        }

        public void Clear()
        {
            _sessions.Clear();
        }

        /// <summary>DOWN 后：以 DOWN 点作为历史首点，重置其余状态。</summary>
        public void SeedAfterDown(int key, StylusPoint lastDownPointOnCanvas)
        {
            // The down point becomes P0 but is not emitted here, so the first pushed point is held
            // as P1 rather than output straight away.
            Session s = new Session();
            StylusPoint d0 = NormalizePressure(lastDownPointOnCanvas);
            s.HasP0 = true;
            s.P0 = d0;
            s.HasP1 = false;
            s.HasSegStart = false;
            _sessions[key] = s;
        }

        /// <summary>每吸收一帧 EMA 输出点调用一次；appendTo 为当次可输出的画布点（0～若干条）。</summary>
        public void PushEmaPoint(int key, StylusPoint em, List<StylusPoint> appendTo)
        {
            // Non-finite coordinates are dropped without changing the session.
            if (!double.IsFinite(em.X) || !double.IsFinite(em.Y))
                return;
            em = NormalizePressure(em);

            Session s;
            if (!_sessions.TryGetValue(key, out s))
                s = default(Session);

            // A key with no session and no seed emits its first point at once, as the start of the
            // stroke.
            if (!s.HasP0)
            {
                s.HasP0 = true;
                s.P0 = em;
                s.HasP1 = false;
                s.HasSegStart = false;
                _sessions[key] = s;
                appendTo.Add(em);
                return;
            }

            if (!s.HasP1)
            {
                s.HasP1 = true;
                s.P1 = em;
                _sessions[key] = s;
                return;
            }

            StylusPoint m0 = s.P0;
            StylusPoint m1 = s.P1;
            StylusPoint m2 = em;
            // The first curve starts at m0. Later curves start where the previous output ended, so
            // the pieces join without a gap.
            StylusPoint segStart = s.HasSegStart ? s.SegStart : m0;
            StylusPoint segEnd = Mid(m1, m2);

            SampleQuadratic(
                segStart,
                m1,
                segEnd,
                segStart.PressureFactor,
                m1.PressureFactor,
                segEnd.PressureFactor,
                appendTo);

            // Takes the last entry in appendTo even if it came from an earlier call. When nothing
            // is present at all, the unsampled segEnd is used.
            if (appendTo.Count > 0)
            {
                s.SegStart = appendTo[appendTo.Count - 1];
                s.HasSegStart = true;
            }
            else
            {
                s.SegStart = segEnd;
                s.HasSegStart = true;
            }

            // Slides the window forward, so the next call uses m1 and m2 as its m0 and m1.
            s.P0 = m1;
            s.P1 = m2;
            _sessions[key] = s;
        }

        /// <summary>UP：排空第二级尾部，写入输出队列。</summary>
        public void FlushEnd(int key, List<StylusPoint> appendTo)
        {
            Session s;
            if (!_sessions.TryGetValue(key, out s))
                return;

            // With only P0 (a seed and no pushes) nothing is emitted. If no curve has been drawn
            // yet, P1 is appended as a single point.
            if (s.HasP0 && s.HasP1)
            {
                if (s.HasSegStart)
                {
                    StylusPoint segStart = s.SegStart;
                    // Here P0 serves as the control point and P1 as the endpoint, so the stroke
                    // ends exactly on the last EMA point rather than on a midpoint.
                    StylusPoint m1 = s.P0;
                    StylusPoint m2 = s.P1;
                    SampleQuadratic(
                        segStart,
                        m1,
                        m2,
                        segStart.PressureFactor,
                        m1.PressureFactor,
                        m2.PressureFactor,
                        appendTo);
                }
                else
                    appendTo.Add(s.P1);
            }

            _sessions.Remove(key);
        }

        private static StylusPoint Mid(StylusPoint u, StylusPoint v)
        {
            return new StylusPoint(
                (u.X + v.X) * 0.5,
                (u.Y + v.Y) * 0.5,
                (float)System.Math.Clamp((u.PressureFactor + v.PressureFactor) * 0.5, 0.0, 1.0));
        }

        private static StylusPoint NormalizePressure(StylusPoint sp)
        {
            float pf = sp.PressureFactor;
            // A missing (non-finite) pressure value becomes 0.5, and any other value is clamped to
            // [0,1].
            if (!float.IsFinite(pf))
                pf = 0.5f;
            return new StylusPoint(sp.X, sp.Y, System.Math.Clamp(pf, 0f, 1f));
        }

        private static void SampleQuadratic(
            StylusPoint p0, StylusPoint p1, StylusPoint p2,
            float pf0, float pf1, float pf2,
            List<StylusPoint> appendTo)
        {
            double dx = p2.X - p0.X;
            double dy = p2.Y - p0.Y;
            double d = dx * dx + dy * dy;
            // A start and end that coincide (squared distance under 1e-12) produce no samples.
            if (d < 1e-12)
                return;

            // For example, a chord from (0,0) to (25,0) gives sqrt(625)/10 = 2.5, which rounds up
            // to 3, so t = 1/3, 2/3, 1. Because k starts at 1, the start point p0 is never emitted
            // again.
            int n = (int)System.Math.Ceiling(System.Math.Sqrt(d) / MinStepPx);
            n = System.Math.Clamp(n, 1, 48);

            for (int k = 1; k <= n; k++)
            {
                double t = k / (double)n;
                double u = 1.0 - t;
                double bx = u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X;
                double by = u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y;
                // Pressure follows the same Bézier weights as the position.
                float bp = (float)(u * u * pf0 + 2 * u * t * pf1 + t * t * pf2);
                StylusPoint outSp = new StylusPoint(bx, by, System.Math.Clamp(bp, 0f, 1f));
                if (appendTo.Count > 0)
                {
                    StylusPoint last = appendTo[appendTo.Count - 1];
                    double ex = outSp.X - last.X;
                    double ey = outSp.Y - last.Y;
                    // Skips a sample that lies within 1e-4 px of the last point in appendTo, so no
                    // duplicate points are emitted.
                    if (ex * ex + ey * ey < 1e-8)
                        continue;
                }

                appendTo.Add(outSp);
            }
        }
    }
}
