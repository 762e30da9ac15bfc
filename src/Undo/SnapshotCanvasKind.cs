/*
 * Canvas an undo snapshot belongs to: main or HID background.
 */
namespace CalmeFen.Undo;

internal enum SnapshotCanvasKind
{
    Main,
    HidBackground,
}
