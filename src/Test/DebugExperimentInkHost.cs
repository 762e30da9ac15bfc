/*
 * An InkCanvas subclass with a transparent, clipped background. Callers use it to add or remove
 * StylusPlugIn instances on the canvas's own StylusPlugIns collection. Before an experiment, they
 * can ask a suppressor helper to try to stop the canvas's built-in dynamic ink.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Media;
using CalmeFen.Ink;

namespace CalmeFen.Test
{
    /// <summary>
    /// Ink 实验宿主：在 <see cref="InkCanvas"/> 作用域挂载实验 <see cref="XsWetInkStylusPlugIn"/>。
    /// </summary>
    public sealed class DebugExperimentInkHost : InkCanvas
    {
        public DebugExperimentInkHost()
        {
            Background = Brushes.Transparent;
            ClipToBounds = true;
        }

        /// <summary>实验前停用 InkCanvas 内置动态墨迹。</summary>
        public void DisableBuiltInDynamicInkForExperiment()
        {
            InkCanvasBuiltInDynamicInkSuppressor.TryStop(this);
        }

        public void RegisterPlugIn(StylusPlugIn plugIn)
        {
            StylusPlugIns.Add(plugIn);
        }

        public void UnregisterPlugIn(StylusPlugIn plugIn)
        {
            StylusPlugIns.Remove(plugIn);
        }
    }
}
