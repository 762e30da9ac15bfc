namespace CalmeFen.HidDevice;

/// <summary>
/// None is the default value of a position field.
/// </summary>
public enum BoardPosition
{
    None,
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
