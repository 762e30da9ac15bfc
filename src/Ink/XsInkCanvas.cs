using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace CalmeFen.Ink;

/// <summary>
/// The board's InkCanvas. It lets the wet-ink host mount its live stroke visuals inside the
/// canvas's InkPresenter, so wet and dry ink share one presenter and one set of ink attributes.
/// </summary>
public class XsInkCanvas : InkCanvas
{
    /// <summary>Mounts <paramref name="root"/> in the presenter, drawn with <paramref name="attributes"/>.</summary>
    public void AttachWetInkRoot(ContainerVisual root, DrawingAttributes attributes)
    {
        // A root that is already attached is detached first, so a pen/highlighter switch can
        // re-attach it with new attributes.
        if (VisualTreeHelper.GetParent(root) != null)
            InkPresenter.DetachVisuals(root);
        InkPresenter.AttachVisuals(root, attributes);
    }

    public void DetachWetInkRoot(ContainerVisual root)
    {
        if (VisualTreeHelper.GetParent(root) != null)
            InkPresenter.DetachVisuals(root);
    }
}
