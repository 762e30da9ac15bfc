namespace CalmeFen.Ink;

/// <summary>
/// None is the default value of a mode field.
/// </summary>
public enum WetInkPresentationMode
{
    None,
    PenStroke,

    /// <summary>Touch drives an overlay tool; new wet strokes are not started.</summary>
    TouchOverlay,
}
