/*
 * Holds the main window's SelectionController, which covers selected strokes, images and texts,
 * and built by SetupSelectionController around a SelectionChrome for this window. The other
 * members forward to the controller through null-conditional calls, so before setup they do
 * nothing and IsSelectToolActive reports false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using CalmeFen.PageImages;
using CalmeFen.PageTexts;
using CalmeFen.Selection;

namespace CalmeFen
{
    public partial class MainWindow
    {
        /// <summary>Selection of strokes, images and texts on the main canvas.</summary>
        private SelectionController? _selection;

        /// <summary>
        /// Selection calls take effect only after this runs; calling it again replaces the
        /// controller and the state it held.
        /// </summary>
        private void SetupSelectionController()
        {
            _selection = new SelectionController(new SelectionChrome(this));
        }

        private bool IsSelectToolActive => _selection?.IsActive ?? false;

        private void ClearSelectionAfterCanvasReplace() => _selection?.ClearSelectionAfterCanvasReplace();

        private void EnterMarqueeSelectToolMode(bool closePenFlyout = true) => _selection?.EnterMarqueeSelectToolMode(closePenFlyout);

        private void ExitMarqueeSelectToolMode() => _selection?.ExitMarqueeSelectToolMode();

        private void SelectPageImagesAfterExternalInsert(IReadOnlyList<PageImageItem> items) => _selection?.SelectPageImagesAfterExternalInsert(items);

        private void SelectPageTextsAfterExternalInsert(IReadOnlyList<PageTextItem> items) => _selection?.SelectPageTextsAfterExternalInsert(items);

        private void SelectStrokesAfterShapeDraw(IReadOnlyList<Stroke> strokes) => _selection?.SelectStrokesAfterShapeDraw(strokes);

        /// <summary>
        /// Passes an ink-space point and stylus id from the pen flyout on to the controller for
        /// finger selection.
        /// </summary>
        private void HandlePenFlyoutFingerSelectStylusDown(Point pInk, int stylusId) => _selection?.HandlePenFlyoutFingerSelectStylusDown(pInk, stylusId);
    }
}
