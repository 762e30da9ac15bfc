using System;
using System.Windows;
using System.Windows.Media;

namespace CalmeFen.Ink;

/// <summary>
/// Hosts a <see cref="ContainerVisual"/> as the single visual child of a <see cref="FrameworkElement"/><br/>
/// so live ink visuals can be placed in the element tree and cleared together.<br/>
/// </summary>
internal sealed class DryLiveVisualHostElement : FrameworkElement
{
    private readonly ContainerVisual _root;

    public DryLiveVisualHostElement(ContainerVisual root)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        // AddVisualChild links the container into the visual tree; VisualChildrenCount and
        // GetVisualChild must keep reporting it as the only child, at index 0.
        AddVisualChild(_root);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _root;
    }

    public void ClearLiveVisuals()
    {
        // Removes only the live visuals; the root container stays attached, so the host can be
        // reused.
        _root.Children.Clear();
    }
}
