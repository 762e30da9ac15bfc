/*
 * Byte-sized actions a HID shortcut key can trigger, from zoom and pen colors to paging, sharing
 * and AI.
 */
namespace CalmeFen.HidBoardInk;

internal enum HidShortcutAction : byte
{
    ToggleZoomSplit,
    ClearDeviceOnPage1,
    Desktop,
    SaveDevicePage,
    PenWhite,
    PenRed,
    PenBlue,
    PrevPage,
    NextPage,
    AiAnswer,
    Share,
    RecordScreen,
    ZoomFullScreen,
    SplitScreen,
    LockBoard,
    AiWake,
}
