/*
 * Hosts one drawing visual for the set-square ticks, which SetSquareTickRenderer draws into with
 * the model and a cached pixels-per-DIP value. It is excluded from hit testing.
 */
using System.Windows;
using System.Windows.Media;

namespace CalmeFen.Ruler;

internal sealed class SetSquareTickVisualHost : FrameworkElement
{
    private readonly VisualCollection _children;
    private readonly DrawingVisual _visual = new();
    /// <summary>
    /// This stays 1.0 until the first render-size change updates it.
    /// </summary>
    private double _cachedPixelsPerDip = 1.0;

    public SetSquareTickVisualHost()
    {
        _children = new VisualCollection(this) { _visual };
        // Hit testing is disabled so pointer input reaches the elements beneath.
        IsHitTestVisible = false;
    }

    protected override int VisualChildrenCount => _children.Count;
    protected override Visual GetVisualChild(int index) => _children[index];

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        _cachedPixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
    }

    public void Redraw(SetSquareModel model)
    {
        SetSquareTickRenderer.Redraw(_visual, model, _cachedPixelsPerDip);
    }
}
