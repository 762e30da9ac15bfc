namespace CalmeFen.Ink;

/// <summary>Inputs for resolving canvas-DIP length from touch <b>raw</b> units (deci-mm).</summary>
public readonly struct TouchBoardPhysicalMmQuery
{
    /// <summary>
    /// Passed to the boardPhysicalMm callbacks so they can pick a board size for this touch. A
    /// canvas size that is ≤ 0 or NaN on either axis falls back to the element's ActualWidth and
    /// ActualHeight.
    /// </summary>
    public TouchBoardPhysicalMmQuery(
        int tabletDeviceId,
        double inkXDip,
        double inkYDip,
        double canvasWidthDip,
        double canvasHeightDip)
    {
        TabletDeviceId = tabletDeviceId;
        InkXDip = inkXDip;
        InkYDip = inkYDip;
        CanvasWidthDip = canvasWidthDip;
        CanvasHeightDip = canvasHeightDip;
    }

    /// <summary>
    /// -1 means no tablet; name matching then always fails.
    /// </summary>
    public int TabletDeviceId { get; }

    public double InkXDip { get; }

    public double InkYDip { get; }

    /// <summary>When known (e.g. finger sheet map), use this instead of <c>ActualWidth</c>.</summary>
    public double CanvasWidthDip { get; }

    /// <summary>When known (e.g. finger sheet map), use this instead of <c>ActualHeight</c>.</summary>
    public double CanvasHeightDip { get; }
}
