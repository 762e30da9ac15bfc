/*
 * Declares everything the selection tool needs from its host: the lasso, bounds, handle and menu
 * visuals, tool-mode switches, inline text editing, and operations on the current page's images,
 * texts and strokes. Snapshot, undo-commit and PushUndo members let a selection edit record its
 * before and after states. Transform, duplicate, remove and bring-to-front members act on the page
 * items they are given. Pick and lasso-collect members find items from a point or a geometry.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Shapes;
using CalmeFen.PageImages;
using CalmeFen.PageTexts;
using CalmeFen.Undo;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace CalmeFen.Selection;

internal interface ISelectionChrome
{
    Window Owner { get; }

    InkCanvas InkCanvas { get; }

    SelectionOverlayCanvas Overlay { get; }

    Polyline LassoPolyline { get; }

    Rectangle BoundsRect { get; }

    Polyline BoundsRotatedPolyline { get; }

    Ellipse HandleTL { get; }

    Ellipse HandleTR { get; }

    Ellipse HandleBL { get; }

    Ellipse HandleBR { get; }

    Line RotateStem { get; }

    Border HandleRotate { get; }

    Border ActionMenu { get; }

    Button MenuBringToFront { get; }

    Button MenuColor { get; }

    Button MenuFont { get; }

    Button MenuCopy { get; }

    Button MenuDelete { get; }

    Border ColorPanel { get; }

    FrameworkElement BottomToolbar { get; }

    bool IsPenFlyoutPinned { get; }

    bool IsInlinePageTextEditActive { get; }

    int CurrentPageIndex { get; }

    /// <summary>
    /// Tool-mode members switch the ink adapter, abort wet ink and bloom gestures, and leave the
    /// pen, shape, eraser or laser modes.
    /// </summary>
    void SetInkAdapterSelectToolMode(bool on);

    void AbortWetInk();

    void AbandonBloomGesture();

    void SetPenFlyoutOpen(bool open);

    void SetSelectButtonSelected(bool selected);

    void SetPenButtonSelected(bool selected);

    void ExitShapeToolMode();

    void ExitEraserToolMode();

    void ExitLaserForToolbarTool();

    void CommitInlinePageTextEdit(bool accept);

    void AbortInlinePageTextEditUi();

    /// <summary>
    /// Takes an ink-space point and reports through its bool whether the caret was placed.
    /// </summary>
    bool TryPlaceInlineEditCaretAtInkPoint(Point pInk);

    bool IsInlineEditTouchSelectActive { get; }

    bool IsPointerOnInlineEditBox(DependencyObject source);

    void SetInlineEditSuppressLostFocusCommit(bool suppress);

    void SyncSelectedPageImageVisuals();

    void SyncSelectedPageTextVisuals();

    /// <summary>
    /// Transform members apply a dx and dy translation, sx and sy scale factors about an anchor, or
    /// a deltaDeg rotation in degrees about a pivot, to the given items.
    /// </summary>
    void TranslatePageImages(IEnumerable<PageImageItem> items, double dx, double dy);

    void ScalePageImagesAt(IEnumerable<PageImageItem> items, double sx, double sy, Point anchor);

    void RotatePageImagesAt(IEnumerable<PageImageItem> items, double deltaDeg, Point pivot);

    void TranslatePageTexts(IEnumerable<PageTextItem> items, double dx, double dy);

    void ScalePageTextsAt(IEnumerable<PageTextItem> items, double sx, double sy, Point anchor);

    void RotatePageTextsAt(IEnumerable<PageTextItem> items, double deltaDeg, Point pivot);

    void FitPageTextItemToContent(PageTextItem item);

    /// <summary>
    /// The snapshot lists have the same element types as the before and after parameters of the
    /// undo-commit members that follow.
    /// </summary>
    List<PageImageItem> CloneCurrentPageImagesSnapshot();

    List<PageTextItem> CloneCurrentPageTextsSnapshot();

    List<Stroke> CloneAllStrokesSnapshot();

    void OnPageImagesUndoCommitted(IReadOnlyList<PageImageItem> before, IReadOnlyList<PageImageItem> after);

    void OnPageTextsUndoCommitted(IReadOnlyList<PageTextItem> before, IReadOnlyList<PageTextItem> after);

    void OnStrokesUndoCommitted(IReadOnlyList<Stroke> before, IReadOnlyList<Stroke> after);

    void PushUndo(IUndoStep step);

    void ShowPageTextFontFlyoutIfNeeded();

    void EditSelectedPageTextIfAny();

    void SyncInlineEditBoxToItem();

    void GrowInlineEditBoxToContent();

    void FocusInlineEditBox();

    /// <summary>
    /// Begin, Update and End form one sequence for each touchId, and Begin and Update also take the
    /// current ink point.
    /// </summary>
    bool TryBeginInlineEditTouchSelect(Point pInk, int touchId);

    bool TryUpdateInlineEditTouchSelect(Point pInk, int touchId);

    bool TryEndInlineEditTouchSelect(int touchId);

    /// <summary>
    /// Fills the two lists the caller supplies, instead of returning new ones, with the images and
    /// texts inside the lasso geometry.
    /// </summary>
    void CollectPageContentInLasso(Geometry lassoFill, List<PageImageItem> images, List<PageTextItem> texts);

    PageTextItem PickTopmostPageText(Point pInk);

    PageImageItem PickTopmostPageImage(Point pInk);

    void SyncPageImageVisual(PageImageItem item);

    void SyncPageTextVisual(PageTextItem item);

    /// <summary>
    /// The scale is applied to startSnapshot instead of the items' current size, so calling it
    /// again during one drag does not compound.
    /// </summary>
    void ApplyPageTextItemsAbsoluteUniformScale(IReadOnlyList<PageTextItem> items, IReadOnlyList<PageTextItem> startSnapshot, double scale, Point anchor);

    void ShrinkSelectedPageTextsWidthToLongestLine();

    void PersistMainPageToStore();

    bool DemoteForegroundPageImagesBelowInk();

    void BringPageImagesToFront(IReadOnlyList<PageImageItem> items);

    void BringPageTextsToFront(IReadOnlyList<PageTextItem> items);

    /// <summary>
    /// The offset shifts the duplicates away from the originals, and the returned lists hold the
    /// new items.
    /// </summary>
    IReadOnlyList<PageImageItem> DuplicatePageImages(IReadOnlyList<PageImageItem> items, double offset);

    IReadOnlyList<PageTextItem> DuplicatePageTexts(IReadOnlyList<PageTextItem> items, double offset);

    void RemovePageImages(IEnumerable<PageImageItem> items);

    void RemovePageTexts(IEnumerable<PageTextItem> items);

    /// <summary>
    /// Resizes one text from its dragged corner while the opposite corner stays at
    /// fixedCornerWorld. The start width, height and font size, together with the min and max
    /// scale, bound the result.
    /// </summary>
    void ResizePageTextFromOrientedCorner(PageTextItem item, SelectionResizeCorner dragCorner, Point fixedCornerWorld, Point dragWorld, double startW, double startH, double startFontSize, double minScale, double maxScale);

    bool ArePageTextsAtMinSize(IEnumerable<PageTextItem> items);

    /// <summary>
    /// sxNow and syNow are passed by ref so the host can clamp them in place. lastSx and lastSy are
    /// the previous factors.
    /// </summary>
    void ClampPageTextUniformShrink(IEnumerable<PageTextItem> items, ref double sxNow, ref double syNow, double lastSx, double lastSy);

    void HighlightSelectionColor(Color currentColor);
}
