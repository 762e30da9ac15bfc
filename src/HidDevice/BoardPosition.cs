namespace CalmeFen.HidDevice;

/// <summary>
/// None is the default value of a position field.
/// </summary>
public enum BoardPosition
{
    None,
    /// <summary>The whole canvas: the same as no position.</summary>
    Center = None,
    Left,
    Right,
    Top,
    Bottom,
    OneToOne,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    RowTop,
    RowMiddle,
    RowBottom,
    SixTopLeft,
    SixTopCenter,
    SixTopRight,
    SixBottomLeft,
    SixBottomCenter,
    SixBottomRight,
}
