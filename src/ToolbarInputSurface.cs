namespace CalmeFen;

/// <summary>
/// UI surface that input landed on, from the ink canvas to the toolbars and ruler chrome.
/// </summary>
public enum ToolbarInputSurface
{
    InkCanvas,
    BloomToolbar,
    ToolFlyout,
    BottomToolbar,
    FloatingIconEllipse,
    RulerChrome,
    Other,
}
