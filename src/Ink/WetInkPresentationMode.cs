namespace CalmeFen.Ink;

/// <summary>
/// None is the default value of a mode field.
/// </summary>
public enum WetInkPresentationMode
{
    None,
    PenStroke,
}
