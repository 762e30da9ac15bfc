using System.Windows.Controls;
using System.Windows.Shapes;

namespace CalmeFen.Snipping;

/// <summary>The named elements of a snipping overlay's view that <see cref="SnippingShadeVisuals"/> lays out.</summary>
internal sealed class SnippingOverlayElements
{
    public required Canvas OverlayCanvas { get; init; }
    public required Rectangle FullDim { get; init; }
    public required Rectangle DarkTop { get; init; }
    public required Rectangle DarkBottom { get; init; }
    public required Rectangle DarkLeft { get; init; }
    public required Rectangle DarkRight { get; init; }
    public required Rectangle SelectionFrame { get; init; }
    public required Ellipse HandleTL { get; init; }
    public required Ellipse HandleTR { get; init; }
    public required Ellipse HandleBL { get; init; }
    public required Ellipse HandleBR { get; init; }
    public required Border ActionMenu { get; init; }

    /// <summary>The lasso preview; views without freeform capture leave it out.</summary>
    public Path? LassoStroke { get; init; }
}
