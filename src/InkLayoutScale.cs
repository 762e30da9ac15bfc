namespace CalmeFen;

/// <summary>
/// Ink is laid out in a 1920×1080 (FHD) logical space: pen widths and eraser radii are given for
/// FHD and scaled with the ink surface's actual size.
/// </summary>
internal static class InkLayoutScale
{
    private const double FhdWidth = 1920;
    private const double FhdHeight = 1080;

    /// <summary>
    /// The uniform scale that fits FHD into <paramref name="width"/>×<paramref name="height"/>
    /// (1280×720 gives 0.667); 1.0 before layout, while either side is under 1.
    /// </summary>
    internal static double GetScaleVsFhd(double width, double height)
    {
        if (!(width >= 1) || !(height >= 1))
            return 1.0;
        return Math.Min(width / FhdWidth, height / FhdHeight);
    }
}
