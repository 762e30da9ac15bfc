/*
 * Provides helpers for board-in-board ink diagnostics. It gates how often ink decisions are
 * logged, summarizes framework elements, and reports what a hit test lands on. Everything is off
 * unless Enabled is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalmeFen.Ink;

namespace CalmeFen
{
    /// <summary>
    /// 画中画书写诊断辅助（统一 <c>[BoardInBoardInk]</c> 前缀）。
    /// </summary>
    internal static class BoardInBoardInkDebug
    {
        internal const string Prefix = "[BoardInBoardInk]";

        /// <summary>诊断开关。</summary>
        internal static bool Enabled { get; set; }

        internal static void Log(string message)
        {
        }

        internal static void Log(Func<string> message)
        {
        }

        /// <summary>
        /// 采样封顶：前 40 次全放行，之后每 20 次放行 1 次。
        /// </summary>
        static int s_inkGateSeq;
        const int InkGateAlwaysLogLimit = 40;
        const int InkGateSampleEvery = 20;

        internal static bool ShouldLogInkGate(bool allowed)
        {
            // When diagnostics are off, nothing is logged.
            if (!Enabled)
                return false;
            // Denied decisions are always logged; only allowed ones are sampled.
            if (!allowed)
                return true;
            // Only allowed decisions advance the counter. Calls 1 to 40 are logged, then calls 60,
            // 80, 100 and so on, where n % 20 == 0.
            int n = ++s_inkGateSeq;
            return n <= InkGateAlwaysLogLimit || n % InkGateSampleEvery == 0;
        }

        internal static string Fe(FrameworkElement? fe)
        {
            if (fe == null)
                return "(null)";
            string nm = string.IsNullOrEmpty(fe.Name) ? "(noname)" : fe.Name;
            // Reports name, visibility, hit-test and enabled flags, and the whole-pixel actual
            // size, for example "Border:(noname) vis=Visible ... sz=320x240".
            return $"{fe.GetType().Name}:{nm} vis={fe.Visibility} isVis={fe.IsVisible} hit={fe.IsHitTestVisible} " +
                   $"en={fe.IsEnabled} sz={fe.ActualWidth:F0}x{fe.ActualHeight:F0}";
        }

        internal static string VisualHitTag(UIElement windowRoot, Point posInWindow)
        {
            try
            {
                // posInWindow must be relative to windowRoot, since the hit test uses it in that
                // element's coordinates.
                DependencyObject? v = VisualTreeHelper.HitTest(windowRoot, posInWindow)?.VisualHit;
                if (v == null)
                    return "null";
                return v is FrameworkElement fe ? Fe(fe) : v.GetType().Name;
            }
            catch (Exception ex)
            {
                // A failed hit test returns the exception type name instead of throwing into the
                // caller.
                return "EX:" + ex.GetType().Name;
            }
        }

        /// <summary>描述 InkCanvas 当前的笔迹插件状态。</summary>
        internal static string DescribePlugins(InkCanvas canvas)
            => InkCanvasBuiltInDynamicInkSuppressor.Describe(canvas);
    }
}
