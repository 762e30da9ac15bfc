/*
 * Makes the pen button leave any other tool and select the pen. Coming from eraser, select or
 * shape mode, it only switches tools. Otherwise it toggles the pen flyout, but a pinned open
 * flyout stays open.
 */
#nullable disable
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalmeFen.BoardInBoard;
using CalmeFen.PageImages;
using CalmeFen.Pages;
using CalmeFen.PageTexts;
using CalmeFen.Ink;
using CalmeFen.Timing;
using CalmeFen.Undo;

namespace CalmeFen;
public partial class MainWindow
{
    private void PenButton_Click(object sender, RoutedEventArgs e)
    {
        _penFlyoutAnchorOverride = null;
        // The previous tool is read before the exit calls below clear that state.
        bool wasSelect = IsSelectToolActive;
        bool wasShape = _shapeToolActive;
        ExitMarqueeSelectToolMode();
        ExitShapeToolMode();
        bool wasEraser = _eraserToolActive;
        ExitEraserToolMode();
        SetToolbarToggleSelected(PenButton, true);

        if (wasEraser || wasSelect || wasShape)
            return;

        if (PenButton is null)
            return;

        if (IsPenFlyoutOpen)
        {
            if (_penFlyoutPinned)
            {
                // Re-tapping pen while laser is active should not close or hide the active tool panel.
                UpdatePenPopupLaserTabVisibility();
                return;
            }

            SetPenFlyoutOpen(false);
        }
        else
            SetPenFlyoutOpen(true);
    }
}
